/*
 * The WPF program: it opens the main window, and closing that window ends it.
 */
using System.Windows;

namespace PhotoSafe.App;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        new MainWindow().Show();
    }
}
