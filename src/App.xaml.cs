/*
 * Makes the application single-instance. A second launch signals the running instance, or raises
 * its window, and then exits. The first launch runs StartupHelper.RepairIfEnabled, creates the
 * main window, and shows it unless the start-in-tray setting is on.
 */
using System.Windows;
using System.Threading;

namespace WpfApp1;

public partial class App : Application
{
    private static Mutex? _mutex = null;

    protected override void OnStartup(StartupEventArgs e)
    {
        _mutex = SingleInstance.CreateMutex(out bool created);
        if (!created)
        {
            // If the show signal cannot be sent, this falls back to restoring the other process's
            // window directly.
            if (!SingleInstance.SignalShow())
                WpfApp1.MainWindow.BringExistingInstanceToFront();
            Environment.Exit(0);
            return;
        }
        StartupHelper.RepairIfEnabled();

        base.OnStartup(e);

        // With OnExplicitShutdown, closing or hiding windows never ends the process; it ends only
        // through Shutdown or Environment.Exit.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        var window = new MainWindow();
        MainWindow = window;
        if (!WpfApp1.Properties.Settings.Default.StartMinimizedToTray)
        {
            window.Show();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The mutex is released and disposed so that a later launch can create it as the first
        // instance.
        _mutex?.ReleaseMutex();
        _mutex?.Dispose();
        base.OnExit(e);
    }
}
