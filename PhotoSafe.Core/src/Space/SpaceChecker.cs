/*
 * Reads the free space of the drive holding the SSD folder and says whether a copy fits in it.
 */
namespace PhotoSafe.Core.Space;

public sealed record SpaceCheckResult(bool Fits, string Message);

public static class SpaceChecker
{
    /// <summary>Free bytes on the folder's drive, or null when the drive cannot be read.</summary>
    public static long? GetFreeBytes(string folder)
    {
        try { return new DriveInfo(GetDriveRoot(folder)).AvailableFreeSpace; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    /// <summary>"E:\" on Windows, "/" elsewhere.</summary>
    public static string GetDriveRoot(string folder) => Path.GetPathRoot(Path.GetFullPath(folder)) ?? folder;

    public static SpaceCheckResult Check(long neededBytes, long freeBytes, string driveRoot) =>
        neededBytes <= freeBytes
            ? new(true, $"The copy needs {ByteFormatter.Format(neededBytes, false)} and {driveRoot} has {ByteFormatter.Format(freeBytes, false)} free.")
            : new(false, $"The copy needs {ByteFormatter.Format(neededBytes, false)} but {driveRoot} has only {ByteFormatter.Format(freeBytes, false)} free. " +
                         $"Free up {ByteFormatter.Format(neededBytes - freeBytes, false)} on the SSD or untick some folders.");
}
