/*
 * Checks range building, CSV export and the cleanup checklist against a catalog seeded with five
 * 100-byte photos. Four are verified (10 Jan, 11 Jan, 5 Feb, 15 Mar) and 20 Feb failed. Build
 * pairs the catalog's day summaries with the not-copied days from a scan that finds an uncopied 20
 * January file.
 */
using PhotoSafe.Core.Catalog;
using PhotoSafe.Core.Cleanup;
using PhotoSafe.Core.Copy;
using PhotoSafe.Core.Dates;
using PhotoSafe.Core.Phone;
using PhotoSafe.Core.Ranges;

namespace PhotoSafe.Tests;

public sealed class RangesAndCleanupTests : IDisposable
{
    private readonly TempFolder _temp = new();
    private readonly CatalogDb _db;
    private readonly FileRepository _repo;

    public RangesAndCleanupTests()
    {
        _db = _temp.OpenCatalog();
        _repo = new FileRepository(_db);
        Add("a.jpg", new DateTime(2024, 1, 10), FileStatus.Verified);
        Add("b.jpg", new DateTime(2024, 1, 11), FileStatus.Verified);
        Add("c.jpg", new DateTime(2024, 2, 5), FileStatus.Verified);
        Add("d.jpg", new DateTime(2024, 2, 20), FileStatus.Failed);
        Add("e.jpg", new DateTime(2024, 3, 15), FileStatus.Verified);
    }

    public void Dispose() => _temp.Dispose();

    private void Add(string name, DateTime taken, FileStatus status)
    {
        // Each seeded file is 100 bytes and dated by Exif on its taken day; only Verified rows get
        // a hash and SSD path.
        var id = _repo.UpsertPending(new PhoneFile("DCIM/Camera/" + name, "DCIM/Camera", name, 100, taken), MediaType.Photo, taken, DateSource.Exif);
        if (status == FileStatus.Verified) _repo.MarkVerified(id, name, name, DateTime.UtcNow);
        else _repo.MarkFailed(id, "boom");
    }

    /// <summary>A scan of a phone holding one file from 20 January 2024 that the catalog lacks.</summary>
    private ScanResult ScanWithUncopiedDay()
    {
        _temp.AddPhoneFile("DCIM/Camera/IMG_20240120_100000.jpg", "new");
        return ScanService.Scan(new FolderPhoneSource(_temp.Phone), ["DCIM/Camera"], _repo, null, CancellationToken.None);
    }

    private IReadOnlyList<DateRange> Build(RangeGrouping grouping) =>
        RangeBuilder.Build(_repo.GetDaySummaries(), NotCopiedDays.From(ScanWithUncopiedDay(), _repo.GetAllKeys()), grouping);

    [Fact]
    public void Ranges_by_month_and_year_end_before_the_last_safe_day_and_are_blocked_by_failed_or_uncopied_days()
    {
        // January runs from its first file on the 10th to the 31st: 2 photos, 200 bytes, with a
        // trailing 1 for uncopied 20 January. February counts one verified photo of 100 bytes and
        // a 1 for the failed 20 February file. March gets no range, since 15 March is the last
        // safe day.
        var months = Build(RangeGrouping.Month);

        Assert.Equal(
            [
                new DateRange(new(2024, 1, 10), new(2024, 1, 31), 2, 0, 0, 200, 0, 0, 1),
                new DateRange(new(2024, 2, 1), new(2024, 2, 29), 1, 0, 0, 100, 0, 1, 0),
            ],
            months);
        Assert.Equal("Blocked: 1 not copied", months[0].BlockedReason());

        // With no not-copied days, the year range still ends 14 March, the day before the last
        // file. It holds the 3 earlier verified photos and stays Blocked.
        var year = Assert.Single(RangeBuilder.Build(_repo.GetDaySummaries(), [], RangeGrouping.Year));
        Assert.Equal((new DateOnly(2024, 1, 10), new DateOnly(2024, 3, 14), 3, RangeStatus.Blocked), (year.From, year.To, year.Photos, year.Status));
    }

    [Fact]
    public void The_csv_lists_each_range_with_invariant_dates_and_status()
    {
        var writer = new StringWriter();
        RangeCsvExporter.Write(writer, Build(RangeGrouping.Month));

        // Dates are written as yyyy-MM-dd, lines end with CRLF, and both month ranges show
        // Blocked.
        Assert.Equal(
            "From,To,Photos,Videos,SizeBytes,Status,Duplicates\r\n" +
            "2024-01-10,2024-01-31,2,0,200,Blocked,0\r\n" +
            "2024-02-01,2024-02-29,1,0,100,Blocked,0\r\n",
            writer.ToString());
    }

    [Fact]
    public void A_saved_range_compares_the_google_count_and_can_be_marked_deleted_only_when_they_match()
    {
        var cleanup = new CleanupRepository(_db);
        cleanup.UpsertRange(new(2024, 1, 1), new(2024, 1, 31), 2);
        cleanup.UpsertRange(new(2024, 3, 1), new(2024, 3, 20), 1);
        // Row reloads the checklist on each call, so every assertion sees the latest writes; null
        // passes no scan.
        CleanupRow Row(int i) => CleanupChecklist.Load(_db, null)[i];
        var january = Row(0).Record.Id;

        Assert.Equal((true, CleanupCompare.NotEntered, false), (Row(0).IsReady, Row(0).Outcome.Kind, Row(0).CanMarkDeleted));
        cleanup.SetGoogleCount(january, 3);
        Assert.Equal(CleanupCompare.GoogleHigher, Row(0).Outcome.Kind);
        cleanup.SetGoogleCount(january, 1);
        Assert.Equal(CleanupCompare.GoogleLower, Row(0).Outcome.Kind);
        cleanup.SetGoogleCount(january, 2);
        // Saving the same range again keeps the Google count already entered, so the match holds.
        cleanup.UpsertRange(new(2024, 1, 1), new(2024, 1, 31), 2);
        Assert.Equal((CleanupCompare.Match, true), (Row(0).Outcome.Kind, Row(0).CanMarkDeleted));

        // The March range ends on the 20th, past 14 March, the last safe day. It is not ready even
        // with matching counts, and its blocked text names that day.
        cleanup.SetGoogleCount(Row(1).Record.Id, 1);
        Assert.Equal((false, false), (Row(1).IsReady, Row(1).CanMarkDeleted));
        Assert.Contains("14 March 2024", Row(1).BlockedText);
        // With the uncopied 20 January in the scan, January is no longer ready.
        Assert.False(CleanupChecklist.Load(_db, ScanWithUncopiedDay())[0].IsReady);

        // Once deleted, the row keeps its date and can't be marked again.
        cleanup.MarkDeleted(january, new DateOnly(2024, 4, 1));
        Assert.Equal((true, new DateOnly(2024, 4, 1), false), (Row(0).IsDeleted, Row(0).Record.DeletedOn, Row(0).CanMarkDeleted));
        cleanup.Remove(january);
        Assert.Single(CleanupChecklist.Load(_db, null));
    }
}
