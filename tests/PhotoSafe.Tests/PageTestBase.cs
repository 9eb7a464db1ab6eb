using Bunit;
using Microsoft.Extensions.DependencyInjection;
using PhotoSafe.App;
using PhotoSafe.Core.Settings;

namespace PhotoSafe.Tests;

/// <summary>
/// A bUnit context with the program's services: one AppState over a settings file in a temp
/// folder, and pickers that answer with the test's folders and file.
/// </summary>
public abstract class PageTestBase : BunitContext
{
    protected static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);
    protected readonly TempFolder Temp = new();
    protected readonly Pickers Picked;
    private AppState? _state;

    protected PageTestBase()
    {
        Picked = new Pickers(Temp);
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddSingleton(_ => State);
        Services.AddSingleton<IFolderPicker>(Picked);
        Services.AddSingleton<ISaveFilePicker>(Picked);
    }

    protected string SettingsPath => Path.Combine(Temp.Root, "settings", "settings.json");

    protected AppState State => _state ??= new AppState(new SettingsStore(SettingsPath));

    /// <summary>Copies the test phone to the SSD through AppState, as Step 1 does.</summary>
    protected async Task CopyPhoneToSsd()
    {
        new SettingsStore(SettingsPath).Save(new AppSettings { PhoneSourceKind = "Test folder" });
        State.ChooseTestPhoneFolder(Temp.Phone);
        State.ChooseSsdFolder(Temp.Ssd);
        await State.ScanAsync();
        State.StartCopy();
        using var timeout = new CancellationTokenSource(Wait);
        while (State.CopyRunning || State.Scanning || State.LastResult is null) await Task.Delay(20, timeout.Token);
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        Temp.Dispose();
    }

    public sealed class Pickers(TempFolder temp) : IFolderPicker, ISaveFilePicker
    {
        public string CsvPath => Path.Combine(temp.Root, "ranges.csv");

        public string? Pick(string title, string? startFolder) => title.Contains("SSD") ? temp.Ssd : temp.Phone;

        public string? PickCsv(string title, string defaultFileName, string? startFolder) => CsvPath;
    }
}
