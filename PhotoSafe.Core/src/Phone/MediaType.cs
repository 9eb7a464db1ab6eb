/*
 * Separates photos from videos; the catalog stores the member name as text.
 */
namespace PhotoSafe.Core.Phone;

public enum MediaType
{
    Photo,
    Video,
}
