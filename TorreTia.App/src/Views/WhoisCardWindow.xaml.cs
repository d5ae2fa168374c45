/*
 * Shows a live WHOIS card for one nick on one network and ties it to the session generation
 * captured at construction, so replies and refreshes from a later reconnect are ignored. Loading
 * sends a request and then waits eight seconds for a reply. Replies arrive through
 * WhoisInfoUpdated, are matched to the nick without regard to case, marshalled to the dispatcher,
 * stored in _info and drawn by Render. A state change that leaves the captured session ends any
 * pending refresh and explains why on the status line. A fifteen-second timer redraws the user's
 * local time and birthday notes while the window is not minimized, and closing detaches the
 * network and timer handlers and cancels the pending timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Threading;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;
using TorreTia.Core;

namespace TorreTia.App.Views;

public partial class WhoisCardWindow : Window
{
    private readonly NetworkViewModel _network;
    private readonly string _nick;
    /// <summary>
    /// Every network callback and every resumed await compares the live session against this value
    /// and drops its work once the session is no longer current.
    /// </summary>
    private readonly long _sessionGeneration;
    private WhoisInfo? _info;
    /// <summary>
    /// True while a request is outstanding, so a second refresh returns at once until a reply, the
    /// timeout, a failure or a session change clears it.
    /// </summary>
    private bool _pending;
    private bool _closed;
    private CancellationTokenSource? _refreshTimeoutCts;
    /// <summary>
    /// Raised for each new request and on session loss, so an older RefreshWhoisAsync that resumes
    /// after an await sees a mismatch and leaves the status text alone.
    /// </summary>
    private int _refreshVersion;
    private readonly DispatcherTimer _localTimeTimer = new() { Interval = TimeSpan.FromSeconds(15) };

    public WhoisCardWindow(NetworkViewModel network, string nick)
    {
        _network = network;
        _nick = nick;
        _sessionGeneration = network.CaptureLiveSessionGeneration();
        _localTimeTimer.Tick += LocalTimeTimer_Tick;
        InitializeComponent();
        _network.Retired += Network_Retired;
        WindowPlacementService.Attach(this, "WhoisCard");
        Title = "WHOIS - " + nick;
        HeadingText.Text = nick;
        SubtitleText.Text = network.Profile.Name + " · live WHOIS information";
        _network.WhoisInfoUpdated += Network_WhoisInfoUpdated;
        _network.PropertyChanged += Network_PropertyChanged;
        // _closed is set first, so callbacks already queued on the dispatcher return without
        // touching the window.
        Closed += (_, _) =>
        {
            _closed = true;
            _network.Retired -= Network_Retired;
            // Cancelling ends the eight-second delay in a running RefreshWhoisAsync, which then
            // exits quietly through its cancellation catch.
            _refreshTimeoutCts?.Cancel();
            _refreshTimeoutCts = null;
            _localTimeTimer.Stop();
            _localTimeTimer.Tick -= LocalTimeTimer_Tick;
            _network.WhoisInfoUpdated -= Network_WhoisInfoUpdated;
            _network.PropertyChanged -= Network_PropertyChanged;
        };
        // The timer and the first request start only once the window has loaded, and the refresh
        // task is passed to TaskReliability.Observe instead of being awaited.
        Loaded += (_, _) => { _localTimeTimer.Start(); TaskReliability.Observe(RefreshWhoisAsync(), "WHOIS card initial refresh"); };
        // With no WHOIS data yet, this first pass fills every section with the waiting
        // placeholders.
        Render();
        StateChanged += (_, _) =>
        {
            if (_closed) return;
            // The timer stops while minimized; restoring restarts it and re-renders at once so the
            // shown local time is not up to fifteen seconds stale.
            if (WindowState == WindowState.Minimized) _localTimeTimer.Stop();
            else { _localTimeTimer.Start(); Render(); }
        };
    }


    private void LocalTimeTimer_Tick(object? sender, EventArgs e)
    {
        if (_closed || WindowState == WindowState.Minimized) return;
        RefreshLocalTime();
    }

    private void Network_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(NetworkViewModel.State) || _closed) return;
        // Still connected on the captured session means nothing changed for this card; a reconnect
        // yields a new generation and falls through.
        if (_network.State == ConnectionState.Connected && _network.IsLiveSessionCurrent(_sessionGeneration)) return;
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
        Dispatcher.BeginInvoke(() =>
        {
            // The state is checked again on the UI thread because it may have changed between
            // posting and running.
            if (_closed || (_network.State == ConnectionState.Connected && _network.IsLiveSessionCurrent(_sessionGeneration))) return;
            // Raising the version and cancelling the timeout stops an in-flight refresh from later
            // overwriting this message.
            _refreshVersion++;
            _refreshTimeoutCts?.Cancel();
            _pending = false;
            RefreshStatusText.Text = _network.State == ConnectionState.Connected
                ? "IRC reconnected; this WHOIS card belongs to the previous session. Reopen it for fresh information."
                : "Network disconnected; showing the most recent available information.";
        });
    }

    private void Network_WhoisInfoUpdated(WhoisInfo info)
    {
        // For example, a reply for "alice" updates a card opened for "Alice".
        if (!info.Nick.Equals(_nick, StringComparison.OrdinalIgnoreCase)) return;
        // These cheap checks run before posting, so no dispatcher work is queued for a closed card
        // or a stale session.
        if (_closed || !_network.IsLiveSessionCurrent(_sessionGeneration) || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
        Dispatcher.BeginInvoke(() =>
        {
            if (_closed || !_network.IsLiveSessionCurrent(_sessionGeneration)) return;
            // The reply has arrived, so cancelling ends the timeout wait in RefreshWhoisAsync
            // before it can report a timeout.
            _refreshTimeoutCts?.Cancel();
            _info = info;
            _pending = false;
            RefreshStatusText.Text = $"WHOIS refreshed at {DateTime.Now:t}.";
            Render();
        });
    }

    private async Task RefreshWhoisAsync()
    {
        // No request is sent once disconnected or after a reconnect; the card keeps its last
        // result and the text says why.
        if (_network.State != ConnectionState.Connected || !_network.IsLiveSessionCurrent(_sessionGeneration))
        {
            _pending = false;
            RefreshStatusText.Text = _network.State == ConnectionState.Connected
                ? "IRC reconnected; reopen this WHOIS card to request fresh information."
                : "Network disconnected; showing the most recent WHOIS information.";
            return;
        }
        if (_pending) return;
        _pending = true;
        // This call's version is captured so that later checks can tell whether a newer request or
        // a session loss has superseded it.
        int refreshVersion = ++_refreshVersion;
        RefreshStatusText.Text = "Requesting WHOIS from the IRC server…";
        // Any earlier timeout source is cancelled before this call takes its place in
        // _refreshTimeoutCts.
        _refreshTimeoutCts?.Cancel();
        var timeoutCts = new CancellationTokenSource();
        _refreshTimeoutCts = timeoutCts;
        var timeoutToken = timeoutCts.Token;
        try
        {
            await _network.RequestUserHistoryWhoisAsync(_nick);
            // After the send, the call stops if the window closed, the session changed or a newer
            // version took over.
            if (_closed || !_network.IsLiveSessionCurrent(_sessionGeneration) || refreshVersion != _refreshVersion) return;
            // A reply or a close cancels this token, which throws OperationCanceledException into
            // the quiet catch below.
            await Task.Delay(TimeSpan.FromSeconds(8), timeoutToken);
            // A timeout is reported only when the request is still pending and is still the latest
            // one.
            if (_closed || timeoutToken.IsCancellationRequested || !_network.IsLiveSessionCurrent(_sessionGeneration) || !_pending || refreshVersion != _refreshVersion) return;
            _pending = false;
            RefreshStatusText.Text = _info == null
                ? "WHOIS did not return before the timeout."
                : "WHOIS refresh timed out; showing the most recent result.";
        }
        catch (OperationCanceledException) when (timeoutToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // The failure is always logged, but it is shown only while this request is still the
            // current one.
            ErrorLogService.Write("WHOIS card refresh", ex);
            if (_closed || !_network.IsLiveSessionCurrent(_sessionGeneration) || refreshVersion != _refreshVersion) return;
            _pending = false;
            RefreshStatusText.Text = "Could not request WHOIS: " + ex.Message;
        }
        finally
        {
            // The field is cleared only if it still points at this source, since a newer refresh
            // may already have replaced it.
            if (ReferenceEquals(_refreshTimeoutCts, timeoutCts)) _refreshTimeoutCts = null;
            timeoutCts.Dispose();
        }
    }

    private void RefreshLocalTime()
    {
        // Notes are keyed by the network profile's host together with the nick.
        string? localTime = UserNotesService.Instance.GetLocalTimeDisplay(_network.Profile.Host, _nick);
        LocalTimeText.Text = localTime ?? "Not set";
        BirthdayText.Text = "Birthday: " + (UserNotesService.Instance.GetBirthdayDisplay(_network.Profile.Host, _nick) ?? "Not set");
    }

    private void Render()
    {
        RefreshLocalTime();
        if (_info == null)
        {
            IdentityText.Text = "Nick: " + _nick + "\nWaiting for WHOIS…";
            StatusText.Text = "Waiting for WHOIS…";
            ConnectionText.Text = "Waiting for WHOIS…";
            ChannelsText.Text = "Waiting for WHOIS…";
            ExtraBorder.Visibility = Visibility.Collapsed;
            return;
        }

        var info = _info;
        var identity = new List<string> { "Nick: " + info.Nick };
        if (!string.IsNullOrWhiteSpace(info.User)) identity.Add("Ident: " + info.User);
        if (!string.IsNullOrWhiteSpace(info.Host)) identity.Add("Host: " + info.Host);
        // The ident@host mask appears only when both parts are present.
        if (!string.IsNullOrWhiteSpace(info.User) && !string.IsNullOrWhiteSpace(info.Host)) identity.Add($"Host mask: {info.User}@{info.Host}");
        if (!string.IsNullOrWhiteSpace(info.RealName)) identity.Add("Real name: " + info.RealName);
        // This line is added unconditionally, with its text left to WhoisDisplayFormatter.
        identity.Add(WhoisDisplayFormatter.FormatRealHostIpLine(info));
        if (!string.IsNullOrWhiteSpace(info.ApproximateLocation))
            identity.Add($"Location: {info.ApproximateLocation} (approximate, {info.ApproximateLocationConfidence ?? "unknown"} confidence; {info.ApproximateLocationSource ?? "best available host/IP"})");
        IdentityText.Text = string.Join("\n", identity);

        var status = new List<string>();
        if (!string.IsNullOrWhiteSpace(info.Account)) status.Add("NickServ account: " + info.Account);
        if (!string.IsNullOrWhiteSpace(info.RegisteredNickText)) status.Add("Registered nick: " + Clean(info.RegisteredNickText));
        if (!string.IsNullOrWhiteSpace(info.OperatorText)) status.Add("IRC operator: " + Clean(info.OperatorText));
        if (!string.IsNullOrWhiteSpace(info.SpecialText)) status.Add("Special status: " + Clean(info.SpecialText));
        if (!string.IsNullOrWhiteSpace(info.SquelchText)) status.Add("Restriction: " + Clean(info.SquelchText));
        if (!string.IsNullOrWhiteSpace(info.ModesText)) status.Add("User modes: " + info.ModesText);
        // The TLS line is added whether or not the server reported it, showing "not reported" when
        // IsSecure is false.
        status.Add("Secure/TLS: " + (info.IsSecure ? "Yes" : "not reported"));
        StatusText.Text = status.Count > 0 ? string.Join("\n", status) : "No account or special status was reported by the network.";

        var connection = new List<string>();
        if (!string.IsNullOrWhiteSpace(info.Server))
        {
            string server = string.IsNullOrWhiteSpace(info.ServerInfo) ? info.Server! : info.Server + " (" + info.ServerInfo + ")";
            connection.Add("Server: " + server);
        }
        // Sign-on time is converted to the application's effective time zone and shown in the
        // short "g" date-and-time format.
        if (info.SignOnTime is { } t) connection.Add($"Signed on: {TimeZoneInfo.ConvertTime(t, AppSettings.Instance.EffectiveTimeZone):g}");
        if (info.IdleSeconds is { } idle) connection.Add("Idle: " + FormatIdle(idle));
        ConnectionText.Text = connection.Count > 0 ? string.Join("\n", connection) : "No connection timing/server details were reported.";

        ChannelsText.Text = info.Channels.Count > 0
            ? string.Join(" ", info.Channels)
            : "No channels were reported by WHOIS.";

        // Blank extra lines are dropped, and the box is hidden when none remain.
        var extra = info.ExtraLines.Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
        ExtraBorder.Visibility = extra.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        ExtraText.Text = string.Join("\n", extra);
    }

    private string BuildCopyText()
    {
        var text = new System.Text.StringBuilder();
        // The copy is built from the rendered text blocks, so it matches what is on screen,
        // including any waiting placeholders.
        text.AppendLine($"WHOIS - {_nick} ({_network.Profile.Name})");
        text.AppendLine();
        text.AppendLine("Identity");
        text.AppendLine(IdentityText.Text);
        text.AppendLine();
        text.AppendLine("Account & status");
        text.AppendLine(StatusText.Text);
        text.AppendLine();
        text.AppendLine("Connection");
        text.AppendLine(ConnectionText.Text);
        text.AppendLine();
        text.AppendLine("Channels");
        text.AppendLine(ChannelsText.Text);
        if (ExtraBorder.Visibility == Visibility.Visible)
        {
            text.AppendLine();
            text.AppendLine("Network-specific WHOIS information");
            text.AppendLine(ExtraText.Text);
        }
        // TrimEnd removes the newline left by the final AppendLine.
        return text.ToString().TrimEnd();
    }

    /// <summary>
    /// For example, "  -- is a registered nick " becomes "is a registered nick": trimmed, all
    /// leading hyphens removed, then trimmed again.
    /// </summary>
    private static string Clean(string text) => text.Trim().TrimStart('-').Trim();

    /// <summary>
    /// Negative input is clamped to zero, and only the two largest units are shown: 90061 gives "1d
    /// 1h 1m", 3725 gives "1h 2m", 125 gives "2m 5s" and 42 gives "42s".
    /// </summary>
    private static string FormatIdle(int seconds)
    {
        var t = TimeSpan.FromSeconds(Math.Max(0, seconds));
        if (t.TotalDays >= 1) return $"{(int)t.TotalDays}d {t.Hours}h {t.Minutes}m";
        if (t.TotalHours >= 1) return $"{(int)t.TotalHours}h {t.Minutes}m";
        if (t.TotalMinutes >= 1) return $"{(int)t.TotalMinutes}m {t.Seconds}s";
        return $"{t.Seconds}s";
    }

    /// <summary>
    /// A manual refresh takes the same path as the first one, so it does nothing while a request is
    /// already pending.
    /// </summary>
    private void Refresh_Click(object sender, RoutedEventArgs e) => TaskReliability.Observe(RefreshWhoisAsync(), "WHOIS card manual refresh");

    private void SetLocalTime_Click(object sender, RoutedEventArgs e)
    {
        var window = new UserNoteWindow(_network.Profile.Host, _nick, _network)
        {
            Owner = this
        };
        window.ShowDialog();
        // Local time and birthday are reloaded after the dialog closes, since the note may have
        // been edited.
        RefreshLocalTime();
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A failure is logged, noted on the status line and shown in a warning box instead of
            // propagating.
            ClipboardReliability.SetText(BuildCopyText());
            RefreshStatusText.Text = "WHOIS details copied to the clipboard.";
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("WHOIS card copy", ex);
            RefreshStatusText.Text = "Could not copy WHOIS details.";
            MessageBox.Show(this, "TorreTia could not copy the WHOIS details.\n\n" + ex.Message,
                "Copy WHOIS Details", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Network_Retired(object? sender, EventArgs e)
    {
        // Close is posted to the dispatcher instead of being called here, and it is skipped once
        // the dispatcher is shutting down.
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
        Dispatcher.BeginInvoke(Close);
    }
}
