/*
 * Shows a compact, periodically refreshed status summary for one channel buffer. It covers the
 * name, user count, modes, lag, TLS, away state, unread and mention totals for other buffers,
 * topic, recent activity and connection details. A DispatcherTimer drives Refresh, which hashes
 * every displayed input and rewrites the text blocks only when that signature changes or a forced
 * refresh is requested. Window events tune the timer: one second while active, five after
 * deactivation, and stopped while minimized. After Closed, a shared _isClosed flag makes every
 * handler a no-op, and when the buffer raises Retired the window closes itself through its
 * dispatcher.
 */
using System.Windows;
using System.Windows.Threading;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;

namespace TorreTia.App.Views;

public partial class ChannelMiniDashboardWindow : Window
{
    private readonly MainViewModel _main;
    private readonly BufferViewModel _buffer;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Null until the first Refresh, so the first comparison never matches and the first call
    /// always paints.
    /// </summary>
    private int? _lastRefreshSignature;
    /// <summary>
    /// Set only by the Closed handler and checked first by every other handler and by Refresh, so
    /// no timer restart or repaint happens after close.
    /// </summary>
    private bool _isClosed;

    public ChannelMiniDashboardWindow(MainViewModel main, BufferViewModel buffer)
    {
        InitializeComponent();
        _main = main;
        _buffer = buffer;
        _buffer.Retired += Buffer_Retired;
        // Unsubscribing on close stops the buffer's event from keeping a reference to this closed
        // window.
        Closed += (_, _) => _buffer.Retired -= Buffer_Retired;
        WindowPlacementService.Attach(this, "ChannelMiniDashboard");
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Refresh cadence backs off when inactive/minimized but keeps near-live feedback when focused.
        Activated += (_, _) =>
        {
            if (_isClosed)
                return;
            _timer.Interval = TimeSpan.FromSeconds(1);
            // Activation can arrive before Loaded; the timer is started here only once loaded and
            // not minimized, leaving the first start to the Loaded handler.
            if (IsLoaded && WindowState != WindowState.Minimized)
                _timer.Start();
        };
        Deactivated += (_, _) =>
        {
            if (_isClosed)
                return;
            // Deactivation only slows the timer; it keeps ticking every five seconds.
            _timer.Interval = TimeSpan.FromSeconds(5);
        };
        _timer.Tick += (_, _) =>
        {
            if (!_isClosed && WindowState != WindowState.Minimized)
                Refresh();
        };
        StateChanged += (_, _) =>
        {
            if (_isClosed)
                return;
            if (WindowState == WindowState.Minimized)
                _timer.Stop();
            else
            {
                _timer.Start();
                // Forcing bypasses the signature check, so restoring from minimized always
                // repaints even if no input changed.
                Refresh(force: true);
            }
        };
        Closed += (_, _) =>
        {
            _isClosed = true;
            _timer.Stop();
        };
        Loaded += (_, _) =>
        {
            if (_isClosed)
                return;
            Refresh();
            _timer.Start();
        };
    }

    private void Refresh(bool force = false)
    {
        if (_isClosed)
            return;

        var network = _buffer.Network;
        var client = network.Client;
        var unread = 0;
        var mentions = 0;
        // Counts buffers across all groups and networks except this one. For example, three other
        // buffers with unread lines, one of them mentioned, gives unread 3 and mentions 1, shown
        // as "3 · @1".
        foreach (var group in _main.NetworkGroups)
        foreach (var net in group.Networks)
        foreach (var item in net.Buffers)
        {
            if (ReferenceEquals(item, _buffer))
                continue;
            if (item.HasUnread)
                unread++;
            if (item.IsMentioned)
                mentions++;
        }

        // Skip expensive/static status formatting when the visible channel state is unchanged.
        // This keeps the secondary dashboard from constantly repainting when IRC traffic is idle.
        var hash = new HashCode();
        hash.Add(_buffer.Name, StringComparer.Ordinal);
        hash.Add(client.NetworkName, StringComparer.Ordinal);
        hash.Add(network.Profile.Name, StringComparer.Ordinal);
        hash.Add(_buffer.Users.Count);
        hash.Add(_buffer.ModesDisplay, StringComparer.Ordinal);
        hash.Add(network.LastLag);
        hash.Add(network.Profile.UseTls);
        hash.Add(StatusProfileService.Current.Name, StringComparer.Ordinal);
        hash.Add(network.IsSelfAway);
        hash.Add(unread);
        hash.Add(mentions);
        hash.Add(_buffer.Topic, StringComparer.Ordinal);
        hash.Add(_buffer.TypingText, StringComparer.Ordinal);
        hash.Add(_buffer.RecentMovementText, StringComparer.Ordinal);
        hash.Add(_buffer.RecentProtectionText, StringComparer.Ordinal);
        hash.Add(client.CurrentServerName, StringComparer.Ordinal);
        hash.Add(network.Profile.Host, StringComparer.Ordinal);
        hash.Add(network.ReconnectCount);
        hash.Add(client.CurrentNick, StringComparer.Ordinal);
        var signature = hash.ToHashCode();
        // Unforced calls return here when the combined hash of every displayed input equals the
        // last painted one.
        if (!force && _lastRefreshSignature == signature)
            return;
        _lastRefreshSignature = signature;

        HeadingText.Text = _buffer.Name;
        SubtitleText.Text = $"{(client.NetworkName ?? network.Profile.Name)} · channel snapshot updates every second";
        UsersText.Text = _buffer.Users.Count.ToString();
        ModesText.Text = string.IsNullOrWhiteSpace(_buffer.ModesDisplay) ? "—" : _buffer.ModesDisplay;
        // Lag is rounded to whole milliseconds and clamped at zero, so 12.6 ms shows as "13 ms". A
        // null lag shows a dash.
        LatencyText.Text = network.LastLag is null ? "—" : $"{Math.Max(0, (int)Math.Round(network.LastLag.Value.TotalMilliseconds))} ms";
        SecurityText.Text = network.Profile.UseTls ? "TLS" : "Plain";
        var profile = StatusProfileService.Current.Name;
        ProfileText.Text = network.IsSelfAway ? $"{profile} · Away" : profile;
        UnreadText.Text = mentions > 0 ? $"{unread} · @{mentions}" : unread.ToString();
        TopicText.Text = string.IsNullOrWhiteSpace(_buffer.Topic) ? "No topic is currently set." : _buffer.Topic;
        var activity = new List<string>();
        if (!string.IsNullOrWhiteSpace(_buffer.TypingText))
            activity.Add(_buffer.TypingText);
        if (!string.IsNullOrWhiteSpace(_buffer.RecentMovementText))
            activity.Add(_buffer.RecentMovementText);
        if (!string.IsNullOrWhiteSpace(_buffer.RecentProtectionText))
            activity.Add(_buffer.RecentProtectionText);
        // Non-blank lines keep the order typing, movement, protection, and each sits on its own
        // line.
        ActivityText.Text = activity.Count == 0 ? "Quiet right now." : string.Join("\n", activity);
        // Falls back to the profile's host when the client reports no current server name.
        var server = string.IsNullOrWhiteSpace(client.CurrentServerName) ? network.Profile.Host : client.CurrentServerName;
        ConnectionText.Text = $"Server: {server}\nReconnects: {network.ReconnectCount}\nNick: {client.CurrentNick}";
    }

    /// <summary>
    /// Info, protection and evidence windows open modally, owned by this window; the timeline opens
    /// modeless.
    /// </summary>
    private void Info_Click(object sender, RoutedEventArgs e) => new ChannelInfoWindow(_buffer) { Owner = this }.ShowDialog();
    private void Protection_Click(object sender, RoutedEventArgs e) => new ChannelProtectionWindow(_buffer.Name) { Owner = this }.ShowDialog();
    private void Evidence_Click(object sender, RoutedEventArgs e) => new ProtectionEvidenceWindow(_buffer.Name) { Owner = this }.ShowDialog();
    private void Timeline_Click(object sender, RoutedEventArgs e) => new ActivityTimelineWindow(_buffer) { Owner = this }.Show();
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    private void Buffer_Retired(object? sender, EventArgs e)
    {
        // Nothing is queued once the dispatcher is shutting down. Otherwise BeginInvoke queues
        // Close on this window's dispatcher instead of closing inside the Retired handler.
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            return;
        Dispatcher.BeginInvoke(Close);
    }
}
