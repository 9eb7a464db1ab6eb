/*
 * Hosts the Blazor interface and wires its services: the constructor first checks for the WebView2
 * runtime, then builds the shared AppState over a settings file under the user's local application
 * data and registers it with the two pickers before handing the provider to the web view. When the
 * runtime is missing, setup stops early and _state stays null, which OnClosing relies on. Closing
 * while a copy runs is held back until the operator agrees and the copy has stopped.
 */
using System.ComponentModel;
using System.Windows;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;

using PhotoSafe.Core.Settings;

namespace PhotoSafe.App;

public partial class MainWindow : Window
{
    readonly AppState _state;

    public MainWindow()
    {
        InitializeComponent();

        Title = BuildInfo.Label;

        // Check for the WebView2 runtime BEFORE the BlazorWebView gets its
        // services; without it the page cannot render.
        if (!WebView2Available())
        {
            MessageBox.Show(
                "PhotoSafe needs the Microsoft WebView2 runtime, and it is " +
                "not installed on this PC.\n\n" +
                "Download and install it from:\n" +
                "https://go.microsoft.com/fwlink/p/?LinkId=2124703\n\n" +
                "Then start PhotoSafe again.",
                BuildInfo.Label,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            // This constructor is still running, so close once the window
            // has loaded.
            Loaded += (_, _) => Close();
            return;
        }

        var settingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PhotoSafe", "settings.json");
        // The same AppState instance is registered as a singleton below, so the window and every
        // component share one copy state.
        _state = new AppState(new SettingsStore(settingsPath));

        var services = new ServiceCollection();
        services.AddWpfBlazorWebView();
        services.AddSingleton(_state);
        services.AddSingleton<IFolderPicker, WpfFolderPicker>();
        services.AddSingleton<ISaveFilePicker, WpfSaveFilePicker>();
        WebView.Services = services.BuildServiceProvider();
    }

    static bool WebView2Available()
    {
        try
        {
            // Any exception from the version lookup, such as when no runtime is installed, counts
            // as unavailable.
            return !string.IsNullOrEmpty(
                CoreWebView2Environment.GetAvailableBrowserVersionString());
        }
        catch
        {
            return false;
        }
    }

    // Closing with a copy running.
    //
    // A bare Close() lets the process exit while the copy task is still
    // mid-file - closing should be a decision, not an accident.
    bool _closingConfirmed;

    protected override async void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_state is null || _closingConfirmed || !_state.CopyRunning)
        {
            return;
        }
        // Cancel must be set before the first await, because the async void override returns to
        // WPF there and the window would otherwise close at once.
        e.Cancel = true;

        if (MessageBox.Show(this,
                "A copy is running. Stop it and close PhotoSafe?\n\n" +
                "The file being copied right now will finish first. " +
                "Everything already verified is kept, and the next run " +
                "carries on from there.",
                BuildInfo.Label,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // Not instant: the file in flight finishes first.
        IsEnabled = false;
        Title = BuildInfo.Label + " - stopping...";
        try
        {
            await _state.StopAndWaitAsync();
        }
        catch
        {
            // Close anyway.
        }
        // The flag lets the second Close() pass the guard above instead of prompting again.
        _closingConfirmed = true;
        Close();
    }
}
