/*
 * Builds a pane label from the trimmed device and storage names, using the fallback name when the
 * device is blank. For example, a blank device and "SD card" give "Phone (USB), SD card".
 */
namespace PhotoSafe.Core.Phone;

public static class PhoneNaming
{
    public const string Fallback = "Phone (USB)";

    /// <summary>Pane label, e.g. "iPhone, Internal storage".</summary>
    public static string Build(string? deviceName, string? storageName)
    {
        var device = deviceName?.Trim() ?? string.Empty;
        var storage = storageName?.Trim() ?? string.Empty;
        if (device.Length > 0 && storage.Length > 0) return device + ", " + storage;
        if (device.Length > 0) return device;
        if (storage.Length > 0) return Fallback + ", " + storage;
        return Fallback;
    }
}
