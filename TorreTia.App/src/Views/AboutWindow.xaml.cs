/*
 * Shows the app version and local registration status, and passes the registration and
 * update-check actions to the owning MainWindow. The Closed handler sets _isClosed. Code that
 * resumes after an await checks that flag before it touches controls. Two in-progress flags,
 * together with the disabled buttons, keep a second click from starting an overlapping action.
 * Failures are logged, and a message box shows them only if the window is still open.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

public partial class AboutWindow : Window
{
    private bool _isClosed, _registrationInProgress, _updateCheckInProgress;

    public AboutWindow()
    {
        InitializeComponent();
        WindowPlacementService.Attach(this, "About");
        // Both async handlers read this flag after their await, because the window may have closed
        // while the call was pending.
        Closed += (_, _) => _isClosed = true;

        var version = Assembly.GetExecutingAssembly().GetName().Version;
        VersionText.Text = version is null
            ? "Version 0.9 Beta RC1c"
            : $"Version 0.9 Beta RC1c (build {version.Revision})";
        // Runs once here and again after each registration action, so the status text follows the
        // current settings.
        RefreshRegistrationStatus();
    }

    private void RefreshRegistrationStatus()
    {
        var settings = AppSettings.Instance;
        if (settings.IsRegistered)
        {
            // A blank or whitespace nick falls back to the plain "Registered" text.
            RegistrationStatusText.Text = string.IsNullOrWhiteSpace(settings.RegisteredNick)
                ? "Registered"
                : "Registered to " + settings.RegisteredNick;
            RegistrationButton.Content = "Enter another code...";
        }
        else
        {
            RegistrationStatusText.Text = "No registration code has been entered on this computer.";
            RegistrationButton.Content = "Enter registration code...";
        }
    }

    private async void Registration_Click(object sender, RoutedEventArgs e)
    {
        // Ignores the click while a registration action is still running or after the window has
        // closed.
        if (_isClosed || _registrationInProgress) return;
        _registrationInProgress = true;
        RegistrationButton.IsEnabled = false;
        try
        {
            // Only an owner that is a MainWindow can run the registration step. Any other owner
            // gets an information box, and the status is still refreshed.
            if (Owner is MainWindow main) await main.EnterRegistrationCodeAsync();
            else MessageBox.Show(this,
                "Open About from the main TorreTia window to enter a registration code.",
                "TorreTia", MessageBoxButton.OK, MessageBoxImage.Information);
            // Re-reads the settings after the await, so the text shows whatever state the
            // registration step left behind.
            if (!_isClosed) RefreshRegistrationStatus();
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("About registration", ex);
            if (!_isClosed)
                MessageBox.Show(this, "TorreTia could not complete the registration action.\n\n" + ex.Message,
                    "TorreTia", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // The flag is always cleared, but the button is re-enabled only while the window still
            // exists.
            _registrationInProgress = false;
            if (!_isClosed) RegistrationButton.IsEnabled = true;
        }
    }

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        if (_isClosed || _updateCheckInProgress) return;
        _updateCheckInProgress = true;
        CheckUpdatesButton.IsEnabled = false;
        // The temporary label is restored in the finally block, whether the check succeeds or
        // fails.
        CheckUpdatesButton.Content = "Checking...";
        try
        {
            if (Owner is MainWindow main) await main.RunManualUpdateCheckAsync();
            else MessageBox.Show(this, "Open About from the main TorreTia window to check for updates.",
                "TorreTia", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("About update check", ex);
            if (!_isClosed)
                MessageBox.Show(this, "TorreTia could not complete the update check.\n\n" + ex.Message,
                    "TorreTia", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _updateCheckInProgress = false;
            if (!_isClosed)
            {
                CheckUpdatesButton.IsEnabled = true;
                CheckUpdatesButton.Content = "Check for updates";
            }
        }
    }

    private void Website_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute hands the address to the shell, so it opens in the default browser
        // instead of being started as a program.
        try { Process.Start(new ProcessStartInfo("https://torretia.example") { UseShellExecute = true }); }
        catch (Exception ex)
        {
            ErrorLogService.Write("Open TorreTia website", ex);
            MessageBox.Show(this, "Could not open torretia.example in your browser.",
                "TorreTia", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void Donate_Click(object sender, RoutedEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo("https://torretia.example/donate.php") { UseShellExecute = true }); }
        catch (Exception ex)
        {
            ErrorLogService.Write("Open TorreTia donation page", ex);
            MessageBox.Show(this, "Could not open the TorreTia donation page in your browser.",
                "TorreTia", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void ShowSplash_Click(object sender, RoutedEventArgs e)
    {
        // Shown modally with this window as owner, so About is blocked until the splash window
        // closes.
        new SplashWindow { Owner = this }.ShowDialog();
    }

    private void CopyVersion_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when VersionText is empty or whitespace, so a bare "TorreTia " is never
        // copied.
        if (!string.IsNullOrWhiteSpace(VersionText.Text))
            ClipboardReliability.TrySetText(this, "TorreTia " + VersionText.Text, "the version information", "Copy Version");
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
