/*
 * Snapshots the copy engine reports while it runs, plus one failure entry for each file that could
 * not be saved.
 */
namespace PhotoSafe.Core.Copy;

public sealed record CopyProgress(
    int Index,
    int Total,
    string CurrentFile,
    long BytesDone,
    long BytesTotal,
    double BytesPerSecond,
    TimeSpan? TimeLeft,
    int Copied,
    int Verified,
    int AlreadyOnSsd,
    int Failed,
    bool IsPaused);

public sealed record CopyFailure(string PhonePath, string Error);
