/*
 * Keeps the main window available from the notification area after it is minimised, and hosts a
 * local web companion that reads and acts on chat state. MinimizeToTrayIfEnabled builds the tray
 * icon and menu once, then hides the window. RefreshTrayIndicators recomputes unread, mention and
 * connection counts and raises balloon alerts through TryShowTrayAttention when a network's state
 * changes. RestoreFromTray undoes the hidden state and clears the connection snapshot, so the next
 * hide starts from a fresh baseline. Menu handlers may run off the WPF thread, so most entry
 * points re-post themselves to the Dispatcher first, while the web companion half swaps a loopback
 * service and its random token in and out and answers its callbacks from the view model.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using TorreTia.Core;
using TorreTia.App.Models;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;
using TorreTia.App.WebCompanion;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text;
using WinForms = System.Windows.Forms;

namespace TorreTia.App.Views;

public partial class MainWindow : Window
{
  /// <summary>
  /// Does nothing while closing or when the tray setting is off. The icon and menu are built only
  /// while _trayIcon is null and are reused on later hides; any failure is logged and the window is
  /// shown in the taskbar again, so it is not left hidden without an icon.
  /// </summary>
  private void MinimizeToTrayIfEnabled()
  {
    if (_isClosing || !AppSettings.Instance.MinimizeToSystemTray) return;
    try
    {
      if (_trayIcon is null)
      {
        _trayMenu = new WinForms.ContextMenuStrip();
        _trayMenu.Items.Add("Restore TorreTia", null, (_, _) => RestoreFromTray());
        // Kept in fields so RefreshTrayIndicators can rewrite their text and enabled state with
        // live counts.
        _trayUnreadItem = new("Next unread conversation", null, (_, _) => RunTrayCommand(() => NavigateUnread(false)));
        _trayMentionsItem = new("Next mention", null, (_, _) => RunTrayCommand(() => NavigateUnread(true)));
        _trayMenu.Items.Add(_trayUnreadItem);
        _trayMenu.Items.Add(_trayMentionsItem);
        _trayMenu.Items.Add(new WinForms.ToolStripSeparator());
        // Its submenu is cleared and rebuilt on every refresh.
        _trayConnectionsItem = new("Connections");
        _trayMenu.Items.Add(_trayConnectionsItem);
        _trayMenu.Items.Add(new WinForms.ToolStripSeparator());

        var preferences = new WinForms.ToolStripMenuItem("Tray notification options");
        preferences.DropDownItems.Add("Private messages", null, (_, _) => ToggleTraySetting("pm"));
        preferences.DropDownItems.Add("Mentions and highlights", null, (_, _) => ToggleTraySetting("mention"));
        preferences.DropDownItems.Add("Connection changes", null, (_, _) => ToggleTraySetting("connection"));
        preferences.DropDownItems.Add(new WinForms.ToolStripSeparator());
        preferences.DropDownItems.Add("Hide message previews", null, (_, _) => ToggleTraySetting("privacy"));
        // Checkmarks are read from settings each time the submenu opens; indexes 0, 1, 2 and 4
        // must match the Add order above, with index 3 being the separator.
        preferences.DropDownOpening += (_, _) =>
        {
          var settings = AppSettings.Instance;
          ((WinForms.ToolStripMenuItem)preferences.DropDownItems[0]).Checked = settings.TrayPrivateMessageAlerts;
          ((WinForms.ToolStripMenuItem)preferences.DropDownItems[1]).Checked = settings.TrayMentionAlerts;
          ((WinForms.ToolStripMenuItem)preferences.DropDownItems[2]).Checked = settings.TrayConnectionAlerts;
          ((WinForms.ToolStripMenuItem)preferences.DropDownItems[4]).Checked = settings.TrayHideMessagePreviews;
        };
        _trayMenu.Items.Add(preferences);
        var snooze = new WinForms.ToolStripMenuItem("Snooze tray alerts");
        snooze.DropDownItems.Add("15 minutes", null, (_, _) => SetTraySnooze(TimeSpan.FromMinutes(15)));
        snooze.DropDownItems.Add("1 hour", null, (_, _) => SetTraySnooze(TimeSpan.FromHours(1)));
        snooze.DropDownItems.Add("4 hours", null, (_, _) => SetTraySnooze(TimeSpan.FromHours(4)));
        snooze.DropDownItems.Add("Until tomorrow at 8:00 AM", null, (_, _) => SnoozeTrayUntilTomorrowMorning());
        // DateTime.MaxValue marks an open-ended pause, and the submenu label checks for that exact
        // value.
        snooze.DropDownItems.Add("Until I resume", null, (_, _) => SetTraySnoozeUntil(DateTime.MaxValue));
        snooze.DropDownItems.Add(new WinForms.ToolStripSeparator());
        // TimeSpan.Zero becomes DateTime.MinValue in SetTraySnooze, a deadline already past, which
        // ends the snooze.
        var resumeSnooze = new WinForms.ToolStripMenuItem("Resume alerts now", null, (_, _) => SetTraySnooze(TimeSpan.Zero));
        snooze.DropDownItems.Add(resumeSnooze);
        snooze.DropDownOpening += (_, _) =>
        {
          var settings = AppSettings.Instance;
          var deadline = settings.TraySnoozeUntilUtc;
          var remaining = deadline - DateTime.UtcNow;
          // MaxValue gives the paused label, a future deadline is shown in local time (for example
          // "Snoozed until Tue 8:00 AM"), and a past deadline, including MinValue, restores the
          // default label.
          snooze.Text = deadline == DateTime.MaxValue ? "Tray alerts paused until resumed" : remaining > TimeSpan.Zero ? $"Snoozed until {deadline.ToLocalTime():ddd h:mm tt}" : "Snooze tray alerts";
          resumeSnooze.Enabled = remaining > TimeSpan.Zero;
        };
        _trayMenu.Items.Add(snooze);
        _trayMenu.Items.Add(new WinForms.ToolStripSeparator());
        _trayMenu.Items.Add("Exit TorreTia", null, (_, _) => ExitFromTray());
        // Counts refresh whenever the menu opens, so it shows current state without other
        // triggers.
        _trayMenu.Opening += (_, _) => RefreshTrayIndicators();

        var exe = Environment.ProcessPath ?? string.Empty;
        // The extracted icon is held in _trayOwnedIcon so DisposeTrayIcon can release it; the
        // shared system icon is used when extraction returns null.
        _trayOwnedIcon = System.Drawing.Icon.ExtractAssociatedIcon(exe);
        _trayIcon = new WinForms.NotifyIcon { Icon = _trayOwnedIcon ?? System.Drawing.SystemIcons.Application, Text = "TorreTia - running in the background", ContextMenuStrip = _trayMenu };
        _trayIcon.DoubleClick += (_, _) => RestoreFromTray();
        _trayIcon.BalloonTipClicked += (_, _) =>
        {
          // The pending action is taken and cleared before RestoreFromTray, which would otherwise
          // clear it, and runs only once the window is visible.
          var action = _trayNotificationAction;
          _trayNotificationAction = null;
          RestoreFromTray();
          action?.Invoke();
        };
      }
      _trayIcon.Visible = true;
      // The connection snapshot resets on every hide, so the first refresh only records states,
      // and alerts fire only for changes after that baseline.
      _trayKnownConnections.Clear();
      _trayConnectionsInitialized = false;
      _hiddenInTray = true;
      RefreshTrayIndicators();
      ShowInTaskbar = false;
      Hide();
    }
    catch (Exception ex)
    {
      ErrorLogService.Write("Minimise to tray", ex);
      _hiddenInTray = false;
      ShowInTaskbar = true;
      Show();
    }
  }

  /// <summary>
  /// Returns true when the tray has handled the alert, including when an active snooze swallows it.
  /// Returns false when the window is not hidden to the tray or showing fails.
  /// </summary>
  private bool TryShowTrayAttention(string title, string body, Action openConversation)
  {
    if (!_hiddenInTray || _trayIcon is not { Visible: true }) return false;
    try
    {
      // While snoozed, nothing is shown and no action is stored, yet success is still reported.
      if (AppSettings.Instance.TraySnoozeUntilUtc > DateTime.UtcNow) return true;
      _trayNotificationAction = openConversation;
      // With previews hidden, title and body are replaced by generic text.
      var preview = AppSettings.Instance.TrayHideMessagePreviews;
      var safeTitle = preview ? "TorreTia notification" : title;
      var safeBody = preview ? "New IRC activity. Open TorreTia to view it." : body;
      // The title is cut to 63 characters and the body to 240, so a 300-character message shows
      // only its first 240. A blank body gets fallback text.
      _trayIcon.BalloonTipTitle = safeTitle.Length > 63 ? safeTitle[..63] : safeTitle;
      _trayIcon.BalloonTipText = string.IsNullOrWhiteSpace(safeBody) ? "New IRC activity" : safeBody.Length > 240 ? safeBody[..240] : safeBody;
      _trayIcon.BalloonTipIcon = WinForms.ToolTipIcon.Info;
      _trayIcon.ShowBalloonTip(6000);
      return true;
    }
    catch (Exception ex)
    {
      ErrorLogService.Write("Tray notification", ex);
      _trayNotificationAction = null;
      return false;
    }
  }

  /// <summary>
  /// Hops to the UI thread and restores the window before running the action. The action is skipped
  /// if the window has started closing.
  /// </summary>
  private void RunTrayCommand(Action action)
  {
    if (!Dispatcher.CheckAccess())
    {
      Dispatcher.BeginInvoke(() => RunTrayCommand(action));
      return;
    }
    RestoreFromTray();
    if (!_isClosing) action();
  }

  /// <summary>
  /// An unknown kind flips nothing but still saves.
  /// </summary>
  private void ToggleTraySetting(string kind)
  {
    if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => ToggleTraySetting(kind)); return; }
    var settings = AppSettings.Instance;
    switch (kind)
    {
      case "pm":
        settings.TrayPrivateMessageAlerts = !settings.TrayPrivateMessageAlerts;
        break;
      case "mention":
        settings.TrayMentionAlerts = !settings.TrayMentionAlerts;
        break;
      case "connection":
        settings.TrayConnectionAlerts = !settings.TrayConnectionAlerts;
        break;
      case "privacy":
        settings.TrayHideMessagePreviews = !settings.TrayHideMessagePreviews;
        break;
    }
    settings.Save();
  }

  /// <summary>
  /// A positive duration yields now plus duration, e.g. 15 minutes at 10:00 UTC gives 10:15 UTC.
  /// Zero or negative yields MinValue, which every UtcNow comparison treats as not snoozed.
  /// </summary>
  private void SetTraySnooze(TimeSpan duration) => SetTraySnoozeUntil(duration > TimeSpan.Zero ? DateTime.UtcNow + duration : DateTime.MinValue);

  private void SnoozeTrayUntilTomorrowMorning()
  {
    // DateTime.Today is local midnight, so this is 8:00 local time the next day, converted to UTC
    // like the other deadlines.
    var local = DateTime.Today.AddDays(1).AddHours(8);
    SetTraySnoozeUntil(local.ToUniversalTime());
  }

  private void SetTraySnoozeUntil(DateTime utcDeadline)
  {
    if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => SetTraySnoozeUntil(utcDeadline)); return; }
    var settings = AppSettings.Instance;
    settings.TraySnoozeUntilUtc = utcDeadline;
    settings.Save();
    // Refreshing right away updates the tooltip to or from its "(snoozed)" form.
    RefreshTrayIndicators();
  }

  private void RefreshTrayIndicators()
  {
    // Re-posts at Background priority when called off the UI thread.
    if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(RefreshTrayIndicators, System.Windows.Threading.DispatcherPriority.Background); return; }
    // Works only while hidden to the tray.
    if (!_hiddenInTray || _trayIcon is null) return;
    try
    {
      // Networks from all groups are flattened, and a buffer counts toward unread and mentions
      // independently.
      var networks = ViewModel.NetworkGroups.SelectMany(g => g.Networks).ToList();
      var buffers = networks.SelectMany(n => n.Buffers).ToList();
      var unread = buffers.Count(b => b.HasUnread);
      var mentions = buffers.Count(b => b.IsMentioned);
      var connected = networks.Count(n => n.State == ConnectionState.Connected);
      if (_trayUnreadItem is not null) { _trayUnreadItem.Text = $"Next unread conversation ({unread})"; _trayUnreadItem.Enabled = unread > 0; }
      if (_trayMentionsItem is not null) { _trayMentionsItem.Text = $"Next mention ({mentions})"; _trayMentionsItem.Enabled = mentions > 0; }
      if (_trayConnectionsItem is not null)
      {
        _trayConnectionsItem.Text = $"Connections ({connected}/{networks.Count} connected)";
        _trayConnectionsItem.DropDownItems.Clear();
        // Entries are disabled, so they only display state.
        if (networks.Count == 0) _trayConnectionsItem.DropDownItems.Add("No configured networks").Enabled = false;
        foreach (var network in networks)
          _trayConnectionsItem.DropDownItems.Add($"{network.DisplayLabel}: {network.State}").Enabled = false;
      }
      var snoozed = AppSettings.Instance.TraySnoozeUntilUtc > DateTime.UtcNow;
      var text = $"TorreTia - {unread} unread, {mentions} mentions, {connected}/{networks.Count} online";
      // The snoozed tooltip drops the online count.
      if (snoozed) text = $"TorreTia (snoozed) - {unread} unread, {mentions} mentions";
      _trayIcon.Text = text.Length > 63 ? text[..63] : text;
      // Collects networks seen in this pass, so removed networks can be pruned from the snapshot
      // afterwards.
      var live = new HashSet<object>();
      foreach (var network in networks)
      {
        live.Add(network);
        // An alert needs a baseline already taken, a known previous state that differs, tray and
        // toast alerts enabled, no status-profile suppression, no away suppression, and a new
        // state of Connected or Disconnected. So Connecting to Connected alerts, while Connected
        // to Connecting only updates the snapshot.
        if (_trayConnectionsInitialized && _trayKnownConnections.TryGetValue(network, out var previous) && previous != network.State
          && AppSettings.Instance.TrayConnectionAlerts && AppSettings.Instance.ToastNotificationEnabled
          && !StatusProfileService.SuppressToast
          && !(network.Client.IsAway && AppSettings.Instance.AutoAwaySuppressNotifications)
          && (network.State == ConnectionState.Connected || network.State == ConnectionState.Disconnected))
          TryShowTrayAttention("IRC connection", $"{network.DisplayLabel}: {network.State}", RestoreFromTray);
        // Recorded whether or not an alert was shown, so each change alerts at most once.
        _trayKnownConnections[network] = network.State;
      }
      foreach (var stale in _trayKnownConnections.Keys.Where(k => !live.Contains(k)).ToList()) _trayKnownConnections.Remove(stale);
      // Only after one complete pass can later passes raise alerts.
      _trayConnectionsInitialized = true;
    }
    catch (Exception ex) { ErrorLogService.Write("Tray indicators", ex); }
  }

  internal void RestoreFromExternalActivation()
  {
    if (_hiddenInTray) RestoreFromTray();
  }

  /// <summary>
  /// Clearing the pending action and snapshot means an old balloon click cannot run a stale action
  /// and the next hide starts fresh. The window returns maximised or normal according to
  /// _trayRestoreMaximized.
  /// </summary>
  private void RestoreFromTray()
  {
    if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(RestoreFromTray); return; }
    if (_isClosing) return;
    _hiddenInTray = false;
    _trayNotificationAction = null;
    _trayConnectionsInitialized = false;
    _trayKnownConnections.Clear();
    ShowInTaskbar = true;
    Show();
    WindowState = _trayRestoreMaximized ? WindowState.Maximized : WindowState.Normal;
    Activate();
    if (_trayIcon is not null) _trayIcon.Visible = false;
  }

  /// <summary>
  /// Unlike RestoreFromTray, this leaves WindowState, the pending action and the snapshot untouched
  /// and does not activate the window.
  /// </summary>
  private void RestoreTaskbarAfterMinimize()
  {
    if (!_hiddenInTray) return;
    _hiddenInTray = false;
    ShowInTaskbar = true;
    Show();
    if (_trayIcon is not null) _trayIcon.Visible = false;
  }

  private void ExitFromTray()
  {
    if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(ExitFromTray); return; }
    // Restoring must come before Close, because RestoreFromTray returns early once _isClosing is
    // set.
    _trayExplicitExit = true;
    RestoreFromTray();
    Close();
  }

  /// <summary>
  /// The icon is hidden before disposal so it leaves the notification area. Every field is nulled,
  /// so repeated calls are harmless.
  /// </summary>
  private void DisposeTrayIcon()
  {
    _trayNotificationAction = null;
    if (_trayIcon is not null)
    {
      _trayIcon.Visible = false;
      _trayIcon.Dispose();
      _trayIcon = null;
    }
    _trayMenu?.Dispose();
    _trayMenu = null;
    _trayOwnedIcon?.Dispose();
    _trayOwnedIcon = null;
  }

  /// <summary>
  /// Hands the dispatcher and the callbacks below to the loopback service; a null result means it
  /// did not start.
  /// </summary>
  private WebCompanionLoopbackService? StartWebCompanion(string token, bool messaging)
    => WebCompanionLoopbackService.TryStartWithToken(Dispatcher, CaptureWebCompanionSnapshot, IsWebCompanionOpenBuffer,
      MarkWebCompanionBufferRead, OpenWebCompanionQuery, RunWebCompanionChannelAction, SendWebCompanionLiteralMessage,
      ReturnWebCompanionFromAway, SetWebCompanionAway, ChangeWebCompanionNick, token, messaging);

  /// <summary>
  /// The running service is always disposed first, so at most one exists. The token, 32 random
  /// bytes as 64 hex characters, is kept unless rotateToken is set or none exists. Returns whether
  /// the new service started; on failure the token stays set.
  /// </summary>
  private bool EnableWebCompanion(bool messaging, bool rotateToken)
  {
    _webCompanion?.Dispose(); _webCompanion = null;
    if (rotateToken || _webCompanionUiToken is null)
      _webCompanionUiToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    _webCompanionUiMessaging = messaging;
    _webCompanion = StartWebCompanion(_webCompanionUiToken, messaging);
    return _webCompanion is not null;
  }

  private void DisableWebCompanion()
  {
    _webCompanion?.Dispose();
    _webCompanion = null;
    // Dropping the token means the next enable generates a new one even without rotateToken.
    _webCompanionUiToken = null;
    _webCompanionUiMessaging = false;
  }

  private void WebCompanionManager_Click(object sender, RoutedEventArgs e)
  {
    // Only one manager window exists at a time; a visible one is just activated.
    if (_webCompanionManager?.IsVisible == true) { _webCompanionManager.Activate(); return; }
    // The manager gets read delegates plus the enable and disable methods, so it always sees
    // current state.
    _webCompanionManager = new WebCompanionManagerWindow(() => _webCompanion is not null, () => _webCompanionUiToken,
      () => _webCompanionUiMessaging, EnableWebCompanion, DisableWebCompanion) { Owner = this };
    _webCompanionManager.Closed += (_, _) => _webCompanionManager = null;
    _webCompanionManager.Show();
  }

  private object[] CaptureWebProtectionEvents()
  {
    // Results are cached for 15 seconds. The timestamp is set before reading, so a failed read,
    // which yields an empty list, is not retried until the period ends.
    if (DateTimeOffset.UtcNow - _webProtectionEventsLastRead >= TimeSpan.FromSeconds(15))
    {
      _webProtectionEventsLastRead = DateTimeOffset.UtcNow;
      try { _webProtectionEvents = ProtectionEventLog.ReadNewest(80).ToArray(); }
      catch { _webProtectionEvents = Array.Empty<ProtectionEvent>(); }
    }
    return _webProtectionEvents.Reverse().Select(e => (object)new { time = e.Timestamp, network = e.Network, channel = e.Channel, category = e.Category, action = e.ActionType, nick = e.Nick }).ToArray();
  }

  /// <summary>
  /// Matches profile and buffer names ordinally and case-sensitively across all networks, retired
  /// ones included.
  /// </summary>
  private bool IsWebCompanionOpenBuffer(string networkName, string bufferName)
    => ViewModel.NetworkGroups.SelectMany(g => g.Networks)
        .Any(n => string.Equals(n.Profile.Name, networkName, StringComparison.Ordinal) && n.Buffers.Any(b => string.Equals(b.Name, bufferName, StringComparison.Ordinal)));

  /// <summary>
  /// Fails unless the nick passes policy and exactly one non-retired network has that exact name.
  /// That network must be connected, and the nick must be neither a known server identity nor its
  /// own current nick, compared case-insensitively.
  /// </summary>
  private bool OpenWebCompanionQuery(string networkName, string nick)
  {
    if (!WebCompanionQueryPolicy.IsSafeNick(nick)) return false;
    var matches = ViewModel.NetworkGroups.SelectMany(g => g.Networks)
      .Where(n => !n.IsRetired && string.Equals(n.Profile.Name, networkName, StringComparison.Ordinal)).Take(2).ToArray();
    if (matches.Length != 1) return false;
    var network = matches[0];
    if (network.State != TorreTia.Core.ConnectionState.Connected || network.IsKnownServerIdentity(nick) || string.Equals(network.Client.CurrentNick, nick, StringComparison.OrdinalIgnoreCase)) return false;
    // Reuse any existing same-named query buffer; otherwise cap the number of query buffers per network.
    var existing = network.Buffers.Where(b => string.Equals(b.Name, nick, StringComparison.OrdinalIgnoreCase)).ToArray();
    // Any same-named buffer that is not a live query, such as a channel, blocks the open.
    if (existing.Any(b => b.Kind != BufferKind.Query || !network.OwnsLiveBuffer(b))) return false;
    // The 512-query cap applies only when a new buffer would be created.
    if (existing.Length == 0 && network.Buffers.Count(b => b.Kind == BufferKind.Query) >= 512) return false;
    var buffer = network.GetOrCreateBuffer(nick, BufferKind.Query);
    // The returned buffer is re-checked in case the call yields a buffer of another kind.
    return network.OwnsLiveBuffer(buffer) && buffer.Kind == BufferKind.Query;
  }
}
