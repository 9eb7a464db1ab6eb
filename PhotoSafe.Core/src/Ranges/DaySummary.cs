using PhotoSafe.Core.Catalog;
using PhotoSafe.Core.Phone;

namespace PhotoSafe.Core.Ranges;

/// <summary>Number and total size of the files of one media type and status taken on one day.</summary>
public sealed record DaySummary(
    DateOnly Day,
    MediaType MediaType,
    FileStatus Status,
    int Count,
    long Bytes);
