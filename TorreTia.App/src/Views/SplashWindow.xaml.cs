/*
 * Shows the start-up welcome window: the build version, the registration state, an update offer
 * when one exists, and the choice to stop showing the window. The constructor draws the
 * registration state, and the Loaded handler checks for updates in the background, storing any
 * result in _availableUpdate for Update_Click to use. The registration and update handlers are
 * async, and each uses a flag and a disabled button so it cannot run twice at once. Continue_Click
 * saves whether the window should appear again; unregistered users always see it.
 */
using System;
using System.Windows;
using System.Windows.Input;
using TorreTia.App.Services;

namespace TorreTia.App.Views
{
    public partial class SplashWindow : Window
    {
        /// <summary>
        /// Opened by Donate_Click through OpenUrl.
        /// </summary>
        private const string DonateUrl = "https://chatclient.example/donate.php";
        private const string WebsiteUrl = "https://chatclient.example";

        /// <summary>
        /// Stays null unless the update check succeeds and reports a newer version; while it is
        /// null, Update_Click does nothing.
        /// </summary>
        private UpdateChecker.UpdateCheckResult? _availableUpdate;
        /// <summary>
        /// Set only after the code prompt is accepted, and cleared in a finally block, so a second
        /// click during the network call is ignored.
        /// </summary>
        private bool _registrationInProgress;
        private bool _updateInProgress;

        public SplashWindow()
        {
            InitializeComponent();
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            // The build number is the assembly version's Revision part; when no version is
            // available, only the fixed label is shown.
            VersionText.Text = version == null
                ? "Version 0.9 Beta RC1c"
                : $"Version 0.9 Beta RC1c (build {version.Revision})";
            RefreshRegistrationUi();
            Loaded += SplashWindow_Loaded;
        }

        /// <summary>
        /// Switches the window between its registered and unregistered layouts. It is called again
        /// after a successful redemption so the change shows at once.
        /// </summary>
        private void RefreshRegistrationUi()
        {
            var settings = AppSettings.Instance;
            if (settings.IsRegistered)
            {
                DonateBox.Visibility = Visibility.Collapsed;
                ThanksBox.Visibility = Visibility.Visible;
                var nick = settings.RegisteredNick;
                ThanksText.Text = string.IsNullOrWhiteSpace(nick)
                    ? "Thanks for supporting TorreTia!"
                    : $"Thanks for supporting TorreTia, {nick}!";
                RegistrationStatusText.Text = string.IsNullOrWhiteSpace(nick)
                    ? "TorreTia is registered on this computer."
                    : $"TorreTia is registered to {nick}.";
                RegistrationButton.Visibility = Visibility.Collapsed;
                DontShowAgainBox.Visibility = Visibility.Visible;
                DontShowAgainBox.IsEnabled = true;
                DontShowAgainBox.ToolTip = "Registered users can turn off this welcome screen.";
            }
            else
            {
                DonateBox.Visibility = Visibility.Visible;
                ThanksBox.Visibility = Visibility.Collapsed;
                RegistrationStatusText.Text = "TorreTia is not registered on this computer. The welcome screen will be shown each time TorreTia starts until a registration code is entered.";
                RegistrationButton.Visibility = Visibility.Visible;
                // Before registration the checkbox is unticked, disabled and hidden, so it cannot
                // hold a choice that Continue_Click would ignore anyway.
                DontShowAgainBox.IsChecked = false;
                DontShowAgainBox.IsEnabled = false;
                DontShowAgainBox.Visibility = Visibility.Collapsed;
                DontShowAgainBox.ToolTip = "Register TorreTia first to turn off this welcome screen.";
            }
        }

        /// <summary>
        /// An async void handler, so any exception must be caught here or it would reach the
        /// dispatcher; a failed check or one that finds no update leaves the update box as it was.
        /// </summary>
        private async void SplashWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var result = await UpdateChecker.CheckAsync();
                if (!result.Success || !result.UpdateAvailable) return;
                _availableUpdate = result;
                UpdateStatusText.Text = string.IsNullOrWhiteSpace(result.LatestVersion)
                    ? "A newer TorreTia version is available."
                    : $"TorreTia {result.LatestVersion} is available. You're currently running {VersionText.Text.Replace("Version ", "", StringComparison.OrdinalIgnoreCase)}.";
                // The label tells the user which path Update_Click will take: with a hash it
                // downloads the installer, and without one it opens the download link in the
                // browser.
                UpdateButton.Content = string.IsNullOrWhiteSpace(result.Sha256)
                    ? "Open download"
                    : "Update now";
                UpdateBox.Visibility = Visibility.Visible;
            }
            catch
            {
                // The splash should always remain usable even when the update server is unavailable.
            }
        }

        private void DragHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is pressed, so the state is checked first.
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        }

        private static void OpenUrl(string url)
        {
            try
            {
                // Shell execute hands the address to the system's default handler; any failure is
                // shown to the user instead of thrown.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"TorreTia could not open that page in your default browser.\n\n{ex.Message}", "Open Link", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void Website_Click(object sender, MouseButtonEventArgs e)
        {
            OpenUrl(WebsiteUrl);
        }

        private void Donate_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(DonateUrl);
        }

        private async void Registration_Click(object sender, RoutedEventArgs e)
        {
            if (_registrationInProgress) return;
            // The rename prompt serves as a one-field text prompt; an empty entry is not allowed,
            // and the code comes back in ResultName.
            var prompt = new RenameGroupWindow(
                "Enter Registration Code",
                "Registration code",
                "",
                allowEmpty: false,
                actionText: "Save")
            { Owner = this };
            if (prompt.ShowDialog() != true) return;

            _registrationInProgress = true;
            RegistrationButton.IsEnabled = false;
            try
            {
                var result = await RegistrationService.RedeemCodeAsync(prompt.ResultName);
                if (!result.Success)
                {
                    // If the service gives no error text, a generic rejection message is shown;
                    // the finally block still re-enables the button.
                    MessageBox.Show(this, result.Error ?? "That registration code was not accepted.", "TorreTia Registration", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var settings = AppSettings.Instance;
                settings.IsRegistered = true;
                settings.RegisteredNick = result.Nick ?? "";
                // Registering sets the window to show again, so it stays visible until the user
                // ticks the checkbox in the registered layout.
                settings.ShowSplashScreen = true;
                bool saved = settings.TrySave();
                // The UI is refreshed even when the save fails, so this session shows the
                // registered state while the message warns it may not last.
                RefreshRegistrationUi();
                MessageBox.Show(this,
                    saved
                        ? (string.IsNullOrWhiteSpace(result.Nick)
                            ? "TorreTia is now registered on this computer."
                            : $"Thanks, {result.Nick}! TorreTia is now registered on this computer.")
                        : "The registration code was accepted, but TorreTia could not save the registration locally. You may need to enter it again after restarting.",
                    "TorreTia Registration",
                    MessageBoxButton.OK,
                    saved ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            finally
            {
                _registrationInProgress = false;
                RegistrationButton.IsEnabled = true;
            }
        }

        private async void Update_Click(object sender, RoutedEventArgs e)
        {
            // Needs a stored update result and no download already running.
            if (_updateInProgress || _availableUpdate == null) return;
            var update = _availableUpdate;
            if (string.IsNullOrWhiteSpace(update.DownloadUrl)) return;

            // Without a hash there is nothing to check the download against, so the link opens in
            // the browser instead.
            if (string.IsNullOrWhiteSpace(update.Sha256))
            {
                OpenUrl(update.DownloadUrl);
                return;
            }

            _updateInProgress = true;
            UpdateButton.IsEnabled = false;
            UpdateButton.Content = "Downloading...";
            try
            {
                // The expected hash is passed along with the URL; any failure here goes to the
                // catch block below.
                var installerPath = await UpdateChecker.DownloadInstallerAsync(update.DownloadUrl, update.Sha256);
                var answer = MessageBox.Show(
                    this,
                    $"TorreTia {update.LatestVersion} has been downloaded and verified successfully.\n\nRun the installer now? TorreTia will close.",
                    "Update Downloaded",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);
                if (answer != MessageBoxResult.Yes)
                {
                    // Declining only restores the label; the finally block re-enables the button
                    // so the user can try again.
                    UpdateButton.Content = "Update now";
                    return;
                }

                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(installerPath) { UseShellExecute = true });
                // Shutdown follows Process.Start so the app exits while the installer starts.
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"TorreTia could not download or start the update.\n\n{ex.Message}", "Update Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                UpdateButton.Content = "Update now";
            }
            finally
            {
                _updateInProgress = false;
                UpdateButton.IsEnabled = true;
            }
        }

        private void Continue_Click(object sender, RoutedEventArgs e)
        {
            var settings = AppSettings.Instance;
            if (!settings.IsRegistered)
            {
                // The splash/registration screen is always shown until the user
                // registers TorreTia. The checkbox has no effect before registration.
                settings.ShowSplashScreen = true;
            }
            else
            {
                // A tick turns the window off; unticked, it stays on.
                settings.ShowSplashScreen = DontShowAgainBox.IsChecked != true;
            }

            // A failed save is reported only when a registered user ticked the box, because only
            // then is the choice in the message lost; in other cases the window closes without a
            // message.
            if (!settings.TrySave() && settings.IsRegistered && DontShowAgainBox.IsChecked == true)
            {
                MessageBox.Show(this,
                    "TorreTia could not save the 'Don't show this again' choice, so the welcome screen may appear again next time you start TorreTia.",
                    "TorreTia",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            Close();
        }
    }
}
