/*
 * Shows the standard save dialog limited to CSV files and hands back the chosen path, or null when
 * the operator cancels.
 */
using Microsoft.Win32;

namespace PhotoSafe.App;

// The report save dialog. The operator names the CSV themselves via the
// standard save dialog. The given start folder is offered via
// InitialDirectory when it exists.
//
// Lives in the WPF project so the Core stays UI-framework-free (same reason
// as the folder picker). Presentation reaches it through an interface.
public sealed class WpfSaveFilePicker : ISaveFilePicker
{
    public string? PickCsv(string title, string defaultFileName, string? startFolder)
    {
        // AddExtension with DefaultExt appends .csv when the typed name has none, and
        // OverwritePrompt asks before an existing file is replaced.
        var dlg = new SaveFileDialog
        {
            Title = title,
            FileName = defaultFileName,
            Filter = "CSV file (*.csv)|*.csv",
            DefaultExt = ".csv",
            AddExtension = true,
            OverwritePrompt = true
        };
        if (!string.IsNullOrWhiteSpace(startFolder) &&
            Directory.Exists(startFolder))
        {
            dlg.InitialDirectory = startFolder;
        }
        // ShowDialog returns a nullable bool, so only an explicit true counts as a choice.
        return dlg.ShowDialog() == true ? dlg.FileName : null;
    }
}
