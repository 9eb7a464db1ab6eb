/*
 * Gives the three ways ranges can be grouped: by year, by month, or custom.
 */
namespace PhotoSafe.Core.Ranges;

public enum RangeGrouping
{
    Year,
    Month,
    Custom,
}
