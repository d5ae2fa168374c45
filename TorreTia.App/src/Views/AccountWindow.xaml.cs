/*
 * Signs this device into an account through AccountService, signs it out locally, and lists or
 * revokes the account's devices. Every network call gets a token linked to _lifetimeCts, and
 * closing the window cancels that source together with the current per-operation sources. Login
 * and revoke share _accountActionCts, so starting one cancels whichever is pending. Device loads
 * have their own source plus a generation counter, so only the newest load writes the list. A
 * reentrancy flag keeps the masked password box and its plain-text twin in step.
 */
using System.Windows;
using System.Windows.Controls;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

public partial class AccountWindow : Window
{
    private readonly AccountService _account;
    private bool _syncingLoginPassword, _isClosed;
    /// <summary>
    /// Raised by each load and on close. A load whose captured number no longer matches discards
    /// its result.
    /// </summary>
    private int _devicesLoadGeneration;
    private CancellationTokenSource? _devicesLoadCts, _accountActionCts;
    private readonly CancellationTokenSource _lifetimeCts = new();

    public AccountWindow(AccountService accountService)
    {
        InitializeComponent();
        WindowPlacementService.Attach(this, "Account");
        _account = accountService;
        Closed += (_, _) =>
        {
            _isClosed = true;
            // Bumping the generation makes a pending load drop its result even if it finishes
            // without noticing cancellation.
            _devicesLoadGeneration++;
            _devicesLoadCts?.Cancel();
            _accountActionCts?.Cancel();
            _lifetimeCts.Cancel();
        };
        RefreshView();
    }

    private void RefreshView()
    {
        if (_isClosed) return;
        if (_account.IsSetUp)
        {
            SignedOutPanel.Visibility = Visibility.Collapsed;
            SignedInPanel.Visibility = Visibility.Visible;
            AccountInfoText.Text = _account.Ident is null
                ? $"Signed in as {_account.Username}"
                : $"Signed in as {_account.Username} ({_account.Ident})";
            // Each RefreshView while signed in starts a new device load, which cancels the
            // previous one. TaskReliability observes the task instead of awaiting it.
            TaskReliability.Observe(LoadDevicesAsync(), "Account device list");
        }
        else
        {
            SignedOutPanel.Visibility = Visibility.Visible;
            SignedInPanel.Visibility = Visibility.Collapsed;
        }
    }

    private void LoginPasswordEye_Changed(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Primitives.ToggleButton toggle) return;
        bool showing = toggle.IsChecked == true;
        // The flag stops the assignments below from bouncing back through the two change handlers.
        _syncingLoginPassword = true;
        try
        {
            // Copies from the control that was visible into the one about to be shown, so toggling
            // never loses typed text.
            if (showing) LoginPasswordRevealBox.Text = LoginPasswordBox.Password;
            else LoginPasswordBox.Password = LoginPasswordRevealBox.Text;
        }
        finally { _syncingLoginPassword = false; }

        LoginPasswordBox.Visibility = showing ? Visibility.Collapsed : Visibility.Visible;
        LoginPasswordRevealBox.Visibility = showing ? Visibility.Visible : Visibility.Collapsed;
        toggle.ToolTip = showing ? "Hide password" : "Show password";
        if (showing)
        {
            LoginPasswordRevealBox.Focus();
            // Puts the caret after the last character so typing continues at the end.
            LoginPasswordRevealBox.CaretIndex = LoginPasswordRevealBox.Text.Length;
        }
        else LoginPasswordBox.Focus();
    }

    private void LoginPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // Skips while another handler or the eye toggle is copying. Otherwise each assignment
        // would fire the opposite handler.
        if (_syncingLoginPassword) return;
        _syncingLoginPassword = true;
        try { LoginPasswordRevealBox.Text = LoginPasswordBox.Password; }
        finally { _syncingLoginPassword = false; }
    }

    private void LoginPasswordRevealBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_syncingLoginPassword) return;
        _syncingLoginPassword = true;
        try { LoginPasswordBox.Password = LoginPasswordRevealBox.Text; }
        finally { _syncingLoginPassword = false; }
    }

    private async void LogIn_Click(object sender, RoutedEventArgs e)
    {
        // The username and device name are trimmed, but the password is used exactly as typed.
        var username = LoginUsernameBox.Text.Trim();
        var password = LoginPasswordBox.Password;
        var deviceName = LoginDeviceNameBox.Text.Trim();
        if (username.Length == 0 || password.Length == 0 || deviceName.Length == 0)
        {
            LoginStatusText.Text = "Fill in all three fields.";
            return;
        }

        // Cancels any pending login or revoke. That earlier call then returns early after its
        // await and leaves the status text alone.
        _accountActionCts?.Cancel();
        var operationCts = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token);
        _accountActionCts = operationCts;
        LoginStatusText.Text = "Setting up this device...";
        try
        {
            var result = await _account.SetUpDeviceAsync(username, password, deviceName, operationCts.Token);
            // Drops the result if the window closed or a newer account action replaced this one.
            if (_isClosed || operationCts.IsCancellationRequested) return;
            LoginPasswordBox.Password = "";  // don't keep the password around after login finishes
            if (result.Success)
            {
                LoginStatusText.Text = "";
                RefreshView();
            }
            else LoginStatusText.Text = result.Error;
        }
        catch (OperationCanceledException) when (operationCts.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // After close there is no control to write to, so the error goes to the log instead.
            if (!_isClosed) LoginStatusText.Text = "Login failed: " + ex.Message;
            else ErrorLogService.Write("Account login", ex);
        }
        finally
        {
            // Clears the shared field only if it still holds this operation's source, because a
            // newer action may already have replaced it. Only this operation's own source is
            // disposed.
            if (ReferenceEquals(_accountActionCts, operationCts)) _accountActionCts = null;
            operationCts.Dispose();
        }
    }

    private void LogOutLocal_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this,
                "Sign out of TorreTia on this device? You'll need your password again to set it back up.",
                "Log Out", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // When LogOut returns false, the local sign-in is kept and the view stays unchanged.
        if (!_account.LogOut())
        {
            MessageBox.Show(this,
                "TorreTia could not safely clear the saved account state. You are still signed in locally so the account cannot unexpectedly return after restart. Close programs that may be locking TorreTia's local files and try again.",
                "Log Out", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        RefreshView();
    }

    private void RefreshDevices_Click(object sender, RoutedEventArgs e) =>
        TaskReliability.Observe(LoadDevicesAsync(), "Account device list refresh");

    private async void RevokeDevice_Click(object sender, RoutedEventArgs e)
    {
        // The device id comes from the button's Tag, which must hold an int. Clicks from buttons
        // with any other tag are ignored.
        if (sender is not Button { Tag: int deviceId }) return;
        if (MessageBox.Show(this,
                "Revoke this device? It will be signed out immediately and can't log in again without the password.",
                "Revoke Device", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        _accountActionCts?.Cancel();
        var operationCts = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token);
        _accountActionCts = operationCts;
        DevicesStatusText.Text = "Revoking...";
        try
        {
            var result = await _account.RevokeDeviceAsync(deviceId, operationCts.Token);
            if (_isClosed || operationCts.IsCancellationRequested) return;
            if (!result.Success) DevicesStatusText.Text = result.Error;
            else
            {
                DevicesStatusText.Text = "";
                // RefreshView also reloads the device list, so the revoked device appears with its
                // new state.
                RefreshView();
            }
        }
        catch (OperationCanceledException) when (operationCts.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            if (!_isClosed) DevicesStatusText.Text = "Could not revoke the device: " + ex.Message;
            else ErrorLogService.Write("Account revoke device", ex);
        }
        finally
        {
            if (ReferenceEquals(_accountActionCts, operationCts)) _accountActionCts = null;
            operationCts.Dispose();
        }
    }

    private async Task LoadDevicesAsync()
    {
        if (_isClosed) return;
        // The generation is captured before the await and compared after it.
        var generation = ++_devicesLoadGeneration;
        _devicesLoadCts?.Cancel();
        var loadCts = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token);
        _devicesLoadCts = loadCts;
        DevicesStatusText.Text = "Loading devices...";
        List<AccountService.DeviceInfo>? devices;
        string? error;
        try
        {
            (devices, error) = await _account.GetDevicesAsync(loadCts.Token);
        }
        catch (OperationCanceledException) when (loadCts.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            if (!_isClosed) DevicesStatusText.Text = "Could not refresh devices: " + ex.Message;
            else ErrorLogService.Write("Account device list", ex);
            return;
        }
        finally
        {
            // This finally block runs before the generation check below. It clears the field only
            // if no newer load has replaced it.
            if (ReferenceEquals(_devicesLoadCts, loadCts)) _devicesLoadCts = null;
            loadCts.Dispose();
        }
        // Stale results are discarded. For example, load 3 is running when a refresh starts load
        // 4. When load 3 returns, 3 != 4, so it exits without writing.
        if (_isClosed || generation != _devicesLoadGeneration) return;
        // A null list means the service reported a failure, and its error text is shown instead.
        if (devices is null)
        {
            DevicesStatusText.Text = error;
            return;
        }
        // The current device is marked by comparing ids. Null last-seen and IP values get fallback
        // text. Revoked rows hide their revoke button through CanRevoke.
        DevicesList.ItemsSource = devices.Select(d => new DeviceRow(
            d.Id,
            d.DeviceName + (d.Id == _account.DeviceId ? " (this device)" : ""),
            d.Revoked ? "Revoked" : $"Last seen: {d.LastSeenAt ?? "never"} from {d.LastIp ?? "unknown IP"}",
            d.Revoked ? Visibility.Collapsed : Visibility.Visible))
            .ToList();
        // The count includes revoked devices, because every returned row is listed.
        DevicesStatusText.Text = $"{devices.Count} device(s) on this account.";
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private sealed record DeviceRow(int Id, string Name, string Detail, Visibility CanRevoke);
}
