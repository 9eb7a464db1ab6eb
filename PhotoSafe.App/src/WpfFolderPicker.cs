/*
 * Shows the system folder dialog for a single folder and returns its path, or null on cancel; a
 * blank or missing start folder leaves the dialog at its own default location.
 */
using Microsoft.Win32;

namespace PhotoSafe.App;

// The folder picker. WPF's OpenFolderDialog but with the simple prompt
// (Multiselect false). Lives in the WPF project so the Core stays
// UI-framework-free; Presentation talks to it through IFolderPicker.
public sealed class WpfFolderPicker : IFolderPicker
{
    public string? Pick(string title, string? startFolder)
    {
        var dlg = new OpenFolderDialog
        {
            Title = title,
            Multiselect = false
        };
        if (!string.IsNullOrWhiteSpace(startFolder) &&
            Directory.Exists(startFolder))
        {
            dlg.InitialDirectory = startFolder;
        }
        return dlg.ShowDialog() == true ? dlg.FolderName : null;
    }
}
