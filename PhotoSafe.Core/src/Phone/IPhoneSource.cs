namespace PhotoSafe.Core.Phone;

// Everything PhotoSafe needs from a phone, behind one interface.
public interface IPhoneSource
{
    /// <summary>Display name of the connected device.</summary>
    string DeviceName { get; }

    /// <summary>True while the phone is connected and readable.</summary>
    bool IsConnected { get; }

    /// <summary>Folders PhotoSafe scans by default.</summary>
    IReadOnlyList<PhoneFolderInfo> ListDefaultFolders();

    /// <summary>Enumerates the files inside <paramref name="folder"/>.</summary>
    IEnumerable<PhoneFile> EnumerateFiles(string folder, CancellationToken ct);

    /// <summary>
    /// Streams a file off the phone. Caller disposes.
    /// </summary>
    Stream OpenRead(PhoneFile file);
}
