using PhotoSafe.Core.Catalog;

namespace PhotoSafe.Tests;

/// <summary>A temp folder holding a fake phone ("phone") and an SSD folder ("ssd"), removed afterwards.</summary>
public sealed class TempFolder : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("photosafe-").FullName;
    public string Phone => Path.Combine(Root, "phone");
    public string Ssd => Directory.CreateDirectory(Path.Combine(Root, "ssd")).FullName;

    /// <summary>Writes a file under the phone folder with the given content and modified time.</summary>
    public string AddPhoneFile(string relative, string content, DateTime? modifiedUtc = null) =>
        AddPhoneFile(relative, System.Text.Encoding.UTF8.GetBytes(content), modifiedUtc);

    public string AddPhoneFile(string relative, byte[] content, DateTime? modifiedUtc = null)
    {
        var path = Path.Combine(Phone, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, content);
        File.SetLastWriteTimeUtc(path, modifiedUtc ?? new DateTime(2024, 3, 5, 12, 0, 0, DateTimeKind.Utc));
        return path;
    }

    public CatalogDb OpenCatalog() => CatalogDb.Open(Ssd);

    public void Dispose() => Directory.Delete(Root, recursive: true);
}
