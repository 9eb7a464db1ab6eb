/*
 * Covers settings round trips, the per-folder scan totals, the free-space check and byte
 * formatting. The scan test marks one Camera file as copied and then reads totals for sets of
 * ticked folders. The formatting theory fixes the culture so separators are predictable.
 */
using System.Globalization;
using PhotoSafe.Core.Catalog;
using PhotoSafe.Core.Copy;
using PhotoSafe.Core.Dates;
using PhotoSafe.Core.Phone;
using PhotoSafe.Core.Settings;
using PhotoSafe.Core.Space;

namespace PhotoSafe.Tests;

public sealed class ScanSpaceSettingsTests : IDisposable
{
    private readonly TempFolder _temp = new();

    public void Dispose() => _temp.Dispose();

    [Fact]
    public void Settings_saved_by_one_store_are_loaded_by_a_new_one()
    {
        var path = Path.Combine(_temp.Root, "settings", "settings.json");
        // A store with no file yet loads default settings.
        Assert.Equal(new AppSettings(), new SettingsStore(path).Load());

        var saved = new AppSettings { PhoneSourceKind = "Test folder", SsdFolder = "E:\\Backup", TestPhoneFolder = "C:\\Phone", MtpDeviceId = "usb#1" };
        new SettingsStore(path).Save(saved);

        Assert.Equal(saved, new SettingsStore(path).Load());
    }

    [Fact]
    public void A_scan_counts_each_folder_and_totals_only_the_ticked_ones()
    {
        _temp.AddPhoneFile("DCIM/Camera/IMG_1.jpg", "1234");
        _temp.AddPhoneFile("DCIM/Camera/IMG_2.jpg", "123456");
        _temp.AddPhoneFile("Movies/VID_1.mp4", "12345678");
        var phone = new FolderPhoneSource(_temp.Phone);
        var repo = new FileRepository(_temp.OpenCatalog());
        var copied = phone.EnumerateFiles("DCIM/Camera", CancellationToken.None).Single(f => f.FileName == "IMG_1.jpg");
        // Marking IMG_1 verified makes the scan count it as already on the SSD.
        repo.MarkVerified(repo.UpsertPending(copied, MediaType.Photo, DateTime.Now, DateSource.Exif), "h", "x", DateTime.UtcNow);
        var reports = new List<ScanProgress>();

        var scan = ScanService.Scan(phone, ["DCIM/Camera", "Movies"], repo, new SyncProgress<ScanProgress>(reports.Add), CancellationToken.None);

        // Camera has 2 files of 4+6=10 bytes, 1 already copied; Movies has 1 file of 8 bytes.
        Assert.Equal([new FolderScan("DCIM/Camera", 2, 10, 1), new FolderScan("Movies", 1, 8, 0)], scan.Folders);
        // Reports arrive synchronously, so the last one is Movies with its single file.
        Assert.Equal(new ScanProgress("Movies", 1), reports.Last());
        // The set ignores case, so "dcim/camera" matches DCIM/Camera.
        var ticked = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "dcim/camera" };
        // Ticking Camera gives 2 files of 10 bytes, 1 already there, and 1 left to copy of 6
        // bytes; adding Movies makes 3, 18, 1, 2, 14.
        Assert.Equal(new ScanTotals(2, 10, 1, 1, 6), scan.TotalsFor(ticked));
        Assert.Equal(["IMG_2.jpg"], scan.FilesIn(ticked).Where(f => !f.AlreadyOnSsd).Select(f => f.File.FileName));
        ticked.Add("Movies");
        Assert.Equal(new ScanTotals(3, 18, 1, 2, 14), scan.TotalsFor(ticked));
    }

    [Fact]
    public void The_space_check_fits_up_to_the_free_bytes_and_no_further()
    {
        // Needed bytes equal to free bytes still fit; one more does not, and the message names the
        // drive.
        Assert.True(SpaceChecker.Check(1000, 1000, "E:\\").Fits);
        var tooBig = SpaceChecker.Check(1001, 1000, "E:\\");
        Assert.False(tooBig.Fits);
        Assert.Contains("E:\\", tooBig.Message);
        Assert.NotNull(SpaceChecker.GetFreeBytes(_temp.Ssd));
    }

    /// <summary>
    /// Units step at 1024: 1023 stays bytes and 1024 is 1.0 KB. TB is the top unit, so 3×1024⁵
    /// shows as 3,072.0 TB. withBytes appends the exact count.
    /// </summary>
    [Theory]
    [InlineData(0, false, "0 bytes")]
    [InlineData(1023, false, "1,023 bytes")]
    [InlineData(1024, false, "1.0 KB")]
    [InlineData(1536, true, "1.5 KB (1,536 bytes)")]
    [InlineData(5L * 1024 * 1024 * 1024, false, "5.0 GB")]
    [InlineData(3L * 1024 * 1024 * 1024 * 1024 * 1024, false, "3,072.0 TB")]
    public void Byte_sizes_step_by_1024_with_one_decimal(long bytes, bool withBytes, string expected)
    {
        // Invariant culture fixes the comma separator and the dot decimal expected here.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Assert.Equal(expected, ByteFormatter.Format(bytes, withBytes));
    }
}

/// <summary>Reports on the calling thread, unlike Progress, so a test sees every report at once.</summary>
public sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    /// <summary>
    /// Calls the delegate directly, with no captured context.
    /// </summary>
    public void Report(T value) => report(value);
}
