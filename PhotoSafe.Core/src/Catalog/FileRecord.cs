/*
 * One row of the Files table as FileRepository reads it back.
 */
using PhotoSafe.Core.Dates;
using PhotoSafe.Core.Phone;

namespace PhotoSafe.Core.Catalog;

/// <summary>
/// PhonePath, SizeBytes and PhoneModifiedUtc together are the Files table's unique key, the same
/// three values a FileKey holds.
/// </summary>
public sealed record FileRecord
{
    public long Id { get; init; }
    public required string PhonePath { get; init; }
    public required string PhoneFolder { get; init; }
    public required string FileName { get; init; }
    public long SizeBytes { get; init; }
    /// <summary>
    /// Kept as the stored text from PhoneFile.ModifiedUtcKey, not parsed back, so it matches the
    /// key column character for character.
    /// </summary>
    public required string PhoneModifiedUtc { get; init; }
    public MediaType MediaType { get; init; }
    public DateTime DateTaken { get; init; }
    public DateSource DateSource { get; init; }
    /// <summary>
    /// Sha256 and DestRelPath stay set after MarkFailed, as CatalogTests checks, while VerifiedUtc
    /// is cleared.
    /// </summary>
    public string? Sha256 { get; init; }
    public string? DestRelPath { get; init; }
    public FileStatus Status { get; init; }
    public int Attempts { get; init; }
    public string? Error { get; init; }
    public DateTime? VerifiedUtc { get; init; }
}
