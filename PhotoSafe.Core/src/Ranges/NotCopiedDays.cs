/*
 * The days of scanned phone files that have no catalog row yet. Each file is dated as the copy
 * would date it without reading it: from its name, else its modified time.
 */
using PhotoSafe.Core.Catalog;
using PhotoSafe.Core.Copy;
using PhotoSafe.Core.Dates;

namespace PhotoSafe.Core.Ranges;

public static class NotCopiedDays
{
    public static List<DateOnly> From(ScanResult scan, IReadOnlySet<FileKey> catalogKeys) =>
        scan.Files
            .Where(f => !catalogKeys.Contains(new FileKey(f.File.PhonePath, f.File.SizeBytes, f.File.ModifiedUtcKey)))
            .Select(f => DateOnly.FromDateTime(DateTakenReader.FromNameOrModified(f.File.FileName, f.File.ModifiedUtc).LocalDateTime))
            .Distinct()
            .ToList();
}
