/*
 * Settings read by the copy engine; the defaults re-hash every copy, skip files already backed up,
 * use 1 MiB chunks and sort by date taken.
 */
namespace PhotoSafe.Core.Copy;

public sealed class CopyOptions
{
    // Every copied file is read back and its SHA-256 compared with the phone's
    // before it is counted as saved.
    public bool VerifyEveryFile { get; init; } = true;

    // Resuming is safe: a file the catalog already records as backed up is skipped
    // instead of being copied again.
    public bool SkipAlreadyOnSsd { get; init; } = true;

    // One pass, 1 MiB at a time, hashing while the copy runs.
    public int ChunkSize { get; init; } = 1024 * 1024;

    public bool OrganizeByDateTaken { get; init; } = true;
}
