/*
 * Allows one launcher per user session through a named mutex taken at startup; a second launch
 * shows a notice and shuts down, while the first opens the main window.
 */
using System.Threading;
using System.Windows;

namespace StratixLauncher;

public partial class App : Application
{
    private Mutex? instanceMutex;
    private bool ownsMutex;

    private void OnStartup(object sender, StartupEventArgs eventArgs)
    {
        instanceMutex = new Mutex(true, @"Local\StratixLauncher", out var created);
        if (!created)
        {
            MessageBox.Show("Stratix Launcher is already running.", "Stratix", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        ownsMutex = true;
        MainWindow = new MainWindow();
        MainWindow.Show();
    }

    private void OnExit(object sender, ExitEventArgs eventArgs)
    {
        // Only the first instance owns the mutex, so only it releases it; later instances just
        // dispose their handle.
        if (ownsMutex)
        {
            instanceMutex?.ReleaseMutex();
        }
        instanceMutex?.Dispose();
    }
}
