/*
 * How dates are stored in the catalog: invariant sortable text, so that the first ten characters
 * of a date and time are its day and text order is date order.
 */
using System.Globalization;

namespace PhotoSafe.Core.Catalog;

public static class CatalogFormat
{
    private const string DateTimeFormat = "yyyy-MM-ddTHH:mm:ss";
    private const string DateFormat = "yyyy-MM-dd";

    public static string ToText(DateTime value) => value.ToString(DateTimeFormat, CultureInfo.InvariantCulture);

    public static string ToText(DateOnly value) => value.ToString(DateFormat, CultureInfo.InvariantCulture);

    public static DateTime ParseDateTime(string text) => DateTime.ParseExact(text, DateTimeFormat, CultureInfo.InvariantCulture);

    public static DateOnly ParseDate(string text) => DateOnly.ParseExact(text, DateFormat, CultureInfo.InvariantCulture);
}
