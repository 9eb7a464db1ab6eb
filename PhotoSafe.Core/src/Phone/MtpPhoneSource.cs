/*
 * Reads a phone over USB (MTP) through the MediaDevices package, which wraps Windows' portable
 * device API; elsewhere listing devices fails and AppState shows that as its phone error. The
 * phone's first storage is used, and paths are kept relative to its root with MtpPaths, filtered
 * like FolderPhoneSource.
 */
using MediaDevices;

namespace PhotoSafe.Core.Phone;

/// <summary>
/// DeviceId is what the constructor later looks up again; Name is built with no storage name.
/// </summary>
public sealed record MtpDeviceInfo(string DeviceId, string Name);

public sealed class MtpPhoneSource : IPhoneSource, IDisposable
{
    private readonly MediaDevice _device;
    private readonly string _storageRoot;

    public static IReadOnlyList<MtpDeviceInfo> ListDevices() =>
        MediaDevice.GetDevices().Select(d => new MtpDeviceInfo(d.DeviceId, PhoneNaming.Build(d.FriendlyName, null))).ToList();

    /// <summary>
    /// Looks the device up again among those connected now, so a phone unplugged since ListDevices
    /// throws here. When the phone lists no drive, the message tells the user to unlock it and
    /// choose File transfer.
    /// </summary>
    public MtpPhoneSource(string deviceId)
    {
        _device = MediaDevice.GetDevices().FirstOrDefault(d => d.DeviceId == deviceId)
            ?? throw new InvalidOperationException("The phone is no longer connected.");
        _device.Connect();
        var storage = _device.GetDrives().FirstOrDefault()
            ?? throw new InvalidOperationException("The phone shows no storage. Unlock it and choose File transfer.");
        _storageRoot = storage.Name;
        // The storage name is trimmed of backslashes so only its plain name goes into DeviceName.
        DeviceName = PhoneNaming.Build(_device.FriendlyName, _storageRoot.Trim('\\'));
    }

    public string DeviceName { get; }
    public bool IsConnected => _device.IsConnected;

    public IReadOnlyList<PhoneFolderInfo> ListDefaultFolders() =>
        DefaultFolders.All.Select(f => new PhoneFolderInfo(f.Path, f.Ticked, _device.DirectoryExists(MtpPaths.ToDevicePath(_storageRoot, f.Path)))).ToList();

    /// <summary>
    /// An iterator, so nothing is read from the device until the caller enumerates it. A folder the
    /// phone lacks yields no files rather than throwing, and every subfolder is walked.
    /// </summary>
    public IEnumerable<PhoneFile> EnumerateFiles(string folder, CancellationToken ct)
    {
        var devicePath = MtpPaths.ToDevicePath(_storageRoot, folder);
        if (!_device.DirectoryExists(devicePath)) yield break;
        foreach (var info in _device.GetDirectoryInfo(devicePath).EnumerateFiles("*", SearchOption.AllDirectories))
        {
            // Cancellation is checked once per file, so a stop takes effect between files.
            ct.ThrowIfCancellationRequested();
            var relative = MtpPaths.ToRelative(_storageRoot, info.FullName);
            if (PhoneFilter.ShouldSkip(relative)) continue;
            if (!MediaTypes.TryGet(info.Name, out _)) continue;
            // A missing time falls back to the creation time, then to the Unix epoch, so every
            // file still gets a modified time for its catalog key.
            var modified = info.LastWriteTime ?? info.CreationTime ?? DateTime.UnixEpoch;
            yield return new PhoneFile(relative, folder, info.Name, (long)info.Length, modified.ToUniversalTime());
        }
    }

    public Stream OpenRead(PhoneFile file) =>
        _device.GetFileInfo(MtpPaths.ToDevicePath(_storageRoot, file.PhonePath)).OpenRead();

    public void Dispose()
    {
        // Disconnects only while still connected, so disposing after the phone was unplugged goes
        // straight to Dispose.
        if (_device.IsConnected) _device.Disconnect();
        _device.Dispose();
    }
}
