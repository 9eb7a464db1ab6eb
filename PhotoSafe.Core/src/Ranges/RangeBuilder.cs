/*
 * Turns per-day summaries into date ranges that end no later than the safe-through day. Build
 * calls SafeThrough first and returns an empty list when no day is verified or duplicate. It then
 * lays out calendar windows from the earliest known day, clamps each one, and sums each window's
 * counts by status. A custom span that ValidateCustom rejects is dropped without a message.
 */
using PhotoSafe.Core.Catalog;
using PhotoSafe.Core.Phone;

namespace PhotoSafe.Core.Ranges;

public static class RangeBuilder
{
    /// <summary>The day before the latest verified or duplicate day. Null when nothing on the phone is verified yet.</summary>
    public static DateOnly? SafeThrough(IEnumerable<DaySummary> summaries)
    {
        DateOnly? latest = null;
        foreach (var s in summaries)
        {
            if (s.Status is not (FileStatus.Verified or FileStatus.Duplicate)) continue; // only days already on the SSD count
            if (latest is null || s.Day > latest) latest = s.Day;
        }
        // Example: a latest verified day of 2024-03-10 gives 2024-03-09; pending or failed rows
        // never move it.
        return latest is null ? null : latest.Value.AddDays(-1);
    }

    /// <param name="summaries">Per-day counts by media type and status.</param>
    /// <param name="notCopiedDays">Days on the phone with no catalog row yet (they block too).</param>
    /// <param name="grouping">Year splits at year boundaries, Custom uses customFrom/customTo, anything else splits at month boundaries.</param>
    public static IReadOnlyList<DateRange> Build(
        IReadOnlyCollection<DaySummary> summaries,
        IEnumerable<DateOnly> notCopiedDays,
        RangeGrouping grouping,
        DateOnly? customFrom = null,
        DateOnly? customTo = null)
    {
        var safeThrough = SafeThrough(summaries);
        if (safeThrough is null) return [];
        var notCopied = notCopiedDays.ToList();
        // Min never sees an empty collection here, because a non-null safe-through day needs at
        // least one summary. Taking the older of the two minimums gives uncopied days a window
        // even when they are older than any catalog row.
        var firstDay = summaries.Min(s => s.Day);
        if (notCopied.Count > 0) firstDay = firstDay < notCopied.Min() ? firstDay : notCopied.Min();

        // Window descriptors inside the safe area. The calendar boundaries may run past it; each range is clamped to it below.
        var windows = new List<(DateOnly From, DateOnly To)>();
        switch (grouping)
        {
            case RangeGrouping.Year:
                // First day 2022-06-01 and safe-through 2024-03-09 give windows for 2022, 2023 and
                // 2024, which are later cut to 2022-06-01..2022-12-31 and 2024-01-01..2024-03-09.
                for (var y = firstDay.Year; y <= safeThrough.Value.Year; y++)
                    windows.Add((new DateOnly(y, 1, 1), new DateOnly(y, 12, 31)));
                break;
            case RangeGrouping.Custom:
                // A half-filled or invalid custom span yields an empty list rather than an error.
                if (customFrom is null || customTo is null || ValidateCustom(customFrom, customTo, safeThrough) is not null) return [];
                windows.Add((customFrom.Value, customTo.Value));
                break;
            // Month and any other value land here, with one window per month from the
            // first day's month.
            default:
                for (var m = new DateOnly(firstDay.Year, firstDay.Month, 1); m <= safeThrough.Value; m = m.AddMonths(1))
                    windows.Add((m, new DateOnly(m.Year, m.Month, DateTime.DaysInMonth(m.Year, m.Month))));
                break;
        }

        var result = new List<DateRange>();
        foreach (var (winFrom, winTo) in windows)
        {
            var from = winFrom < firstDay ? firstDay : winFrom;
            var to = winTo > safeThrough.Value ? safeThrough.Value : winTo;
            // This happens when the first day falls after the safe-through day, for example when
            // only the earliest day is verified.
            if (from > to) continue; // nothing of the window is left after clamping

            int photos = 0, videos = 0, dup = 0, pending = 0, failed = 0;
            long bytes = 0;
            // Only verified rows add to the size and to the photo/video counts, and any media type
            // other than photo counts as a video.
            foreach (var d in summaries)
            {
                if (d.Day < from || d.Day > to) continue;
                switch (d.Status)
                {
                    case FileStatus.Verified:
                        if (d.MediaType == MediaType.Photo) photos += d.Count; else videos += d.Count;
                        bytes += d.Bytes;
                        break;
                    case FileStatus.Duplicate: dup += d.Count; break;
                    case FileStatus.Pending: pending += d.Count; break;
                    case FileStatus.Failed: failed += d.Count; break;
                }
            }
            // Counts list entries, that is not-copied days, not files.
            var notCopiedCount = notCopied.Count(d => d >= from && d <= to);
            // Empty windows are left out, so the result can skip months.
            if (photos + videos + dup + pending + failed + notCopiedCount == 0) continue;
            result.Add(new DateRange(from, to, photos, videos, dup, bytes, pending, failed, notCopiedCount));
        }
        return result;
    }

    /// <summary>Null if the custom range is usable, otherwise the sentence to show under the pickers.</summary>
    public static string? ValidateCustom(DateOnly? from, DateOnly? to, DateOnly? safeThrough)
    {
        if (safeThrough is null) return "Nothing is verified on the SSD yet. Copy from the phone in Step 1 first.";
        if (from is null || to is null) return "Choose both a From date and a To date.";
        if (from > to) return "The From date is after the To date. Swap them or pick another date.";
        if (to > safeThrough) return $"The To date is after {safeThrough:d MMMM yyyy}, the latest day that is safe. Choose {safeThrough:d MMMM yyyy} or earlier.";
        return null;
    }
}
