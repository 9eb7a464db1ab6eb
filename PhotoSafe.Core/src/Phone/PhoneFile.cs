/*
 * One media file found on the phone, and one folder the phone offers for scanning.
 */
using PhotoSafe.Core.Catalog;

namespace PhotoSafe.Core.Phone;

/// <param name="PhonePath">Path relative to the phone's storage root; part of the catalog key.</param>
/// <param name="Folder">The scanned folder the file was found under.</param>
public sealed record PhoneFile(string PhonePath, string Folder, string FileName, long SizeBytes, DateTime ModifiedUtc)
{
    /// <summary>The modified time as the catalog stores it in PhoneModifiedUtc and FileKey.</summary>
    public string ModifiedUtcKey => CatalogFormat.ToText(ModifiedUtc);
}

public sealed record PhoneFolderInfo(string Path, bool DefaultTicked, bool Exists);
