/*
 * Runs the launcher's main window. On load it reads the settings, builds a LauncherService and
 * runs its prepare step; after that, the Repair, Play and Settings buttons call back into the
 * service. Each long operation starts with SetBusy(true), ends with SetBusy(false), and sends its
 * reports through a Progress<LauncherProgress> to UpdateProgress. All operations share one
 * CancellationTokenSource, which is cancelled when the window closes. Play is enabled only after a
 * prepare, repair or launch call completes without throwing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace StratixLauncher
{
    public partial class MainWindow : Window
    {
        private LauncherSettings settings;
        private LauncherService launcherService;
        /// <summary>
        /// Prepare, repair and launch all use this token; when the window closes, the source is
        /// cancelled and then disposed.
        /// </summary>
        private readonly CancellationTokenSource cancellationTokenSource = new();

        public MainWindow()
        {
            InitializeComponent();
            Loaded += MainWindow_Loaded;
            Closed += MainWindow_Closed;
        }

        /// <summary>
        /// The service is built here rather than in the constructor, so settings and
        /// launcherService stay null until Loaded fires.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs eventArgs)
        {
            settings = LauncherSettings.Load();
            launcherService = new LauncherService(settings);
            await PrepareAsync();
        }

        private async Task PrepareAsync()
        {
            SetBusy(true);
            // Progress<T> captures the UI synchronization context when it is created here, so
            // reports from the service run on the UI thread and can update controls.
            var progress = new Progress<LauncherProgress>(UpdateProgress);

            try
            {
                await launcherService.PrepareAsync(progress, cancellationTokenSource.Token);
                // Both failure paths leave Play disabled, because SetBusy(false) does not
                // re-enable it.
                PlayButton.IsEnabled = true;
            }
            catch (OperationCanceledException)
            {
                // When the shared token is cancelled, which happens on close, startup ends here
                // without an error box.
                UpdateProgress(new LauncherProgress("Cancelled", "Launcher startup was cancelled.", 0));
            }
            catch (Exception exception)
            {
                LauncherLog.Write($"startup failed: {exception}");
                UpdateProgress(new LauncherProgress("Update failed", exception.Message, 0));
                MessageBox.Show("Stratix could not prepare the game. " + exception.Message, "Stratix", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetBusy(false);
            }
        }

        private async void RepairButton_Click(object sender, RoutedEventArgs eventArgs)
        {
            SetBusy(true);
            PlayButton.IsEnabled = false;
            var progress = new Progress<LauncherProgress>(UpdateProgress);

            try
            {
                // Unlike startup, a cancellation here falls into the general catch and is reported
                // as a repair failure.
                await launcherService.RepairAsync(progress, cancellationTokenSource.Token);
                PlayButton.IsEnabled = true;
            }
            catch (Exception exception)
            {
                LauncherLog.Write($"repair failed: {exception}");
                UpdateProgress(new LauncherProgress("Repair failed", exception.Message, 0));
                MessageBox.Show("Stratix could not repair its files. " + exception.Message, "Stratix", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetBusy(false);
            }
        }

        private async void PlayButton_Click(object sender, RoutedEventArgs eventArgs)
        {
            SetBusy(true);
            UpdateProgress(new LauncherProgress("Launching...", "Starting the Stratix client.", 1));

            try
            {
                await launcherService.LaunchAsync(cancellationTokenSource.Token);
                PlayButton.IsEnabled = true;
                // Closing the window fires MainWindow_Closed, which cancels the shared token.
                if (!settings.KeepLauncherOpen)
                    Close();
                else
                    UpdateProgress(new LauncherProgress("Ready to play", "The Stratix client is running.", 1));
            }
            catch (Exception exception)
            {
                LauncherLog.Write($"client launch failed: {exception}");
                UpdateProgress(new LauncherProgress("Launch failed", exception.Message, 1));
                MessageBox.Show("Stratix could not start. " + exception.Message, "Stratix", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetBusy(false);
            }
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs eventArgs)
        {
            SettingsWindow settingsWindow = new SettingsWindow(settings)
            {
                Owner = this
            };

            settingsWindow.ShowDialog();
            // The service is rebuilt after the modal dialog returns, so it is constructed from the
            // settings as they stand after any save.
            launcherService = new LauncherService(settings);
        }

        private void MainWindow_Closed(object sender, EventArgs eventArgs)
        {
            cancellationTokenSource.Cancel();
            cancellationTokenSource.Dispose();
        }

        /// <summary>
        /// Busy disables both buttons, but not busy re-enables only Repair. Play comes back only
        /// where a success path sets it.
        /// </summary>
        private void SetBusy(bool busy)
        {
            RepairButton.IsEnabled = !busy;
            if (busy)
                PlayButton.IsEnabled = false;
        }

        private void UpdateProgress(LauncherProgress progress)
        {
            StatusText.Text = progress.Status;
            DetailText.Text = progress.Detail;
            ProgressBar.Value = progress.Fraction;
            // Fraction is scaled to a percentage and rounded: 0.456 becomes 45.6, rounds to 46 and
            // shows as "46%".
            ProgressText.Text = $"{Math.Round(progress.Fraction * 100):F0}%";
        }
    }
}
