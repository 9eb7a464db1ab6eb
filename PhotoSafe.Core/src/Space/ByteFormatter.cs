/*
 * Sizes for people: bytes below 1 KB, then KB, MB, GB and TB in steps of 1,024 with one decimal,
 * optionally followed by the exact byte count.
 */
namespace PhotoSafe.Core.Space;

public static class ByteFormatter
{
    private static readonly string[] Units = ["KB", "MB", "GB", "TB"];

    public static string Format(long bytes, bool withBytes)
    {
        if (bytes < 1024) return $"{bytes:N0} bytes";
        double value = bytes;
        var unit = -1;
        while (value >= 1024 && unit < Units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        var text = $"{value:N1} {Units[unit]}";
        return withBytes ? $"{text} ({bytes:N0} bytes)" : text;
    }
}
