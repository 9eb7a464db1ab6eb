/*
 * Checks FileRepository against a real catalog in a temporary folder: that marks are stored and
 * read back, that upserting a known file returns its row and reopens only a failed one, and that
 * day summaries group by the day taken. Each test gets a fresh folder and catalog from TempFolder,
 * removed in Dispose. The File helper gives every file the same folder and modified time, so two
 * files differ in key only by name and size.
 */
using PhotoSafe.Core.Catalog;
using PhotoSafe.Core.Dates;
using PhotoSafe.Core.Phone;
using PhotoSafe.Core.Ranges;

namespace PhotoSafe.Tests;

public sealed class CatalogTests : IDisposable
{
    private readonly TempFolder _temp = new();
    private readonly FileRepository _repo;

    public CatalogTests() => _repo = new FileRepository(_temp.OpenCatalog());

    public void Dispose() => _temp.Dispose();

    private static PhoneFile File(string name, long size = 10) =>
        new("DCIM/Camera/" + name, "DCIM/Camera", name, size, new DateTime(2024, 3, 5, 10, 0, 0, DateTimeKind.Utc));

    private long Upsert(PhoneFile file, DateTime taken) => _repo.UpsertPending(file, MediaType.Photo, taken, DateSource.Exif);

    [Fact]
    public void Marks_are_read_back_and_a_failure_keeps_the_earlier_hash()
    {
        // Attempts reads 1 after MarkVerified and 2 after the following MarkFailed, so each mark
        // adds one try.
        var id = Upsert(File("a.jpg"), new DateTime(2024, 3, 1, 9, 30, 0));
        _repo.MarkVerified(id, "hash-a", "2024/2024-03-01/a.jpg", new DateTime(2024, 3, 6, 8, 0, 0));

        var verified = _repo.Get(id)!;
        Assert.Equal((FileStatus.Verified, "hash-a", 1), (verified.Status, verified.Sha256, verified.Attempts));
        Assert.Equal(new DateTime(2024, 3, 1, 9, 30, 0), verified.DateTaken);
        Assert.Equal(new DateTime(2024, 3, 6, 8, 0, 0), verified.VerifiedUtc);
        Assert.Equal(id, _repo.FindVerifiedByHash("hash-a")!.Id);

        // A failure after a verify keeps the hash and destination path but clears VerifiedUtc, and
        // the row is found again by its three-part key.
        _repo.MarkFailed(id, "read error");
        var failed = _repo.FindByKey(new FileKey("DCIM/Camera/a.jpg", 10, File("a.jpg").ModifiedUtcKey))!;
        Assert.Equal((FileStatus.Failed, "hash-a", "2024/2024-03-01/a.jpg", 2, "read error"),
            (failed.Status, failed.Sha256, failed.DestRelPath, failed.Attempts, failed.Error));
        Assert.Null(failed.VerifiedUtc);

        var dup = Upsert(File("b.jpg"), new DateTime(2024, 3, 1, 10, 0, 0));
        // b.jpg is recorded as a duplicate pointing at a.jpg's hash and path, and it is the only
        // Duplicate row.
        _repo.MarkDuplicate(dup, "hash-a", "2024/2024-03-01/a.jpg", DateTime.UtcNow);
        Assert.Equal(FileStatus.Duplicate, _repo.Get(dup)!.Status);
        Assert.Equal(1, _repo.CountByStatus()[FileStatus.Duplicate]);

        // No row has Id 999, so the mark throws CatalogException rather than changing nothing.
        Assert.Throws<CatalogException>(() => _repo.MarkVerified(999, "x", "y", DateTime.UtcNow));
    }

    [Fact]
    public void A_rerun_leaves_verified_rows_alone_and_reopens_failed_ones()
    {
        var verified = Upsert(File("a.jpg"), new DateTime(2024, 3, 1));
        _repo.MarkVerified(verified, "h1", "x/a.jpg", DateTime.UtcNow);
        var failed = Upsert(File("b.jpg"), new DateTime(2024, 3, 1));
        _repo.MarkFailed(failed, "boom");

        // Upserting a known key returns its existing id. The verified row keeps 2024-03-01
        // although 2030-01-01 was passed, while the failed row goes back to Pending, loses its
        // error and takes the new date 2024-03-02.
        Assert.Equal(verified, Upsert(File("a.jpg"), new DateTime(2030, 1, 1)));
        Assert.Equal(failed, Upsert(File("b.jpg"), new DateTime(2024, 3, 2)));

        Assert.Equal(new DateTime(2024, 3, 1), _repo.Get(verified)!.DateTaken);
        var reopened = _repo.Get(failed)!;
        Assert.Equal((FileStatus.Pending, (string?)null, new DateTime(2024, 3, 2)), (reopened.Status, reopened.Error, reopened.DateTaken));
        // Only the verified row is a done key, while GetAllKeys also holds the reopened row.
        Assert.Equal([new FileKey("DCIM/Camera/a.jpg", 10, File("a.jpg").ModifiedUtcKey)], _repo.GetDoneKeys());
        Assert.Equal(2, _repo.GetAllKeys().Count);
    }

    [Fact]
    public void Day_summaries_group_by_the_day_taken()
    {
        // The day comes from the stored date taken: 23:59 on 1 March stays on that day and 00:01
        // falls on 2 March, giving 2 files and 200 bytes, then 1 file and 100 bytes.
        foreach (var (name, taken) in new[] { ("a.jpg", new DateTime(2024, 3, 1, 8, 0, 0)), ("b.jpg", new DateTime(2024, 3, 1, 23, 59, 0)), ("c.jpg", new DateTime(2024, 3, 2, 0, 1, 0)) })
            _repo.MarkVerified(Upsert(File(name, 100), taken), name, name, DateTime.UtcNow);

        // Sorted so the comparison does not depend on the order the repository returns rows.
        var summaries = _repo.GetDaySummaries().OrderBy(s => s.Day).ToList();

        Assert.Equal(
            [
                new DaySummary(new DateOnly(2024, 3, 1), MediaType.Photo, FileStatus.Verified, 2, 200),
                new DaySummary(new DateOnly(2024, 3, 2), MediaType.Photo, FileStatus.Verified, 1, 100),
            ],
            summaries);
    }
}
