/*
 * Runs scan and copy end to end against a FolderPhoneSource that reads a temporary folder in place
 * of a phone. The tests check where copied files land, that equal content is stored once, that a
 * failing read is retried and recorded, that pause and stop act on a run, and how the date taken
 * falls back. ScanAll scans every default folder that exists into the test catalog, and Run starts
 * a CopyEngine with default options and a new PauseGate unless one is given.
 */
using System.Text;
using PhotoSafe.Core.Catalog;
using PhotoSafe.Core.Copy;
using PhotoSafe.Core.Dates;
using PhotoSafe.Core.Phone;

namespace PhotoSafe.Tests;

public sealed class CopyTests : IDisposable
{
    private readonly TempFolder _temp = new();

    public void Dispose() => _temp.Dispose();

    private (CatalogDb Db, ScanResult Scan) ScanAll(IPhoneSource phone)
    {
        var db = _temp.OpenCatalog();
        // Folders the test did not fill do not exist and are left out of the scan.
        var folders = phone.ListDefaultFolders().Where(f => f.Exists).Select(f => f.Path);
        return (db, ScanService.Scan(phone, folders, new FileRepository(db), null, CancellationToken.None));
    }

    private static Task<CopyResult> Run(IPhoneSource phone, CatalogDb db, ScanResult scan, PauseGate? gate = null, CancellationToken ct = default) =>
        new CopyEngine(phone, db, new CopyOptions()).RunAsync(scan.Files, gate ?? new PauseGate(), null, ct);

    [Fact]
    public async Task Files_land_in_dated_folders_verified_and_a_rerun_finds_them_already_safe()
    {
        _temp.AddPhoneFile("DCIM/Camera/IMG_20240301_100000.jpg", "one");
        _temp.AddPhoneFile("Movies/VID_20240302_110000.mp4", "two");
        var phone = new FolderPhoneSource(_temp.Phone);
        var (db, scan) = ScanAll(phone);

        var result = await Run(phone, db, scan);

        // The tuple is Copied, Verified, AlreadyOnSsd, Failed and WasStopped.
        Assert.Equal((2, 2, 0, 0, false), (result.Copied, result.Verified, result.AlreadyOnSsd, result.Failed, result.WasStopped));
        // "one" is not an image, so the date comes from the name IMG_20240301_100000 and the file
        // lands in 2024/2024-03-01.
        Assert.Equal("one", File.ReadAllText(Path.Combine(db.SsdFolder, "2024", "2024-03-01", "IMG_20240301_100000.jpg")));
        Assert.Equal("two", File.ReadAllText(Path.Combine(db.SsdFolder, "2024", "2024-03-02", "VID_20240302_110000.mp4")));
        // No partial copy is left in the temporary folder under the SSD folder once the run ends.
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(db.SsdFolder, CopyEngine.TempFolderName)));
        Assert.Equal(2, new FileRepository(db).CountByStatus()[FileStatus.Verified]);

        var (_, rescan) = ScanAll(phone);
        // A fresh scan now marks both files as already on the SSD from their verified catalog
        // rows.
        Assert.All(rescan.Files, f => Assert.True(f.AlreadyOnSsd));
        // This rerun is given the first scan, whose files were not marked as already on the SSD,
        // yet it still copies nothing and counts both as already there.
        var rerun = await Run(phone, db, scan);
        Assert.Equal((0, 2), (rerun.Copied, rerun.AlreadyOnSsd));
    }

    [Fact]
    public async Task Different_files_with_one_name_are_both_kept_and_identical_content_is_stored_once()
    {
        // Three files share one name: two hold "first" and one holds "second", all dated
        // 2024-03-01 from the name.
        _temp.AddPhoneFile("DCIM/Camera/IMG_20240301_100000.jpg", "first");
        _temp.AddPhoneFile("Pictures/IMG_20240301_100000.jpg", "second");
        _temp.AddPhoneFile("Pictures/Edited/IMG_20240301_100000.jpg", "first");
        var phone = new FolderPhoneSource(_temp.Phone);
        var (db, scan) = ScanAll(phone);

        var result = await Run(phone, db, scan);

        // Two distinct contents are copied; the second "first" is counted as already on the SSD.
        Assert.Equal((2, 1), (result.Copied, result.AlreadyOnSsd));
        var day = Path.Combine(db.SsdFolder, "2024", "2024-03-01");
        // Both contents end up in the same day folder, so they are stored under two different
        // names.
        Assert.Equal(["first", "second"], Directory.GetFiles(day).Select(File.ReadAllText).Order());
        // The repeated content is recorded as one Duplicate row.
        Assert.Equal(1, new FileRepository(db).CountByStatus()[FileStatus.Duplicate]);
    }

    [Fact]
    public async Task A_failing_read_is_tried_twice_then_listed_and_a_lost_phone_stops_the_run()
    {
        _temp.AddPhoneFile("DCIM/Camera/IMG_20240301_100000.jpg", "one");
        var phone = new BrokenPhone(new FolderPhoneSource(_temp.Phone));
        var (db, scan) = ScanAll(phone);

        var result = await Run(phone, db, scan);

        // Two opens show the failing read was tried twice before giving up.
        Assert.Equal(2, phone.Opens);
        // A failed file does not stop the run, and the phone still counts as connected.
        Assert.Equal((1, false, false), (result.Failed, result.WasStopped, result.PhoneDisconnected));
        Assert.Contains("USB read failed", Assert.Single(result.Failures).Error);
        var file = scan.Files[0].File;
        Assert.Equal(FileStatus.Failed, new FileRepository(db).FindByKey(new FileKey(file.PhonePath, file.SizeBytes, file.ModifiedUtcKey))!.Status);

        // With the phone reported as unplugged the run stops itself, reports PhoneDisconnected and
        // lists no file as failed.
        phone.Connected = false;
        var lost = await Run(phone, db, scan);
        Assert.Equal((0, true, true), (lost.Failed, lost.WasStopped, lost.PhoneDisconnected));
    }

    [Fact]
    public async Task A_paused_copy_waits_for_resume_and_stop_ends_it()
    {
        _temp.AddPhoneFile("DCIM/Camera/IMG_20240301_100000.jpg", "one");
        var phone = new FolderPhoneSource(_temp.Phone);
        var (db, scan) = ScanAll(phone);
        var gate = new PauseGate();

        // Paused before the run starts, so after 200 ms the task must still be waiting; Resume
        // lets it copy the one file.
        gate.Pause();
        var paused = Run(phone, db, scan, gate);
        await Task.Delay(200);
        Assert.False(paused.IsCompleted);
        gate.Resume();
        Assert.Equal(1, (await paused).Copied);

        gate.Pause();
        using var stop = new CancellationTokenSource(200);
        // Paused again, the run is stopped by the token cancelled after 200 ms, and reports
        // WasStopped with nothing copied or counted as already on the SSD.
        var stopped = await new CopyEngine(phone, db, new CopyOptions { SkipAlreadyOnSsd = false }).RunAsync(scan.Files, gate, null, stop.Token);
        Assert.Equal((true, 0, 0), (stopped.WasStopped, stopped.Copied, stopped.AlreadyOnSsd));
    }

    [Fact]
    public void The_date_taken_comes_from_exif_then_the_file_name_then_the_modified_time()
    {
        var modified = new DateTime(2020, 1, 2, 12, 0, 0, DateTimeKind.Utc);

        // The EXIF date 2019-07-04 18:30 wins over the 2021 date in the name; with unreadable
        // content the name gives 2021-09-07 10:10:10; photo.jpg has no date in its name, so the
        // modified time converted to local time is used.
        var exif = DateTakenReader.Read(new MemoryStream(JpegTakenAt("2019:07:04 18:30:00")), "IMG_20210907_101010.jpg", modified);
        var name = DateTakenReader.Read(new MemoryStream("not an image"u8.ToArray()), "IMG_20210907_101010.jpg", modified);
        var none = DateTakenReader.Read(new MemoryStream("not an image"u8.ToArray()), "photo.jpg", modified);

        Assert.Equal(new DateTakenResult(new DateTime(2019, 7, 4, 18, 30, 0), DateSource.Exif), exif);
        Assert.Equal(new DateTakenResult(new DateTime(2021, 9, 7, 10, 10, 10), DateSource.FileName), name);
        Assert.Equal(new DateTakenResult(modified.ToLocalTime(), DateSource.Modified), none);
    }

    /// <summary>A JPEG holding only an EXIF block whose DateTimeOriginal is the given text.</summary>
    private static byte[] JpegTakenAt(string exifDate)
    {
        // BitConverter writes in the machine's byte order, which matches the little-endian "II"
        // header on little-endian machines.
        static byte[] U16(int v) => BitConverter.GetBytes((ushort)v);
        static byte[] U32(int v) => BitConverter.GetBytes(v);
        // Offsets follow the TIFF layout: an 8-byte header points to IFD0 at 8; IFD0 takes 2 + 12
        // + 4 bytes, so the EXIF IFD starts at 26; that takes 18 more, so the date text starts at
        // 44. Its count of 20 is the 19 characters of "yyyy:MM:dd HH:mm:ss" plus the closing NUL.
        byte[] tiff =
        [
            .."II*\0"u8, ..U32(8),
            ..U16(1), ..U16(0x8769), ..U16(4), ..U32(1), ..U32(26), ..U32(0), // IFD0: pointer to the EXIF IFD
            ..U16(1), ..U16(0x9003), ..U16(2), ..U32(20), ..U32(44), ..U32(0), // EXIF IFD: DateTimeOriginal
            ..Encoding.ASCII.GetBytes(exifDate + "\0"),
        ];
        // The APP1 length counts its own 2 bytes and the 6 bytes of "Exif\0\0" as well as the TIFF
        // block.
        var length = tiff.Length + 8;
        // FF D8 starts the JPEG, FF E1 opens the APP1 segment with its length high byte first, and
        // FF D9 ends the image.
        return [0xFF, 0xD8, 0xFF, 0xE1, (byte)(length >> 8), (byte)length, .."Exif\0\0"u8, ..tiff, 0xFF, 0xD9];
    }

    /// <summary>A phone whose reads always fail, and which can be unplugged.</summary>
    private sealed class BrokenPhone(FolderPhoneSource inner) : IPhoneSource
    {
        /// <summary>
        /// Counts every attempt to open a file for reading.
        /// </summary>
        public int Opens;
        public bool Connected = true;
        public string DeviceName => inner.DeviceName;
        public bool IsConnected => Connected;
        public IReadOnlyList<PhoneFolderInfo> ListDefaultFolders() => inner.ListDefaultFolders();
        public IEnumerable<PhoneFile> EnumerateFiles(string folder, CancellationToken ct) => inner.EnumerateFiles(folder, ct);

        /// <summary>
        /// Every call counts the try and then throws an IOException, so each attempt fails the same
        /// way.
        /// </summary>
        public Stream OpenRead(PhoneFile file)
        {
            Opens++;
            throw new IOException("USB read failed");
        }
    }
}
