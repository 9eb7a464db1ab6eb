/*
 * Lists every file in the given phone folders and marks those the catalog already holds as
 * verified or duplicate. The result keeps per-folder counts and sizes, and gives totals and the
 * file list for whichever folders are ticked at the time it is asked.
 */
using PhotoSafe.Core.Catalog;
using PhotoSafe.Core.Phone;

namespace PhotoSafe.Core.Copy;

public sealed record ScannedFile(PhoneFile File, MediaType MediaType, bool AlreadyOnSsd);

public sealed record ScanProgress(string Folder, int FilesFound);

public sealed record FolderScan(string Folder, int Count, long TotalBytes, int AlreadyCount);

public sealed record ScanTotals(int Items, long Bytes, int AlreadyItems, int ToCopyItems, long ToCopyBytes);

public sealed class ScanResult(IReadOnlyList<FolderScan> folders, IReadOnlyList<ScannedFile> files)
{
    public IReadOnlyList<FolderScan> Folders { get; } = folders;
    public IReadOnlyList<ScannedFile> Files { get; } = files;

    /// <summary>The ticked set decides case sensitivity; AppState's ignores case.</summary>
    public IEnumerable<ScannedFile> FilesIn(IReadOnlySet<string> tickedFolders) =>
        Files.Where(f => tickedFolders.Contains(f.File.Folder));

    public ScanTotals TotalsFor(IReadOnlySet<string> tickedFolders)
    {
        var files = FilesIn(tickedFolders).ToList();
        var toCopy = files.Where(f => !f.AlreadyOnSsd).ToList();
        return new ScanTotals(files.Count, files.Sum(f => f.File.SizeBytes), files.Count - toCopy.Count,
            toCopy.Count, toCopy.Sum(f => f.File.SizeBytes));
    }
}

public static class ScanService
{
    /// <summary>Progress is reported once per this many files, and at the end of each folder.</summary>
    private const int ReportEvery = 100;

    public static ScanResult Scan(IPhoneSource phone, IEnumerable<string> folders, FileRepository repo,
        IProgress<ScanProgress>? progress, CancellationToken ct)
    {
        var done = repo.GetDoneKeys();
        var folderScans = new List<FolderScan>();
        var files = new List<ScannedFile>();
        foreach (var folder in folders)
        {
            int count = 0, already = 0;
            long bytes = 0;
            foreach (var file in phone.EnumerateFiles(folder, ct))
            {
                if (!MediaTypes.TryGet(file.FileName, out var type)) continue;
                var onSsd = done.Contains(new FileKey(file.PhonePath, file.SizeBytes, file.ModifiedUtcKey));
                files.Add(new ScannedFile(file, type, onSsd));
                count++;
                bytes += file.SizeBytes;
                if (onSsd) already++;
                if (count % ReportEvery == 0) progress?.Report(new ScanProgress(folder, count));
            }
            progress?.Report(new ScanProgress(folder, count));
            folderScans.Add(new FolderScan(folder, count, bytes, already));
        }
        return new ScanResult(folderScans, files);
    }
}
