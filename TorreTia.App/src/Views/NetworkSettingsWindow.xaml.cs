/*
 * Hosts the editor window for one saved IRC server profile. The constructor copies the profile
 * into the controls and records a JSON snapshot of the editor. Save_Click checks the input and
 * writes everything back, and the Closing handler compares the snapshot so it can warn about
 * unsaved edits. When a live NetworkViewModel is supplied, the Auto-Join list, the join-now
 * button, the OPER button and channel import work against the current IRC session, and the window
 * closes when that network is retired. A shared lifetime CancellationTokenSource, with a counter
 * of running async operations, stops pending work when the window closes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TorreTia.Core;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;

namespace TorreTia.App.Views;

public partial class NetworkSettingsWindow : Window
{
    /// <summary>
    /// A row in the Auto-Join list. Channel and Key are init-only, so an edit replaces the whole
    /// entry in _autoJoinEntries instead of changing it in place. Only LiveStatus raises change
    /// notifications, so it is the one column the list refreshes on its own.
    /// </summary>
    private sealed class AutoJoinEntry : INotifyPropertyChanged
    {
        public string Channel { get; init; } = "";
        public string Key { get; init; } = "";
        /// <summary>
        /// Derived from Key on every read, so it tracks the entry without any notification. An
        /// empty key shows "No key", and any other value, whitespace included, shows "Key saved".
        /// </summary>
        public string KeyStatus => string.IsNullOrEmpty(Key) ? "No key" : "Key saved";

        public string LiveStatus
        {
            get => _liveStatus;
            set
            {
                // Skips the event when the value is the same under ordinal comparison.
                // RefreshAutoJoinUi sets this on every entry on each refresh, so unchanged rows
                // don't repaint.
                if (string.Equals(_liveStatus, value, StringComparison.Ordinal)) return;
                _liveStatus = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LiveStatus)));
            }
        }

        /// <summary>
        /// Every new entry starts as "Offline" until RefreshAutoJoinUi works out its real state.
        /// </summary>
        private string _liveStatus = "Offline";

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    private readonly TorreTia.Core.ServerProfile _target;
    /// <summary>
    /// Null when the profile is edited without a live connection. Every live action checks for null
    /// before using it.
    /// </summary>
    private readonly NetworkViewModel? _liveNetwork;
    /// <summary>
    /// The editable Auto-Join list bound to AutoJoinList. Its order is the order saved to the
    /// profile, and Save_Click rebuilds the profile's channels and keys from it.
    /// </summary>
    private readonly ObservableCollection<AutoJoinEntry> _autoJoinEntries = new();
    /// <summary>
    /// Reentrancy guard for the masked/revealed password pairs. Writing one box of a pair fires the
    /// other box's change handler, and this flag stops that handler from copying the value straight
    /// back.
    /// </summary>
    private bool _syncingPasswordFields;
    /// <summary>
    /// True until the constructor has filled every control. While it is set, the change handlers
    /// skip RefreshBncTargetWarning, because a half-filled form would compare against partial
    /// values.
    /// </summary>
    private bool _initializing = true;
    /// <summary>
    /// Snapshot of the profile's BNC settings and Auto-Join data taken at open.
    /// RefreshBncTargetWarning and Save_Click compare against it to detect a changed ZNC network
    /// and an untouched Auto-Join list.
    /// </summary>
    private readonly bool _originalBncEnabled;
    private readonly string _originalBncNetwork;
    private readonly List<string> _originalAutoJoinChannels;
    private readonly Dictionary<string, string> _originalAutoJoinKeys;
    /// <summary>
    /// JSON from CaptureEditorState taken after the form is filled. The Closing handler compares
    /// against it to decide whether to prompt.
    /// </summary>
    private string _originalEditorState = "";
    private bool _isClosed;
    private bool _lifetimeCtsDisposed;
    /// <summary>
    /// Number of async operations that hold a linked token from BeginLifetimeOperation.
    /// _lifetimeCts is disposed only once this returns to zero after the window has closed.
    /// </summary>
    private int _activeLifetimeOperations;
    /// <summary>
    /// Lets only one live IRC send (join now or OPER) run at a time in this window.
    /// </summary>
    private bool _liveIrcActionInProgress;
    private bool _serverTestInProgress;
    /// <summary>
    /// Cancelled when the window closes. Async handlers use tokens linked to it, so pending delays
    /// and probes end instead of touching closed controls.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCts = new();

    /// <summary>
    /// Profile fields are read once here and only written back by Save_Click, so until then edits
    /// stay in the controls. The original BNC and Auto-Join values are copied into new collections
    /// so that later edits to the profile's own collections can't change the comparison baseline.
    /// </summary>
    public NetworkSettingsWindow(TorreTia.Core.ServerProfile profile, NetworkViewModel? liveNetwork = null)
    {
        InitializeComponent();
        TorreTia.App.Services.WindowPlacementService.Attach(this, "NetworkSettings");
        _target = profile;
        _liveNetwork = liveNetwork;
        _originalBncEnabled = profile.ConnectViaBnc;
        _originalBncNetwork = (profile.BncNetworkName ?? "").Trim();
        _originalAutoJoinChannels = profile.AutoJoinChannels.ToList();
        _originalAutoJoinKeys = new Dictionary<string, string>(
            profile.AutoJoinChannelKeys, StringComparer.OrdinalIgnoreCase);
        NameBox.Text = profile.Name;
        SidebarLabelBox.Text = profile.SidebarLabel ?? "";
        HostBox.Text = profile.Host;
        PortBox.Text = profile.Port.ToString();
        UseTlsBox.IsChecked = profile.UseTls;
        AllowInvalidCertBox.IsChecked = profile.AllowInvalidCert;
        NicknameBox.Text = profile.Nickname;
        AltNicknameBox.Text = profile.AltNickname;
        UsernameBox.Text = profile.Username;
        RealNameBox.Text = profile.RealName;
        ServerPasswordBox.Password = profile.ServerPassword;
        SaslUsernameBox.Text = profile.SaslUsername;
        SaslPasswordBox.Password = profile.SaslPassword;
        // One fallback server per line in "host:port tls" or "host:port plain" form. This is the
        // same syntax Save_Click parses back.
        AlternateServersBox.Text = string.Join(Environment.NewLine,
            profile.AlternateServers.Select(x => $"{x.Host}:{x.Port} {(x.UseTls ? "tls" : "plain")}"));
        foreach (var channel in profile.AutoJoinChannels)
        {
            // Channels with no stored key get an empty Key, which KeyStatus shows as "No key" and
            // Save_Click leaves out of the key dictionary.
            profile.AutoJoinChannelKeys.TryGetValue(channel, out var key);
            _autoJoinEntries.Add(new AutoJoinEntry { Channel = channel, Key = key ?? "" });
        }
        AutoJoinList.ItemsSource = _autoJoinEntries;
        RefreshAutoJoinUi();
        RefreshAutoJoinImportUi();
        AutoConnectBox.IsChecked = profile.AutoConnect;
        ServicesAccountBox.Text = profile.ServicesAccount;
        ServicesPasswordBox.Password = profile.ServicesPassword;
        AutoIdentifyBox.IsChecked = profile.AutoIdentify;
        UseTorreTiaGatewayBox.IsChecked = profile.UseTorreTiaGateway;
        // Maps the stored services type and software overrides to a combo index. For example ("X",
        // anything) selects 4, and any pair not listed, including both null, selects 0. Save_Click
        // uses the reverse mapping.
        ServicesTypeCombo.SelectedIndex = (profile.ServicesTypeOverride, profile.ServicesSoftwareOverride) switch
        {
            ("NickServ", "Atheme") => 1,
            ("NickServ", "Anope") => 2,
            ("NickServ", "DALnet") => 3,
            ("X", _) => 4,
            ("Q", _) => 5,
            ("None", _) => 6,
            _ => 0
        };
        // The detected text has three states. With a reported network name, it shows the services
        // nick that NetworkServicesCatalog resolves for it. With no live network, it says nothing
        // can be detected yet. When connected but without a network name, it says the server
        // hasn't reported one.
        var detectedNetwork = _liveNetwork?.Client.NetworkName;
        DetectedServicesText.Text = detectedNetwork != null
            ? $"Currently detected: {NetworkServicesCatalog.Resolve(detectedNetwork).ServicesNick} (network reports itself as \"{detectedNetwork}\")"
            : _liveNetwork == null
                ? "Not connected yet - nothing to detect until this network connects at least once."
                : "Connected, but the server hasn't reported a network name yet.";
        DetectedServicesSoftwareText.Text = _liveNetwork != null
            ? $"Software: {_liveNetwork.ServicesSoftwareDisplay}{(_liveNetwork.DetectedServicesHost is { } h ? $" (host: {h})" : "")}"
            : "Software: not connected yet.";
        UseFullServicesAddressBox.IsChecked = profile.UseFullServicesAddress;
        OperNameBox.Text = profile.OperName;
        OperPasswordBox.Password = profile.OperPassword;
        AutoOperBox.IsChecked = profile.AutoOper;
        ConnectViaBncBox.IsChecked = profile.ConnectViaBnc;
        BncUsernameBox.Text = profile.BncUsername;
        BncNetworkNameBox.Text = profile.BncNetworkName;
        BncPasswordBox.Password = profile.BncPassword;
        BncUseSaslBox.IsChecked = profile.BncUseSasl;
        // Called by hand so the BNC panel, host label, test button text and gateway checkbox match
        // the loaded ConnectViaBnc value. Because _initializing is still true, it does not refresh
        // the warning.
        ConnectViaBncBox_Changed(ConnectViaBncBox, new RoutedEventArgs());
        RefreshBncLoginTarget();
        PostConnectBox.Text = string.Join(Environment.NewLine, profile.PostConnectCommands);
        _initializing = false;
        // Runs once after _initializing is cleared. Nothing has changed from the originals yet, so
        // this only sets the warning border to collapsed.
        RefreshBncTargetWarning();
        // Taken last so the baseline matches the fully filled form. Taking it earlier would make
        // the first Close prompt about changes the user never made.
        _originalEditorState = CaptureEditorState();
        Closing += NetworkSettingsWindow_Closing;
        if (_liveNetwork is not null)
        {
            // Closes this window when the live network is retired. The handler is removed again in
            // Closed so the network holds no reference to a closed window.
            _liveNetwork.Retired += LiveNetwork_Retired;
        }
        Closed += (_, _) =>
        {
            _isClosed = true;
            if (_liveNetwork is not null)
            {
                _liveNetwork.Retired -= LiveNetwork_Retired;
            }
            // Cancels all linked operation tokens first. The source itself is disposed only if no
            // async handler still holds a linked token; otherwise the last EndLifetimeOperation
            // disposes it.
            _lifetimeCts.Cancel();
            TryDisposeLifetimeCts();
        };
    }

    /// <summary>
    /// Below 1020 pixels of window width, the Authentication card and the Auto-Join editor move
    /// from the right-hand column to a second row spanning all three columns. The gap column and
    /// the right column then shrink to zero width. The null check returns early when either layout
    /// grid is not set yet.
    /// </summary>
    private void ResponsiveSettings_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (IdentityAuthLayout is null || AutoJoinLayout is null)
            return;

        var narrow = ActualWidth < 1020;
        IdentityAuthLayout.ColumnDefinitions[1].Width = new GridLength(narrow ? 0 : 14);
        IdentityAuthLayout.ColumnDefinitions[2].Width = narrow ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        Grid.SetRow(AuthenticationCard, narrow ? 1 : 0);
        Grid.SetColumn(AuthenticationCard, narrow ? 0 : 2);
        Grid.SetColumnSpan(AuthenticationCard, narrow ? 3 : 1);
        AutoJoinLayout.ColumnDefinitions[1].Width = new GridLength(narrow ? 0 : 14);
        AutoJoinLayout.ColumnDefinitions[2].MinWidth = narrow ? 0 : 220;
        // In the wide layout the editor column gets 0.78 of a star share, with a minimum of 220
        // pixels. The narrow layout drops that minimum so the collapsed column can reach zero.
        AutoJoinLayout.ColumnDefinitions[2].Width = narrow ? new GridLength(0) : new GridLength(0.78, GridUnitType.Star);
        Grid.SetRow(AutoJoinEditorPanel, narrow ? 1 : 0);
        Grid.SetColumn(AutoJoinEditorPanel, narrow ? 0 : 2);
        Grid.SetColumnSpan(AutoJoinEditorPanel, narrow ? 3 : 1);
        AutoJoinEditorPanel.Margin = narrow ? new Thickness(0, 10, 0, 0) : new Thickness(0);
    }

    /// <summary>
    /// Closes the window when the live network is retired, so the editor doesn't keep acting on a
    /// session that is gone. The close is queued on the window's dispatcher and checks _isClosed
    /// again when it runs. It is not queued at all once the dispatcher has started shutting down,
    /// and an InvalidOperationException from BeginInvoke is ignored.
    /// </summary>
    private void LiveNetwork_Retired(object? sender, EventArgs e)
    {
        if (_isClosed || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            return;
        try
        {
            _ = Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!_isClosed)
                    Close();
            }));
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Each call must be paired with EndLifetimeOperation in a finally block. The counter goes up
    /// even on the closed path so that the later decrement stays balanced. After close or disposal,
    /// the method returns a fresh source that is already cancelled, because a token cannot be
    /// linked to the disposed _lifetimeCts.
    /// </summary>
    private CancellationTokenSource BeginLifetimeOperation()
    {
        _activeLifetimeOperations++;
        if (_isClosed || _lifetimeCtsDisposed)
        {
            var cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            return cancelled;
        }

        return CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token);
    }

    /// <summary>
    /// Disposes the per-operation source and releases its slot in the counter. The counter never
    /// goes below zero. If the window is already closed and this was the last operation,
    /// _lifetimeCts is disposed here.
    /// </summary>
    private void EndLifetimeOperation(CancellationTokenSource operationCts)
    {
        operationCts.Dispose();
        if (_activeLifetimeOperations > 0)
            _activeLifetimeOperations--;
        TryDisposeLifetimeCts();
    }

    /// <summary>
    /// Disposes _lifetimeCts only when all three conditions hold: the window is closed, no
    /// operation holds a linked token, and it has not been disposed before. The last flag stops a
    /// second disposal.
    /// </summary>
    private void TryDisposeLifetimeCts()
    {
        if (!_isClosed || _activeLifetimeOperations != 0 || _lifetimeCtsDisposed)
            return;

        _lifetimeCts.Dispose();
        _lifetimeCtsDisposed = true;
    }

    /// <summary>
    /// Claims the single live-action slot. It fails when the window is closed, another action is
    /// running, or there is no network or it is retired. Callers must call EndLiveIrcAction in a
    /// finally block after a successful claim.
    /// </summary>
    private bool TryBeginLiveIrcAction()
    {
        if (_isClosed || _liveIrcActionInProgress || _liveNetwork is null || _liveNetwork.IsRetired)
            return false;
        _liveIrcActionInProgress = true;
        return true;
    }

    private void EndLiveIrcAction() => _liveIrcActionInProgress = false;

    /// <summary>
    /// Builds a JSON string of the editable values for the unsaved-changes check. Any difference in
    /// a listed value, including Auto-Join order or keys, makes the strings differ. Values are raw
    /// control text, so adding a trailing space also counts as a change.
    /// </summary>
    private string CaptureEditorState()
    {
        return System.Text.Json.JsonSerializer.Serialize(new
        {
            Name = NameBox.Text,
            SidebarLabel = SidebarLabelBox.Text,
            Host = HostBox.Text,
            Port = PortBox.Text,
            UseTls = UseTlsBox.IsChecked,
            Nickname = NicknameBox.Text,
            AltNickname = AltNicknameBox.Text,
            Username = UsernameBox.Text,
            RealName = RealNameBox.Text,
            ServerPassword = ServerPasswordBox.Password,
            SaslUsername = SaslUsernameBox.Text,
            SaslPassword = SaslPasswordBox.Password,
            AlternateServers = AlternateServersBox.Text,
            AutoConnect = AutoConnectBox.IsChecked,
            AutoJoin = _autoJoinEntries.Select(x => new { x.Channel, x.Key }).ToList(),
            ServicesAccount = ServicesAccountBox.Text,
            ServicesPassword = ServicesPasswordBox.Password,
            AutoIdentify = AutoIdentifyBox.IsChecked,
            ServicesType = ServicesTypeCombo.SelectedIndex,
            FullServicesAddress = UseFullServicesAddressBox.IsChecked,
            Gateway = UseTorreTiaGatewayBox.IsChecked,
            OperName = OperNameBox.Text,
            OperPassword = OperPasswordBox.Password,
            AutoOper = AutoOperBox.IsChecked,
            Bnc = ConnectViaBncBox.IsChecked,
            BncUsername = BncUsernameBox.Text,
            BncNetwork = BncNetworkNameBox.Text,
            BncPassword = BncPasswordBox.Password,
            BncUseSasl = BncUseSaslBox.IsChecked,
            PostConnect = PostConnectBox.Text,
        });
    }

    /// <summary>
    /// Saving sets DialogResult to true before closing, so a saved close never prompts. Any other
    /// close, Cancel included, asks for confirmation only if the current snapshot differs from the
    /// one taken at open. Answering No cancels the close.
    /// </summary>
    private void NetworkSettingsWindow_Closing(object? sender, CancelEventArgs e)
    {
        if (DialogResult == true || string.Equals(CaptureEditorState(), _originalEditorState, StringComparison.Ordinal))
            return;
        var choice = MessageBox.Show(this,
            "You have unsaved network changes. Close without saving them?",
            "TorreTia — Unsaved network changes",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (choice != MessageBoxResult.Yes) e.Cancel = true;
    }

    /// <summary>
    /// The login preview updates on every keystroke. The BNC warning waits until initialization is
    /// over, because it compares against the original network.
    /// </summary>
    private void BncNetworkNameBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        RefreshBncLoginTarget();
        if (!_initializing) RefreshBncTargetWarning();
    }

    /// <summary>
    /// Compares the Auto-Join editor with the list loaded from the profile. Channel names must
    /// match in order, ignoring case, so [#a,#b] against [#b,#a] counts as edited. Entries with
    /// blank keys are left out before the keys are compared. The key dictionaries must then have
    /// the same size, and each key value must match exactly under a case-insensitive channel
    /// lookup.
    /// </summary>
    private bool IsAutoJoinEditorUnchanged()
    {
        var current = _autoJoinEntries.Select(x => x.Channel).ToList();
        var keys = _autoJoinEntries.Where(x => !string.IsNullOrWhiteSpace(x.Key)).ToDictionary(x => x.Channel, x => x.Key, StringComparer.OrdinalIgnoreCase);
        return _originalAutoJoinChannels.SequenceEqual(current, StringComparer.OrdinalIgnoreCase)
            && _originalAutoJoinKeys.Count == keys.Count
            && _originalAutoJoinKeys.All(kv => keys.TryGetValue(kv.Key, out var value) && value == kv.Value);
    }

    private void BncUsernameBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        RefreshBncLoginTarget();
    }

    /// <summary>
    /// Previews the ZNC login string. With username "me" and network "home", it shows "me/home".
    /// With a blank network, it shows just "me". With a blank username, it shows a prompt instead.
    /// The null checks let it run before the named controls exist.
    /// </summary>
    private void RefreshBncLoginTarget()
    {
        if (BncLoginTargetText is null)
            return;

        var user = (BncUsernameBox?.Text ?? string.Empty).Trim();
        var network = (BncNetworkNameBox?.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(user))
        {
            BncLoginTargetText.Text = "ZNC login target: enter your ZNC username.";
            return;
        }

        var loginTarget = string.IsNullOrWhiteSpace(network)
            ? user
            : $"{user}/{network}";
        BncLoginTargetText.Text = $"ZNC login target: {loginTarget}";
    }

    /// <summary>
    /// Shows the warning only when BNC was on at open, is still on, and the trimmed network name
    /// differs ignoring case. For example, "Home" to "home" shows no warning, and "home" to "work"
    /// does. The three message variants follow the same rule Save_Click uses when deciding whether
    /// to clear Auto-Join.
    /// </summary>
    private void RefreshBncTargetWarning()
    {
        if (_initializing || BncTargetWarningBorder is null) return;

        var nowBnc = ConnectViaBncBox.IsChecked == true;
        var nowNetwork = (BncNetworkNameBox.Text ?? "").Trim();
        var changed = _originalBncEnabled && nowBnc && !string.Equals(
            _originalBncNetwork, nowNetwork, StringComparison.OrdinalIgnoreCase);

        BncTargetWarningBorder.Visibility = changed ? Visibility.Visible : Visibility.Collapsed;
        if (!changed) return;

        var oldNetwork = string.IsNullOrWhiteSpace(_originalBncNetwork) ? "(default ZNC network)" : _originalBncNetwork;
        var newNetwork = string.IsNullOrWhiteSpace(nowNetwork) ? "(default ZNC network)" : nowNetwork;
        // Despite its name, this counts the editor's current entries. It is not the originally
        // saved list.
        var hasOldAutoJoin = _autoJoinEntries.Count > 0;
        var autoJoinUntouched = IsAutoJoinEditorUnchanged();

        // This case matches Save_Click's clearing branch: the network changed, entries exist, and
        // the list was never edited.
        if (hasOldAutoJoin && autoJoinUntouched)
        {
            BncTargetWarningText.Text =
                $"You changed the logical ZNC target from '{oldNetwork}' to '{newNetwork}'. " +
                $"The {_autoJoinEntries.Count} saved Auto-Join channel(s) still belong to the old target and will be cleared when you save. " +
                "Connect to the new target, then use 'Add currently joined channels' or add its channels manually.";
        }
        else if (hasOldAutoJoin)
        {
            BncTargetWarningText.Text =
                $"You changed the logical ZNC target from '{oldNetwork}' to '{newNetwork}'. " +
                "You have also edited the Auto-Join list, so TorreTia will keep your edited entries. Make sure every listed channel belongs to the new ZNC network.";
        }
        else
        {
            BncTargetWarningText.Text =
                $"You changed the logical ZNC target from '{oldNetwork}' to '{newNetwork}'. " +
                "No Auto-Join channels are currently saved, so there is nothing from the old network to carry across.";
        }
    }

    /// <summary>
    /// Each eye toggle's Tag names one masked/revealed pair. Before swapping visibility, the value
    /// is copied into the box that is about to be shown, so the user sees the latest text. The sync
    /// flag stops the copy from echoing back. An unknown Tag throws, so a new toggle in the XAML
    /// needs an arm here.
    /// </summary>
    private void PasswordEye_Changed(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton toggle || toggle.Tag is not string field) return;
        var show = toggle.IsChecked == true;
        var (masked, revealed) = field switch
        {
            "Server" => (ServerPasswordBox, ServerPasswordRevealBox),
            "Sasl" => (SaslPasswordBox, SaslPasswordRevealBox),
            "Services" => (ServicesPasswordBox, ServicesPasswordRevealBox),
            "Oper" => (OperPasswordBox, OperPasswordRevealBox),
            "Bnc" => (BncPasswordBox, BncPasswordRevealBox),
            "AutoJoin" => (AutoJoinKeyBox, AutoJoinKeyRevealBox),
            _ => throw new InvalidOperationException($"Unknown password reveal field: {field}")
        };
        _syncingPasswordFields = true;
        try
        {
            // Copies in the direction of the box being revealed. Showing copies masked into
            // revealed, and hiding copies revealed into masked.
            if (show) revealed.Text = masked.Password;
            else masked.Password = revealed.Text;
        }
        finally
        {
            _syncingPasswordFields = false;
        }
        SetPasswordVisibility(masked, revealed, show);
        toggle.ToolTip = show ? "Hide this password" : "Show this password";
        // Moves focus to whichever box is now visible. When showing, the caret goes to the end of
        // the text so typing continues where the password ends.
        var input = show ? revealed : (UIElement)masked;
        input.Focus();
        if (show)
            revealed.CaretIndex = revealed.Text.Length;
    }

    private static void SetPasswordVisibility(PasswordBox masked, TextBox revealed, bool show)
    {
        masked.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        revealed.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Keeps each revealed TextBox the same as its PasswordBox while the user types in the masked
    /// box. Setting the revealed Text fires RevealedPasswordBox_TextChanged, which returns at once
    /// because the flag is set.
    /// </summary>
    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_syncingPasswordFields) return;
        _syncingPasswordFields = true;
        try
        {
            if (sender == ServerPasswordBox) ServerPasswordRevealBox.Text = ServerPasswordBox.Password;
            else if (sender == SaslPasswordBox) SaslPasswordRevealBox.Text = SaslPasswordBox.Password;
            else if (sender == ServicesPasswordBox) ServicesPasswordRevealBox.Text = ServicesPasswordBox.Password;
            else if (sender == OperPasswordBox) OperPasswordRevealBox.Text = OperPasswordBox.Password;
            else if (sender == BncPasswordBox) BncPasswordRevealBox.Text = BncPasswordBox.Password;
            else if (sender == AutoJoinKeyBox) AutoJoinKeyRevealBox.Text = AutoJoinKeyBox.Password;
        }
        finally
        {
            _syncingPasswordFields = false;
        }
    }

    /// <summary>
    /// Mirror of PasswordBox_PasswordChanged for typing in a revealed box. The PasswordBox is
    /// updated so that Save_Click, which reads only the Password properties, gets the value.
    /// </summary>
    private void RevealedPasswordBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_syncingPasswordFields) return;
        _syncingPasswordFields = true;
        try
        {
            if (sender == ServerPasswordRevealBox) ServerPasswordBox.Password = ServerPasswordRevealBox.Text;
            else if (sender == SaslPasswordRevealBox) SaslPasswordBox.Password = SaslPasswordRevealBox.Text;
            else if (sender == ServicesPasswordRevealBox) ServicesPasswordBox.Password = ServicesPasswordRevealBox.Text;
            else if (sender == OperPasswordRevealBox) OperPasswordBox.Password = OperPasswordRevealBox.Text;
            else if (sender == BncPasswordRevealBox) BncPasswordBox.Password = BncPasswordRevealBox.Text;
            else if (sender == AutoJoinKeyRevealBox) AutoJoinKeyBox.Password = AutoJoinKeyRevealBox.Text;
        }
        finally
        {
            _syncingPasswordFields = false;
        }
    }

    private void SyncAllPasswordFields(bool fromMasked)
    {
        if (_syncingPasswordFields) return;
        _syncingPasswordFields = true;
        try
        {
            if (fromMasked)
            {
                ServerPasswordRevealBox.Text = ServerPasswordBox.Password;
                SaslPasswordRevealBox.Text = SaslPasswordBox.Password;
                ServicesPasswordRevealBox.Text = ServicesPasswordBox.Password;
                OperPasswordRevealBox.Text = OperPasswordBox.Password;
                BncPasswordRevealBox.Text = BncPasswordBox.Password;
                AutoJoinKeyRevealBox.Text = AutoJoinKeyBox.Password;
            }
            else
            {
                ServerPasswordBox.Password = ServerPasswordRevealBox.Text;
                SaslPasswordBox.Password = SaslPasswordRevealBox.Text;
                ServicesPasswordBox.Password = ServicesPasswordRevealBox.Text;
                OperPasswordBox.Password = OperPasswordRevealBox.Text;
                BncPasswordBox.Password = BncPasswordRevealBox.Text;
                AutoJoinKeyBox.Password = AutoJoinKeyRevealBox.Text;
            }
        }
        finally
        {
            _syncingPasswordFields = false;
        }
    }

    /// <summary>
    /// Updates the Auto-Join controls after any list or selection change. The empty-list hint,
    /// remove button, add/update label and move buttons follow the selection and count. Each
    /// entry's LiveStatus is Offline unless the network is connected, and then Joined or Not joined
    /// from the client's channel state. Join now is enabled only when connected and the selected
    /// channel is not joined.
    /// </summary>
    private void RefreshAutoJoinUi()
    {
        AutoJoinEmptyText.Visibility = _autoJoinEntries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        AutoJoinRemoveButton.IsEnabled = AutoJoinList.SelectedItem is AutoJoinEntry;
        AutoJoinAddUpdateButton.Content = AutoJoinList.SelectedItem is AutoJoinEntry ? "Update channel" : "Add channel";

        var live = _liveNetwork is { State: ConnectionState.Connected };
        foreach (var entry in _autoJoinEntries)
        {
            entry.LiveStatus = !live ? "Offline" : IsLiveJoined(entry.Channel) ? "Joined" : "Not joined";
        }

        var index = AutoJoinList.SelectedIndex;
        AutoJoinMoveUpButton.IsEnabled = index > 0;
        // Move down needs a selection that isn't already last. With 3 entries, index 2 disables it
        // and index 1 enables it.
        AutoJoinMoveDownButton.IsEnabled = index >= 0 && index < _autoJoinEntries.Count - 1;
        AutoJoinJoinNowButton.IsEnabled = live &&
                                          AutoJoinList.SelectedItem is AutoJoinEntry selected &&
                                          !IsLiveJoined(selected.Channel);
        // Auto-Join edits can change which BNC warning text applies, so the warning is
        // re-evaluated here as well.
        if (!_initializing) RefreshBncTargetWarning();
    }

    /// <summary>
    /// True only when a live network exists and its client reports being on the channel. With no
    /// network it is false.
    /// </summary>
    private bool IsLiveJoined(string channel)
        => _liveNetwork?.Client.IsOnChannel(channel) == true;

    /// <summary>
    /// Sets the import button and status to one of four states: no live network, not connected,
    /// connected with no channels, or connected with a count of channels. The button is enabled
    /// only in the last state.
    /// </summary>
    private void RefreshAutoJoinImportUi()
    {
        if (_liveNetwork is null)
        {
            AutoJoinImportJoinedButton.IsEnabled = false;
            AutoJoinImportStatusText.Text = "Connect this saved network first to import its live joined channels.";
            return;
        }

        if (_liveNetwork.State != ConnectionState.Connected)
        {
            AutoJoinImportJoinedButton.IsEnabled = false;
            AutoJoinImportStatusText.Text = "This network is not currently connected.";
            return;
        }

        var count = _liveNetwork.Client.Channels.Count;
        AutoJoinImportJoinedButton.IsEnabled = count > 0;
        AutoJoinImportStatusText.Text = count == 0
            ? "Connected, but TorreTia is not currently joined to any channels on this network."
            : $"{count} currently joined channel{(count == 1 ? "" : "s")} available to add.";
    }

    /// <summary>
    /// Adds channels the live client is joined to, in case-insensitive alphabetical order, appended
    /// after the existing entries with empty keys. A channel already in the list, by the client's
    /// own IrcEquals rule, is skipped, so existing order and keys stay as they are. If the
    /// connection dropped before the click, it only refreshes the status.
    /// </summary>
    private void AutoJoinImportJoined_Click(object sender, RoutedEventArgs e)
    {
        if (_liveNetwork is null || _liveNetwork.State != ConnectionState.Connected)
        {
            RefreshAutoJoinImportUi();
            return;
        }

        var channels = _liveNetwork.Client.Channels.Keys
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (channels.Count == 0)
        {
            RefreshAutoJoinImportUi();
            return;
        }

        var added = 0;
        foreach (var channel in channels)
        {
            if (_autoJoinEntries.Any(x => _liveNetwork.Client.IrcEquals(x.Channel, channel)))
                continue;
            _autoJoinEntries.Add(new AutoJoinEntry { Channel = channel, Key = "" });
            added++;
        }

        RefreshAutoJoinUi();
        AutoJoinImportStatusText.Text = added == 0
            ? "All currently joined channels are already in Auto-Join."
            : $"Added {added} channel{(added == 1 ? "" : "s")}. Existing entries, keys and order were left unchanged.";
    }

    /// <summary>
    /// Loads the selected entry into the editor. The key goes straight into both password boxes.
    /// Clearing the selection leaves the editor text as it was.
    /// </summary>
    private void AutoJoinList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (AutoJoinList.SelectedItem is AutoJoinEntry entry)
        {
            AutoJoinChannelBox.Text = entry.Channel;
            AutoJoinKeyBox.Password = entry.Key;
            AutoJoinKeyRevealBox.Text = entry.Key;
        }
        RefreshAutoJoinUi();
    }


    /// <summary>
    /// Trims and checks the channel name, then picks one of three cases. If another entry already
    /// has that name (ignoring case), that entry is overwritten, and a selected entry that was
    /// renamed to it is removed first. Otherwise a selected entry is replaced in place. Otherwise a
    /// new entry is appended and selected. Because entries are immutable, a new object always takes
    /// the old one's slot.
    /// </summary>
    private void AutoJoinAddUpdate_Click(object sender, RoutedEventArgs e)
    {
        var channel = AutoJoinChannelBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(channel))
        {
            MessageBox.Show(this, "Enter a channel name first, for example #lounge.", "TorreTia", MessageBoxButton.OK, MessageBoxImage.Information);
            AutoJoinChannelBox.Focus();
            return;
        }

        if (channel.Any(char.IsWhiteSpace) || channel.Contains(','))
        {
            MessageBox.Show(this, "Channel names cannot contain spaces or commas.", "TorreTia", MessageBoxButton.OK, MessageBoxImage.Warning);
            AutoJoinChannelBox.Focus();
            return;
        }

        var key = AutoJoinKeyBox.Password;
        var selected = AutoJoinList.SelectedItem as AutoJoinEntry;
        // Looks for a different entry with the same name, ignoring the selected one. Example: with
        // [#a, #b], select #a, rename it to #B, and #b is found here.
        var existing = _autoJoinEntries.FirstOrDefault(x => ReferenceEquals(x, selected) is false &&
                                                            string.Equals(x.Channel, channel, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            // If an item was selected and the user renamed it to a channel already
            // in the list, merge cleanly instead of leaving a duplicate.
            if (selected is not null && !ReferenceEquals(selected, existing))
                _autoJoinEntries.Remove(selected);
            // The index is read after the possible removal, so it points to the merged entry's new
            // slot. In the example, #a is removed and #B takes index 0.
            var index = _autoJoinEntries.IndexOf(existing);
            _autoJoinEntries[index] = new AutoJoinEntry { Channel = channel, Key = key };
            AutoJoinList.SelectedIndex = index;
        }
        else if (selected is not null)
        {
            var index = _autoJoinEntries.IndexOf(selected);
            _autoJoinEntries[index] = new AutoJoinEntry { Channel = channel, Key = key };
            AutoJoinList.SelectedIndex = index;
        }
        else
        {
            var added = new AutoJoinEntry { Channel = channel, Key = key };
            _autoJoinEntries.Add(added);
            AutoJoinList.SelectedItem = added;
        }
        RefreshAutoJoinUi();
    }

    /// <summary>
    /// Sends JOIN for the selected entry on the live connection, using its key when the key isn't
    /// blank. The session generation is captured before sending. The send is refused, or its result
    /// ignored, when the network has started a new session since then, so the JOIN can't land on a
    /// reconnected session the user didn't open this from. The lifetime token ends the wait if the
    /// window closes.
    /// </summary>
    private async void AutoJoinJoinNow_Click(object sender, RoutedEventArgs e)
    {
        if (_liveNetwork is null || _liveNetwork.State != ConnectionState.Connected)
        {
            MessageBox.Show(this, "This network is not currently connected.", "TorreTia", MessageBoxButton.OK, MessageBoxImage.Information);
            RefreshAutoJoinUi();
            return;
        }
        if (AutoJoinList.SelectedItem is not AutoJoinEntry entry)
            return;
        if (IsLiveJoined(entry.Channel))
        {
            MessageBox.Show(this, "You are already joined to " + entry.Channel + ".", "TorreTia", MessageBoxButton.OK, MessageBoxImage.Information);
            RefreshAutoJoinUi();
            return;
        }

        // Claimed before the lifetime operation starts. Both are released in finally, so an early
        // return inside the try also frees them.
        if (!TryBeginLiveIrcAction())
        {
            AutoJoinImportStatusText.Text = "Another live IRC action is already in progress.";
            return;
        }

        AutoJoinJoinNowButton.IsEnabled = false;
        AutoJoinImportStatusText.Text = "Joining " + entry.Channel + "...";
        var operationCts = BeginLifetimeOperation();
        var sessionGeneration = _liveNetwork.CaptureLiveSessionGeneration();
        try
        {
            if (!await _liveNetwork.TryRunLiveSessionSendAsync(
                    sessionGeneration,
                    () => _liveNetwork.Client.JoinAsync(
                        entry.Channel,
                        string.IsNullOrWhiteSpace(entry.Key) ? null : entry.Key)))
            {
                if (!_isClosed)
                    AutoJoinImportStatusText.Text = "The IRC session changed before JOIN completed. Reopen this action on the current connection.";
                return;
            }

            if (!_liveNetwork.IsLiveSessionCurrent(sessionGeneration))
            {
                if (!_isClosed)
                    AutoJoinImportStatusText.Text = "The IRC session changed while JOIN was being sent. Reopen this action on the current connection.";
                return;
            }

            // Short pause so the server's JOIN reply can reach the client before the live state is
            // read. The message then says either Joined or that confirmation is still pending.
            // Closing the window cancels the pause.
            await Task.Delay(350, operationCts.Token);
            if (_isClosed || !_liveNetwork.IsLiveSessionCurrent(sessionGeneration))
                return;
            RefreshAutoJoinUi();
            AutoJoinImportStatusText.Text = IsLiveJoined(entry.Channel)
                ? "Joined " + entry.Channel + "."
                : "JOIN sent for " + entry.Channel + "; waiting for the server to confirm it.";
        }
        catch (OperationCanceledException) when (operationCts.IsCancellationRequested)
        {
            // The settings window closed before the join delay completed.
        }
        catch (Exception exception)
        {
            // The error is logged even when the window has already closed. The UI is updated only
            // if it is still open.
            TorreTia.App.Services.ErrorLogService.Write("NetworkSettingsJoinNow", exception);
            if (_isClosed)
                return;

            AutoJoinImportStatusText.Text = "Could not join " + entry.Channel + ": " + exception.Message;
            MessageBox.Show(this, exception.Message, "Join Channel", MessageBoxButton.OK, MessageBoxImage.Warning);
            RefreshAutoJoinUi();
        }
        finally
        {
            EndLifetimeOperation(operationCts);
            EndLiveIrcAction();
            if (!_isClosed)
                AutoJoinJoinNowButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The selection is set again after Move so the moved entry stays highlighted and in view. The
    /// first entry cannot move up.
    /// </summary>
    private void AutoJoinMoveUp_Click(object sender, RoutedEventArgs e)
    {
        var index = AutoJoinList.SelectedIndex;
        if (index <= 0) return;
        var item = _autoJoinEntries[index];
        _autoJoinEntries.Move(index, index - 1);
        AutoJoinList.SelectedItem = item;
        AutoJoinList.ScrollIntoView(item);
        RefreshAutoJoinUi();
    }

    /// <summary>
    /// The last entry cannot move down, and nothing happens with no selection (index -1).
    /// </summary>
    private void AutoJoinMoveDown_Click(object sender, RoutedEventArgs e)
    {
        var index = AutoJoinList.SelectedIndex;
        if (index < 0 || index >= _autoJoinEntries.Count - 1) return;
        var item = _autoJoinEntries[index];
        _autoJoinEntries.Move(index, index + 1);
        AutoJoinList.SelectedItem = item;
        AutoJoinList.ScrollIntoView(item);
        RefreshAutoJoinUi();
    }

    /// <summary>
    /// After removal, the editor is cleared. It would otherwise still hold the removed channel, and
    /// clicking Add would put it straight back.
    /// </summary>
    private void AutoJoinRemove_Click(object sender, RoutedEventArgs e)
    {
        if (AutoJoinList.SelectedItem is not AutoJoinEntry entry) return;
        _autoJoinEntries.Remove(entry);
        AutoJoinClearEditor();
        RefreshAutoJoinUi();
    }

    private void AutoJoinClearEditor_Click(object sender, RoutedEventArgs e) => AutoJoinClearEditor();

    /// <summary>
    /// Clearing the selection first switches the add/update button back to "Add channel" when
    /// RefreshAutoJoinUi runs at the end.
    /// </summary>
    private void AutoJoinClearEditor()
    {
        AutoJoinList.SelectedItem = null;
        AutoJoinChannelBox.Clear();
        AutoJoinKeyBox.Password = "";
        AutoJoinKeyRevealBox.Clear();
        AutoJoinChannelBox.Focus();
        RefreshAutoJoinUi();
    }

    /// <summary>
    /// Fills host, port and TLS from the picked server list entry. The network name is copied only
    /// into an empty Name box, so a custom name is kept.
    /// </summary>
    private void ChooseServer_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ServerListWindow { Owner = this };
        if (dialog.ShowDialog() != true || dialog.Result is not { } chosen) return;
        if (string.IsNullOrWhiteSpace(NameBox.Text)) NameBox.Text = chosen.Network;
        HostBox.Text = chosen.Host;
        PortBox.Text = chosen.Port.ToString();
        UseTlsBox.IsChecked = chosen.UseTls;
    }

    /// <summary>
    /// Switches the form between direct and ZNC mode. In ZNC mode it shows the BNC fields, relabels
    /// the host and test controls, and unchecks and disables the gateway option. Save_Click
    /// enforces the same rule. The null check on the gateway box lets this handler run even when
    /// that field isn't set.
    /// </summary>
    private void ConnectViaBncBox_Changed(object sender, RoutedEventArgs e)
    {
        var isBnc = ConnectViaBncBox.IsChecked == true;
        BncFieldsPanel.Visibility = isBnc ? Visibility.Visible : Visibility.Collapsed;
        HostLabel.Content = isBnc ? "ZNC host" : "Host";
        TestServerButton.Content = isBnc ? "Test ZNC..." : "Test server...";
        TestServerStatusText.Text = isBnc
            ? "Check the ZNC address, TCP and TLS before saving."
            : "Check DNS, TCP and TLS before saving.";
        if (UseTorreTiaGatewayBox is not null)
        {
            if (isBnc) UseTorreTiaGatewayBox.IsChecked = false;
            UseTorreTiaGatewayBox.IsEnabled = !isBnc;
        }
        if (!_initializing) RefreshBncTargetWarning();
    }

    /// <summary>
    /// Probes DNS, TCP and optionally TLS for the endpoint currently entered. The endpoint controls
    /// and the BNC toggle are disabled during the probe so the tested values cannot change
    /// underneath it. TLS is read before the await so the result message matches what was probed. A
    /// second click while a probe runs is refused.
    /// </summary>
    private async void TestServer_Click(object sender, RoutedEventArgs e)
    {
        if (_serverTestInProgress)
        {
            TestServerStatusText.Text = "A server test is already running.";
            return;
        }

        var host = HostBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(host))
        {
            MessageBox.Show(this, "Enter a server host first.", "TorreTia",
                MessageBoxButton.OK, MessageBoxImage.Information);
            HostBox.Focus();
            return;
        }

        if (!int.TryParse(PortBox.Text, out var port) || port is < 1 or > 65535)
        {
            MessageBox.Show(this, "Port must be a number between 1 and 65535.", "TorreTia",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            PortBox.Focus();
            return;
        }

        _serverTestInProgress = true;
        TestServerButton.IsEnabled = false;
        HostBox.IsEnabled = false;
        PortBox.IsEnabled = false;
        UseTlsBox.IsEnabled = false;
        ConnectViaBncBox.IsEnabled = false;
        var useTls = UseTlsBox.IsChecked == true;
        TestServerStatusText.Text = $"Testing {host}:{port}...";
        var operationCts = BeginLifetimeOperation();
        try
        {
            var results = await TorreTia.App.Services.ConnectionDiagnosticsService
                .ProbeEndpointAsync(host, port, useTls, AllowInvalidCertBox.IsChecked == true, operationCts.Token);
            if (_isClosed)
                return;
            // The first result with status FAIL, in any letter case, decides the status line.
            // Every result is still listed in the message box.
            var failed = results.FirstOrDefault(r => string.Equals(r.Status, "FAIL", StringComparison.OrdinalIgnoreCase));
            TestServerStatusText.Text = failed is null
                ? useTls ? "Server reachable; DNS, TCP and TLS checks passed." : "Server reachable; DNS and TCP checks passed (TLS disabled)."
                : $"{failed.Stage} failed: {failed.Detail}";
            var summary = string.Join(Environment.NewLine,
                results.Select(r => $"{r.Stage}: {r.Status} - {r.Detail}"));
            MessageBox.Show(this, summary, "Server Test", MessageBoxButton.OK,
                failed is null ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (OperationCanceledException) when (operationCts.IsCancellationRequested)
        {
            // The window closed. Do not update controls that may already be gone.
        }
        catch (Exception exception)
        {
            TorreTia.App.Services.ErrorLogService.Write("NetworkSettingsServerTest", exception);
            if (_isClosed)
                return;
            TestServerStatusText.Text = "Test failed: " + exception.Message;
            MessageBox.Show(this, exception.Message, "Server Test", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            EndLifetimeOperation(operationCts);
            _serverTestInProgress = false;
            if (!_isClosed)
            {
                TestServerButton.IsEnabled = true;
                HostBox.IsEnabled = true;
                PortBox.IsEnabled = true;
                UseTlsBox.IsEnabled = true;
                ConnectViaBncBox.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Checks that a host, a valid 1–65535 port and a nickname are present, then writes every
    /// control back into the profile. If any check fails, the method shows a message and returns
    /// without setting DialogResult or closing. Blank optional identity fields get values derived
    /// from the nickname.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(HostBox.Text))
        {
            MessageBox.Show(this, "Host is required.", "TorreTia",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!int.TryParse(PortBox.Text, out var port) || port is < 1 or > 65535)
        {
            MessageBox.Show(this, "Port must be a number between 1 and 65535.", "TorreTia",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (string.IsNullOrWhiteSpace(NicknameBox.Text))
        {
            MessageBox.Show(this, "Nickname is required.", "TorreTia",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // An empty Name falls back to the host text exactly as typed.
        _target.Name = string.IsNullOrWhiteSpace(NameBox.Text) ? HostBox.Text : NameBox.Text.Trim();
        _target.SidebarLabel = SidebarLabelBox.Text.Trim();
        _target.Host = HostBox.Text.Trim();
        _target.Port = port;
        _target.UseTls = UseTlsBox.IsChecked == true;
        _target.AllowInvalidCert = AllowInvalidCertBox.IsChecked == true;
        _target.Nickname = NicknameBox.Text.Trim();
        // For nickname "Tia", the defaults are alternate "Tia_", username "tia" and real name
        // "Tia".
        _target.AltNickname = string.IsNullOrWhiteSpace(AltNicknameBox.Text) ? _target.Nickname + "_" : AltNicknameBox.Text.Trim();
        _target.Username = string.IsNullOrWhiteSpace(UsernameBox.Text) ? _target.Nickname.ToLowerInvariant() : UsernameBox.Text.Trim();
        _target.RealName = string.IsNullOrWhiteSpace(RealNameBox.Text) ? _target.Nickname : RealNameBox.Text.Trim();
        _target.ServerPassword = ServerPasswordBox.Password;
        _target.SaslUsername = SaslUsernameBox.Text.Trim();
        _target.SaslPassword = SaslPasswordBox.Password;

        var alternates = new List<TorreTia.Core.ServerEndpoint>();
        // Each non-empty line is "host:port" with an optional mode word. Only "plain" turns TLS
        // off, and a missing or any other word keeps it on. For example, "irc.example.net:6667
        // plain" gives port 6667 without TLS. The split uses the last colon, and a line starting
        // with a colon or with a bad port stops the save.
        foreach (var line in AlternateServersBox.Text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var raw = line.TrimEnd('\r').Trim();
            var parts = raw.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var endpoint = parts[0];
            var colon = endpoint.LastIndexOf(':');
            if (colon <= 0 || !int.TryParse(endpoint[(colon + 1)..], out var altPort) || altPort is < 1 or > 65535)
            {
                MessageBox.Show(this, "Invalid fallback server: " + raw + "\nUse host:port tls or host:port plain.", "TorreTia", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var tls = parts.Length < 2 || !parts[1].Equals("plain", StringComparison.OrdinalIgnoreCase);
            alternates.Add(new TorreTia.Core.ServerEndpoint
            {
                Host = endpoint[..colon].Trim(),
                Port = altPort,
                UseTls = tls
            });
        }
        _target.AlternateServers = alternates;

        var channels = _autoJoinEntries.Select(x => x.Channel).ToList();
        // Only non-blank keys are stored. Channel lookups in the resulting dictionary ignore case,
        // as they do for the originals.
        var keys = _autoJoinEntries
            .Where(x => !string.IsNullOrWhiteSpace(x.Key))
            .ToDictionary(x => x.Channel, x => x.Key, StringComparer.OrdinalIgnoreCase);
        _target.AutoConnect = AutoConnectBox.IsChecked == true;

        _target.ServicesAccount = ServicesAccountBox.Text.Trim();
        _target.ServicesPassword = ServicesPasswordBox.Password;
        _target.AutoIdentify = AutoIdentifyBox.IsChecked == true;
        // The reverse of the constructor's combo mapping. Index 0 and any unknown index clear both
        // overrides.
        _target.UseTorreTiaGateway = UseTorreTiaGatewayBox.IsChecked == true;
        (_target.ServicesTypeOverride, _target.ServicesSoftwareOverride) = ServicesTypeCombo.SelectedIndex switch
        {
            1 => ("NickServ", "Atheme"),
            2 => ("NickServ", "Anope"),
            3 => ("NickServ", "DALnet"),
            4 => ("X", null),
            5 => ("Q", null),
            6 => ("None", null),
            _ => (null, null)
        };
        _target.UseFullServicesAddress = UseFullServicesAddressBox.IsChecked == true;
        _target.OperName = OperNameBox.Text.Trim();
        _target.OperPassword = OperPasswordBox.Password;
        _target.AutoOper = AutoOperBox.IsChecked == true;
        _target.ConnectViaBnc = ConnectViaBncBox.IsChecked == true;
        _target.BncUsername = BncUsernameBox.Text.Trim();
        _target.BncNetworkName = BncNetworkNameBox.Text.Trim();
        _target.BncPassword = BncPasswordBox.Password;
        _target.BncUseSasl = BncUseSaslBox.IsChecked == true;
        // Gateway and BNC cannot be on together, whatever the (disabled) checkbox says.
        if (_target.ConnectViaBnc)
            _target.UseTorreTiaGateway = false;

        // Same rule as RefreshBncTargetWarning. If BNC was on and is still on but the network
        // changed, and the user never touched a non-empty Auto-Join list, the old channels and
        // keys are dropped. An edited list is kept as the user left it.
        var bncChanged = _originalBncEnabled && _target.ConnectViaBnc && !string.Equals(
            _originalBncNetwork, _target.BncNetworkName, StringComparison.OrdinalIgnoreCase);
        var autoJoinUntouched = IsAutoJoinEditorUnchanged();
        if (bncChanged && autoJoinUntouched && channels.Count > 0)
        {
            _target.AutoJoinChannels = new List<string>();
            _target.AutoJoinChannelKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            MessageBox.Show(this,
                $"ZNC network changed from '{_originalBncNetwork}' to '{_target.BncNetworkName}'.\n\n" +
                "The previous Auto-Join channels were cleared so TorreTia does not try to join rooms from the old IRC network. You can add the new network's channels after connecting.",
                "TorreTia — ZNC network changed", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else
        {
            _target.AutoJoinChannels = channels;
            _target.AutoJoinChannelKeys = keys;
        }

        // One command per line. Trailing carriage returns and surrounding spaces are trimmed, and
        // blank lines are dropped.
        _target.PostConnectCommands = PostConnectBox.Text.Split('\n')
            .Select(l => l.TrimEnd('\r').Trim())
            .Where(l => l.Length > 0)
            .ToList();

        // Set before Close so the Closing handler sees a saved result and does not prompt.
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Sends /OPER with the typed credentials on the live connection, then posts a notice to the
    /// server buffer. Like join now, it captures the session generation first and does nothing
    /// further if the session changed. It shares the single live-action slot with join now.
    /// </summary>
    private async void OperNow_Click(object sender, RoutedEventArgs e)
    {
        if (_liveNetwork is null || _liveNetwork.State != ConnectionState.Connected)
        {
            MessageBox.Show(this, "Connect to this IRC network first, then use OPER now.",
                "TorreTia — IRC Operator", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var name = OperNameBox.Text.Trim();
        var password = OperPasswordBox.Password;
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrEmpty(password))
        {
            MessageBox.Show(this, "Enter both the oper name and oper password first.",
                "TorreTia — IRC Operator", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (!TryBeginLiveIrcAction())
        {
            MessageBox.Show(this, "Another live IRC action is already in progress for this network.",
                "TorreTia — IRC Operator", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        OperNowButton.IsEnabled = false;
        var sessionGeneration = _liveNetwork.CaptureLiveSessionGeneration();
        var operationCts = BeginLifetimeOperation();
        try
        {
            // Checked again after taking the slot, so a session that changed between the button
            // click and this point does not receive the credentials.
            if (_isClosed || !_liveNetwork.IsLiveSessionCurrent(sessionGeneration))
                return;
            if (!await _liveNetwork.TryRunLiveSessionSendAsync(
                    sessionGeneration,
                    () => _liveNetwork.Client.SendOperRawAsync(name, password)))
            {
                if (!_isClosed)
                {
                    MessageBox.Show(this,
                        "The IRC session changed before /OPER could be sent. Reopen this action on the current connection.",
                        "TorreTia — IRC Operator", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                return;
            }
            if (_isClosed || !_liveNetwork.IsLiveSessionCurrent(sessionGeneration))
                return;
            _liveNetwork.ServerBuffer.AddLine(
                MessageKind.System,
                "",
                "*** /OPER request sent. Authentication results will appear in IRC Operator Log; other server replies follow normal routing.");
        }
        catch (Exception ex)
        {
            TorreTia.App.Services.ErrorLogService.Write("NetworkSettingsOperNow", ex);
            // The error dialog appears only if the window is open and the same session is still
            // current. Otherwise the failure is only logged.
            if (!_isClosed && _liveNetwork.IsLiveSessionCurrent(sessionGeneration))
            {
                MessageBox.Show(this, "Could not send /OPER: " + ex.Message,
                    "TorreTia — IRC Operator", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        finally
        {
            EndLifetimeOperation(operationCts);
            EndLiveIrcAction();
            if (!_isClosed)
                OperNowButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// DialogResult false does not skip the Closing check, so unsaved edits still raise the
    /// confirmation prompt.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
