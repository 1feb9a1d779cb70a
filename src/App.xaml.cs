using System.Windows;

namespace SmartAwake;

public partial class App : Application
{
    /// <summary>
    /// Shows the main window once; when set to start in the tray, the window hides itself.
    /// Closing it only hides it, so the app ends through the tray's Exit.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        new MainWindow().Show();
    }
}
