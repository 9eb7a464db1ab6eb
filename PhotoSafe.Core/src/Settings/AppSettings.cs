/*
 * The choices remembered between starts: which phone source is used ("Mtp" or "Test folder"), the
 * SSD folder holding the backup and catalog, the test folder standing in for the phone, and the
 * MTP device last connected.
 */
namespace PhotoSafe.Core.Settings;

public sealed record AppSettings
{
    public string PhoneSourceKind { get; init; } = "Mtp";
    public string? SsdFolder { get; init; }
    public string? TestPhoneFolder { get; init; }
    public string? MtpDeviceId { get; init; }
}
