/*
 * What one copy run did, for Step 1's result card. WasStopped is set by Stop and by a lost phone;
 * PhoneDisconnected only by the latter.
 */
namespace PhotoSafe.Core.Copy;

public sealed record CopyResult(
    int Copied,
    int Verified,
    int AlreadyOnSsd,
    int Failed,
    bool WasStopped,
    IReadOnlyList<CopyFailure> Failures,
    bool PhoneDisconnected = false);
