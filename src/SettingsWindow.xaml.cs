/*
 * Lets the user edit the memory size and keep-open flag of the LauncherSettings object it is
 * given. It writes them back and saves only when the memory text parses within range, and its
 * buttons open the logs and application folders in the shell.
 */
using System.Diagnostics;
using System.Windows;

namespace StratixLauncher
{
    public partial class SettingsWindow : Window
    {
        private readonly LauncherSettings settings;

        public SettingsWindow(LauncherSettings settings)
        {
            this.settings = settings;
            InitializeComponent();
            MemoryTextBox.Text = settings.MemoryMiB.ToString();
            KeepOpenCheckBox.IsChecked = settings.KeepLauncherOpen;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs eventArgs)
        {
            // The bounds are inclusive. "1024" passes, while "256" or non-numeric text shows a
            // warning and leaves the window open with nothing changed.
            if (!int.TryParse(MemoryTextBox.Text, out int memory) || memory < 512 || memory > 8192)
            {
                MessageBox.Show("Choose memory between 512 MiB and 8192 MiB.", "Stratix Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            settings.MemoryMiB = memory;
            // IsChecked is nullable, so an indeterminate box is saved as false.
            settings.KeepLauncherOpen = KeepOpenCheckBox.IsChecked == true;
            settings.Save();
            Close();
        }

        private void OpenLogsButton_Click(object sender, RoutedEventArgs eventArgs)
        {
            // The folders are created first so the shell gets a path that exists; UseShellExecute
            // passes the folder to the shell to open instead of running it.
            StratixPaths.EnsureDirectories();
            Process.Start(new ProcessStartInfo
            {
                FileName = StratixPaths.LogsHome,
                UseShellExecute = true
            });
        }

        private void OpenFolderButton_Click(object sender, RoutedEventArgs eventArgs)
        {
            StratixPaths.EnsureDirectories();
            Process.Start(new ProcessStartInfo
            {
                FileName = StratixPaths.ApplicationHome,
                UseShellExecute = true
            });
        }
    }
}
