/*
 * Where a copied file goes under the SSD folder: a folder per year holding a folder per day, e.g.
 * 2026/2026-01-14, and a numbered name, e.g. IMG_0001 (1).JPG, when the plain name is taken.
 */
using System.Globalization;

namespace PhotoSafe.Core.Copy;

public static class DestinationPathBuilder
{
    public static string RelativeFolder(DateTime day) =>
        Path.Combine(day.ToString("yyyy", CultureInfo.InvariantCulture), day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

    public static string WithSuffix(string fileName, int n) =>
        n == 0 ? fileName : $"{Path.GetFileNameWithoutExtension(fileName)} ({n}){Path.GetExtension(fileName)}";
}
