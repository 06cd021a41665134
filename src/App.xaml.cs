using System.Windows;
using System.Windows.Interop;

namespace FolderSpaceDetective;

public partial class App : Application
{
    /// <summary>
    /// Arguments: an optional folder to scan on start, and --minimized (written to the Windows Run
    /// key by StartupRegistrationService), which starts the window hidden in the tray.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var minimized = e.Args.Any(a => string.Equals(a, "--minimized", StringComparison.OrdinalIgnoreCase));
        var initialPath = e.Args.Where(a => !a.StartsWith("--", StringComparison.Ordinal))
            .Select(a => a.Trim().Trim('"'))
            .FirstOrDefault(a => a.Length > 0);

        var window = new MainWindow(initialPath);
        MainWindow = window;
        if (!minimized)
        {
            window.Show();
            return;
        }

        // The handle raises SourceInitialized, which registers the global search hotkey; a hidden
        // window gets no Loaded, so its startup work is started here.
        new WindowInteropHelper(window).EnsureHandle();
        window.HideForStartup();
        window.RunStartupWorkWhileHidden();
    }
}
