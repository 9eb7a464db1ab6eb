// Where a media file's "date taken" value came from:
//   - EXIF data inside the file
//   - The creation date stored inside a video
//   - The filename pattern, e.g. 2021-09-07-WA0003.jpg
//   - The modified timestamp on the phone
// Exif is 0 so it's the default.
namespace PhotoSafe.Core.Dates;

/// <summary>
/// The catalog stores these values by member name and parses them back with Enum.Parse, so renaming
/// a member breaks rows that are already saved.
/// </summary>
public enum DateSource
{
    Exif,
    VideoCreated,
    FileName,
    Modified,
}
