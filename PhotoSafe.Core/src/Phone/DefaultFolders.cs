/*
 * The Android folders offered for scanning. The camera roll, screenshots, pictures and videos are
 * ticked; media received in messaging apps is offered but left for the user to tick.
 */
namespace PhotoSafe.Core.Phone;

public sealed record DefaultFolder(string Path, bool Ticked);

public static class DefaultFolders
{
    public static IReadOnlyList<DefaultFolder> All { get; } =
    [
        new("DCIM/Camera", true),
        new("DCIM/Screenshots", true),
        new("Pictures", true),
        new("Movies", true),
        new("Android/media/com.whatsapp/WhatsApp/Media/WhatsApp Images", false),
        new("Android/media/com.whatsapp/WhatsApp/Media/WhatsApp Video", false),
    ];
}
