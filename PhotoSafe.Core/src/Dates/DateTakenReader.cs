/*
 * Works out when a photo or video was taken: the EXIF date taken of a photo, else the creation
 * time stored inside a video, else a date in the file name, else the phone's modified time in
 * local time. Dates before 1990 (an unset video time reads as 1904) are not believed.
 */
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.QuickTime;

namespace PhotoSafe.Core.Dates;

public sealed record DateTakenResult(DateTime LocalDateTime, DateSource Source);

public static class DateTakenReader
{
    public static DateTakenResult Read(Stream stream, string fileName, DateTime modifiedUtc)
    {
        IReadOnlyList<MetadataExtractor.Directory> directories;
        try { directories = ImageMetadataReader.ReadMetadata(stream, fileName); }
        catch (Exception e) when (e is ImageProcessingException or IOException) { directories = []; }

        foreach (var exif in directories.OfType<ExifSubIfdDirectory>())
            if (exif.TryGetDateTime(ExifDirectoryBase.TagDateTimeOriginal, out var taken) && taken.Year >= 1990)
                return new DateTakenResult(taken, DateSource.Exif);

        foreach (var movie in directories.OfType<QuickTimeMovieHeaderDirectory>())
            if (movie.TryGetDateTime(QuickTimeMovieHeaderDirectory.TagCreated, out var created) && created.Year >= 1990)
                return new DateTakenResult(DateTime.SpecifyKind(created, DateTimeKind.Utc).ToLocalTime(), DateSource.VideoCreated);

        return FromNameOrModified(fileName, modifiedUtc);
    }

    /// <summary>The date a file gets without reading it.</summary>
    public static DateTakenResult FromNameOrModified(string fileName, DateTime modifiedUtc) =>
        FileNameDateParser.TryParse(fileName) is { } fromName
            ? new DateTakenResult(fromName, DateSource.FileName)
            : new DateTakenResult(DateTime.SpecifyKind(modifiedUtc, DateTimeKind.Utc).ToLocalTime(), DateSource.Modified);
}
