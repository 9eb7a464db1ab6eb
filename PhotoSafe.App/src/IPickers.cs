/*
 * Declares the folder and save-file prompts the app uses, so callers depend on these interfaces
 * and not on window code.
 */
namespace PhotoSafe.App;

/// Shows a window that lets the user choose a folder. Returns null when cancelled.
public interface IFolderPicker
{
    string? Pick(string title, string? startFolder);
}

/// Shows a Save window that lets the user choose a file to write to. Returns null when cancelled.
public interface ISaveFilePicker
{
    string? PickCsv(string title, string defaultFileName, string? startFolder);
}
