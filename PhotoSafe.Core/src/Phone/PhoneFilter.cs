/*
 * Leaves out what is not the user's own media: anything inside a hidden (dot) folder or named
 * with a leading dot, which covers Android's .thumbnails caches and .trashed-… items, and
 * thumbnail folders without the dot.
 */
namespace PhotoSafe.Core.Phone;

public static class PhoneFilter
{
    public static bool ShouldSkip(string relativePath) =>
        MtpPaths.Segments(relativePath).Any(s => s.StartsWith('.') || s.Equals("thumbnails", StringComparison.OrdinalIgnoreCase));
}
