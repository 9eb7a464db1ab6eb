/*
 * Serves phone files from a folder on disk. EnumerateFiles lazily walks a folder under the root
 * and yields the media files, with paths relative to the root. OpenRead later joins those paths
 * back to the root to read the files.
 */
using System.Runtime.CompilerServices;

namespace PhotoSafe.Core.Phone;

/// <summary>A folder on disk standing in for the phone.</summary>
public sealed class FolderPhoneSource : IPhoneSource
{
    private readonly string _root;

    public FolderPhoneSource(string rootFolder, string deviceName = "Test folder")
    {
        // Resolved once to an absolute path, so relative paths and re-joins all use the same base.
        _root = Path.GetFullPath(rootFolder);
        DeviceName = deviceName;
    }

    public string RootFolder => _root;
    public string DeviceName { get; }
    public bool IsConnected => Directory.Exists(_root);

    public IReadOnlyList<PhoneFolderInfo> ListDefaultFolders() =>
        DefaultFolders.All.Select(f => new PhoneFolderInfo(f.Path, f.Ticked, Directory.Exists(Path.Combine(_root, f.Path)))).ToList();

    public IEnumerable<PhoneFile> EnumerateFiles(string folder, CancellationToken ct)
    {
        var full = Path.Combine(_root, folder);
        // Because this is an iterator, this check and the walk run only when enumeration starts,
        // and a missing folder yields nothing.
        if (!Directory.Exists(full)) yield break;
        foreach (var path in Directory.EnumerateFiles(full, "*", SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();
            var relative = Path.GetRelativePath(_root, path);
            if (PhoneFilter.ShouldSkip(relative)) continue;
            var name = Path.GetFileName(path);
            if (!MediaTypes.TryGet(name, out _)) continue;
            var info = new FileInfo(path);
            yield return new PhoneFile(relative, folder, name, info.Length, info.LastWriteTimeUtc);
        }
    }

    /// <summary>
    /// Opens a shared-read, sequential-scan stream with an 80 KiB buffer.
    /// </summary>
    public Stream OpenRead(PhoneFile file) => new FileStream(Path.Combine(_root, file.PhonePath), FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.SequentialScan);
}
