/*
 * Converts between backslash device paths under a storage root and root-relative paths. It accepts
 * either slash and stray leading or trailing separators.
 */
namespace PhotoSafe.Core.Phone;

/// <summary>
/// Turns relative paths (like "DCIM\Camera") into device paths under a storage root
/// ("\Internal\DCIM\Camera") and back.
/// </summary>
public static class MtpPaths
{
    /// <summary>Storage root "Internal" and "DCIM\Camera\" -> "\Internal\DCIM\Camera".</summary>
    public static string ToDevicePath(string storageRoot, string relative)
    {
        var root = storageRoot.Trim('\\');
        var trimmed = relative.Trim('\\', '/');
        // Empty parts are left out so no separator is doubled, and when both parts are empty the
        // result is "\".
        var joined = trimmed.Length == 0 ? root : root.Length == 0 ? trimmed : root + "\\" + trimmed;
        return "\\" + joined.Replace('/', '\\');
    }

    /// <summary>Full device name back to the path relative to the storage root (backslashes).</summary>
    public static string ToRelative(string storageRoot, string fullName)
    {
        var root = storageRoot.Trim('\\');
        var normalized = fullName.Replace('/', '\\').Trim('\\');
        // The root is stripped only when a backslash follows it or it stands alone. So "\Internal"
        // alone returns "", and a path under another root comes back whole, minus its outer slashes.
        if (root.Length > 0 && normalized.Equals(root, StringComparison.OrdinalIgnoreCase))
            return "";
        if (root.Length > 0 && normalized.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase))
            return normalized[(root.Length + 1)..];
        return normalized;
    }

    public static string Join(string parentRelative, string name)
    {
        var parent = parentRelative.Trim('\\', '/');
        return parent.Length == 0 ? name : parent + "\\" + name;
    }

    public static string[] Segments(string relative) =>
        relative.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
}
