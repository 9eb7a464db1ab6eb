/*
 * Builds the Step 3 rows: each saved range, whether the catalog and the last scan still show it
 * safe (the same test Step 2 uses), and how the count Google Photos showed compares with the SSD.
 * Mark as deleted is offered only on a ready range whose counts match.
 */
using PhotoSafe.Core.Catalog;
using PhotoSafe.Core.Copy;
using PhotoSafe.Core.Ranges;

namespace PhotoSafe.Core.Cleanup;

public sealed record CleanupOutcome(CleanupCompare Kind, string Text)
{
    public static CleanupOutcome For(int onSsdCount, int? googleCount) => googleCount switch
    {
        null => new(CleanupCompare.NotEntered, "Type the count Google Photos shows."),
        var g when g == onSsdCount => new(CleanupCompare.Match, "Counts match."),
        var g when g > onSsdCount => new(CleanupCompare.GoogleHigher,
            $"Google Photos shows {g - onSsdCount:N0} more. Don't delete: check the first and last photo you ticked."),
        var g => new(CleanupCompare.GoogleLower,
            $"Google Photos shows {onSsdCount - g:N0} fewer. Don't delete: check the first and last photo you ticked."),
    };
}

public sealed record CleanupRow(CleanupRecord Record, bool IsReady, string BlockedText)
{
    public bool IsDeleted => Record.DeletedOn is not null;
    public CleanupOutcome Outcome => CleanupOutcome.For(Record.OnSsdCount, Record.GoogleCount);
    public bool CanMarkDeleted => !IsDeleted && IsReady && Outcome.Kind == CleanupCompare.Match;
}

public static class CleanupChecklist
{
    public static IReadOnlyList<CleanupRow> Load(CatalogDb db, ScanResult? scan)
    {
        var files = new FileRepository(db);
        var summaries = files.GetDaySummaries();
        var notCopied = scan is null ? [] : NotCopiedDays.From(scan, files.GetAllKeys());
        var safeThrough = RangeBuilder.SafeThrough(summaries);

        return new CleanupRepository(db).List().Select(record =>
        {
            var range = RangeBuilder.Build(summaries, notCopied, RangeGrouping.Custom, record.FromDate, record.ToDate).FirstOrDefault();
            var blocked = range is null
                ? RangeBuilder.ValidateCustom(record.FromDate, record.ToDate, safeThrough) ?? "Nothing from these dates is on the SSD."
                : range.BlockedReason();
            return new CleanupRow(record, range?.Status == RangeStatus.Ready, blocked);
        }).ToList();
    }
}
