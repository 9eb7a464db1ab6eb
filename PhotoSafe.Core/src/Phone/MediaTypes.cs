/*
 * Tells photos from videos by file extension; any other file is not media and is not copied.
 */
namespace PhotoSafe.Core.Phone;

public static class MediaTypes
{
    private static readonly Dictionary<string, MediaType> ByExtension = new(StringComparer.OrdinalIgnoreCase)
    {
        [".jpg"] = MediaType.Photo, [".jpeg"] = MediaType.Photo, [".png"] = MediaType.Photo,
        [".heic"] = MediaType.Photo, [".heif"] = MediaType.Photo, [".webp"] = MediaType.Photo,
        [".gif"] = MediaType.Photo, [".dng"] = MediaType.Photo,
        [".mp4"] = MediaType.Video, [".mov"] = MediaType.Video, [".3gp"] = MediaType.Video,
        [".mkv"] = MediaType.Video, [".webm"] = MediaType.Video, [".m4v"] = MediaType.Video,
    };

    public static bool TryGet(string fileName, out MediaType type) =>
        ByExtension.TryGetValue(Path.GetExtension(fileName), out type);
}
