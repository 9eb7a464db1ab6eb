/*
 * Tests how phone files are found and sorted: FolderPhoneSource reads the temp "phone" folder as a
 * device, PhoneFilter picks the paths to skip, and MediaTypes maps an extension to photo or video.
 * The first test fills Camera with media, a text file, a thumbnails subfolder and a trashed file.
 * It then expects only the two media files, with the same results on every listing.
 */
using PhotoSafe.Core.Phone;

namespace PhotoSafe.Tests;

public sealed class PhoneTests : IDisposable
{
    private readonly TempFolder _temp = new();

    public void Dispose() => _temp.Dispose();

    [Fact]
    public void A_test_folder_lists_its_camera_media_and_leaves_the_rest_out()
    {
        _temp.AddPhoneFile("DCIM/Camera/IMG_1.jpg", "photo");
        _temp.AddPhoneFile("DCIM/Camera/VID_1.mp4", "video");
        _temp.AddPhoneFile("DCIM/Camera/notes.txt", "text");
        _temp.AddPhoneFile("DCIM/Camera/.thumbnails/IMG_1.jpg", "thumb");
        _temp.AddPhoneFile("DCIM/Camera/.trashed-1700000000-IMG_2.jpg", "trashed");
        var phone = new FolderPhoneSource(_temp.Phone);

        var folders = phone.ListDefaultFolders();
        Assert.Contains(new PhoneFolderInfo("DCIM/Camera", true, true), folders);
        // Only DCIM/Camera was created, so every other default folder must report that it does not
        // exist.
        Assert.All(folders.Where(f => f.Path != "DCIM/Camera"), f => Assert.False(f.Exists));

        var first = phone.EnumerateFiles("DCIM/Camera", CancellationToken.None).OrderBy(f => f.FileName).ToList();
        var second = phone.EnumerateFiles("DCIM/Camera", CancellationToken.None).OrderBy(f => f.FileName).ToList();
        Assert.Equal(["IMG_1.jpg", "VID_1.mp4"], first.Select(f => f.FileName));
        // Two enumerations must give equal path, size and modified-key triples.
        Assert.Equal(first.Select(f => (f.PhonePath, f.SizeBytes, f.ModifiedUtcKey)), second.Select(f => (f.PhonePath, f.SizeBytes, f.ModifiedUtcKey)));
        using var reader = new StreamReader(phone.OpenRead(first[0]));
        Assert.Equal("photo", reader.ReadToEnd());
    }

    /// <summary>
    /// Backslash separators are skipped the same way, and Thumbnails outside DCIM counts as a
    /// thumbnail path.
    /// </summary>
    [Theory]
    [InlineData("DCIM/Camera/IMG_1.jpg", false)]
    [InlineData("DCIM/.thumbnails/IMG_1.jpg", true)]
    [InlineData(@"DCIM\Camera\.trashed-1-IMG_1.jpg", true)]
    [InlineData("Pictures/Thumbnails/x.jpg", true)]
    public void The_filter_skips_hidden_trashed_and_thumbnail_paths(string path, bool skipped) =>
        Assert.Equal(skipped, PhoneFilter.ShouldSkip(path));

    [Theory]
    [InlineData("IMG_1.JPG", true, MediaType.Photo)]
    [InlineData("PXL_1.heic", true, MediaType.Photo)]
    [InlineData("VID_1.Mp4", true, MediaType.Video)]
    [InlineData("notes.txt", false, MediaType.Photo)]
    [InlineData("noextension", false, MediaType.Photo)]
    public void Media_types_come_from_the_extension(string name, bool isMedia, MediaType expected)
    {
        Assert.Equal(isMedia, MediaTypes.TryGet(name, out var type));
        // Extension matching ignores case (JPG, Mp4). Where isMedia is false the out type is not
        // checked, so Photo in those rows is never compared.
        if (isMedia) Assert.Equal(expected, type);
    }
}
