/*
 * Writes ranges as CSV with a fixed header and one row per range. It uses the invariant culture
 * and ISO dates, so the output does not change with locale.
 */
using System.Globalization;
using System.Text;

namespace PhotoSafe.Core.Ranges;

/// <summary>Spreadsheet-friendly listing of the ranges, with status and duplicates included.</summary>
public static class RangeCsvExporter
{
    public const string Header = "From,To,Photos,Videos,SizeBytes,Status,Duplicates";

    public static void Write(TextWriter writer, IEnumerable<DateRange> ranges)
    {
        var inv = CultureInfo.InvariantCulture;
        writer.Write(Header + "\r\n");
        foreach (var r in ranges)
        {
            // \r\n record terminator (RFC 4180).
            writer.Write(string.Join(',',
                r.From.ToString("yyyy-MM-dd", inv),
                r.To.ToString("yyyy-MM-dd", inv),
                r.Photos.ToString(inv),
                r.Videos.ToString(inv),
                r.SizeBytes.ToString(inv),
                r.Status.ToString(),
                r.Duplicates.ToString(inv)));
            writer.Write("\r\n");
        }
    }

    public static void WriteFile(string path, IEnumerable<DateRange> ranges)
    {
        // Overwrites any existing file and writes UTF-8 without a byte-order mark.
        using var writer = new StreamWriter(path, false, new UTF8Encoding(false));
        Write(writer, ranges);
    }
}
