/*
 * Pulls a capture date out of a phone filename. The name is matched first against the
 * date-and-time pattern and then against the date-only pattern. The first match is parsed with a
 * fixed format, and null comes back when nothing matches, the text doesn't parse, or the year is
 * before 1990.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace PhotoSafe.Core.Dates;

// The phone filename often still carries the date the file was TAKEN, even when the
// modified date says otherwise. Recognising these patterns is the reason a file taken
// on an old trip can still land in that trip's folder, instead of in the folder of
// whenever it was last opened or re-downloaded.

public static partial class FileNameDateParser
{
    // IMG_20260114_132105, IMG_20260503_083133_50M (Motorola set), VID_…, PXL_…,
    // PANO_…, MVIMG_… (Pixel Motion photos) and Screenshot_YYYYMMDD-HHMMSS.
    [GeneratedRegex(@"^(?:IMG|VID|PXL|PANO|MVIMG|Screenshot)[_-](?<d>\d{8})[_-](?<t>\d{6})", RegexOptions.IgnoreCase)]
    private static partial Regex DateTimeName();

    // IMG-20260503-WA0011 / VID-20260429-WA0002 — date only, no time.
    [GeneratedRegex(@"^(?:IMG|VID)-(?<d>\d{8})-WA\d+", RegexOptions.IgnoreCase)]
    private static partial Regex WhatsAppName();

    public static DateTime? TryParse(string fileName)
    {
        // Both patterns are anchored at the start of the name, so any folders are dropped first:
        // "DCIM/Camera/IMG_20260114_132105.jpg" becomes "IMG_20260114_132105.jpg".
        var name = Path.GetFileName(fileName);

        var match = DateTimeName().Match(name);
        // The two groups are joined, so that example parses "20260114132105" to 14 Jan 2026
        // 13:21:05, with Kind left Unspecified.
        if (match.Success) return Parse(match.Groups["d"].Value + match.Groups["t"].Value, "yyyyMMddHHmmss");

        match = WhatsAppName().Match(name);
        if (match.Success) return Parse(match.Groups["d"].Value, "yyyyMMdd");

        return null;
    }

    private static DateTime? Parse(string text, string format)
    {
        return DateTime.TryParseExact(text, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value)
               && value.Year >= 1990
            ? value
            : null;
    }
}
