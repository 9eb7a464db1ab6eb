/*
 * Record of one date range's totals. Its status is worked out on each read from the pending,
 * failed and not-copied counts.
 */
namespace PhotoSafe.Core.Ranges;

/// <summary>One click-to-copy date range. Status is blocked if it holds any pending, failed or not-yet-copied photos; anything else is ready to copy.</summary>
public sealed record DateRange(
    DateOnly From,
    DateOnly To,
    int Photos,
    int Videos,
    int Duplicates,
    long SizeBytes,
    int Pending,
    int Failed,
    int NotCopied)
{
    public RangeStatus Status => Pending + Failed + NotCopied == 0 ? RangeStatus.Ready : RangeStatus.Blocked;

    /// <summary>Verified photos plus verified videos.</summary>
    public int OnSsdCount => Photos + Videos;

    /// <summary>
    /// Lists only the non-zero blocking counts, in pending, failed, not-copied order. For example
    /// Pending 0, Failed 3, NotCopied 1200 gives "Blocked: 3 failed, 1,200 not copied", with group
    /// separators following the current culture.
    /// </summary>
    public string BlockedReason()
    {
        var parts = new List<string>();
        if (Pending > 0) parts.Add($"{Pending:N0} pending");
        if (Failed > 0) parts.Add($"{Failed:N0} failed");
        if (NotCopied > 0) parts.Add($"{NotCopied:N0} not copied");
        return parts.Count == 0 ? "Ready" : "Blocked: " + string.Join(", ", parts);
    }
}
