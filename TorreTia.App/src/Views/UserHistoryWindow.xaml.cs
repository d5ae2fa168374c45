/*
 * Shows a card for one nick on one IRC network. It combines live WHOIS and channel-roster data, a
 * public DNS fallback for the visible host, saved notes and trust records, moderation and
 * protection evidence, and an activity log that can be filtered and paged. The constructor records
 * the live session generation. Each asynchronous path (the WHOIS watchdog, the DNS lookup and
 * every dispatched event handler) checks that generation, the closed flag and a version counter
 * before it writes fields or UI, so results from an older session or a superseded request are
 * dropped. Network and notes events are sent through the Dispatcher and end in RefreshView.
 * RefreshView rebuilds every section from the current fields and services, then passes the
 * activity rows to ApplyActivityFilter.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;
using TorreTia.Core;
using TorreTia.PluginApi;

namespace TorreTia.App.Views;

public partial class UserHistoryWindow : Window
{
    private readonly NetworkViewModel _network;
    private readonly string _nick;
    /// <summary>
    /// The live session generation recorded at construction. Every later IsLiveSessionCurrent check
    /// compares against it, so once the network reconnects this card stops taking live data and
    /// tells the user to reopen it.
    /// </summary>
    private readonly long _windowSessionGeneration;
    /// <summary>
    /// The latest WHOIS reply for this nick from the current session. RefreshView prefers its host,
    /// user and account over the channel roster, and it stays null until a reply arrives.
    /// </summary>
    private WhoisInfo? _liveWhois;
    /// <summary>
    /// True while a WHOIS request and its watchdog are running. RefreshWhoisAsync refuses to start
    /// a second request while this is set. The WHOIS handler, the reconnect handler and the early
    /// exits clear it.
    /// </summary>
    private bool _whoisPending;
    private string? _dnsHost;
    private string? _dnsIp;
    /// <summary>
    /// Lookup version for the DNS fallback. It is incremented when a lookup starts, when IRC
    /// supplies a real IP and when the window closes. A lookup whose captured version no longer
    /// matches discards its result.
    /// </summary>
    private int _dnsVersion;
    private string? _currentUserHost;
    private string? _currentIdent;
    private string? _currentHost;
    private string? _currentAccount;
    /// <summary>
    /// Preferences file under the roaming application data folder. It holds a JSON array of the
    /// section names the user has hidden.
    /// </summary>
    private static readonly string CardPreferencesPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorreTia", "user-card-sections.json");
    /// <summary>
    /// Element names of the sections the user can hide. Each one is looked up with FindName, so a
    /// name must match an x:Name in the XAML, and each needs an entry in SectionLabels or the
    /// customize dialog throws on the lookup.
    /// </summary>
    private static readonly string[] CustomizableSections = ["OverviewSection", "NickWatchSection", "IdentitySection", "WhoisSection", "LocalTimeSection", "AliasesSection", "ModerationSection", "ModerationHistorySection", "NicknameActivitySection", "PreviousHostsSection", "ChannelsSection", "NotesSection", "HistorySection"];
    private static readonly Dictionary<string, string> SectionLabels = new() { ["OverviewSection"] = "Quick status", ["NickWatchSection"] = "Nick Watch", ["IdentitySection"] = "Current identity", ["WhoisSection"] = "Live IRC / WHOIS", ["LocalTimeSection"] = "Local time and birthday", ["AliasesSection"] = "Known aliases", ["ModerationSection"] = "Repeat offender intelligence", ["ModerationHistorySection"] = "Moderation history", ["NicknameActivitySection"] = "Nickname activity", ["PreviousHostsSection"] = "Previously observed hosts", ["ChannelsSection"] = "Shared channels", ["NotesSection"] = "Private notes", ["HistorySection"] = "Recent observed activity" };
    /// <summary>
    /// An instance field initializer, so every new card reads the preferences file again. A layout
    /// saved in one card reaches other cards only when they are opened.
    /// </summary>
    private HashSet<string> _hiddenSections = LoadHiddenSections();
    /// <summary>
    /// The text shown for the DNS fallback. The exact value "Not checked" is compared in
    /// RefreshView to decide whether the DNS row appears at all, so both places must use the same
    /// text.
    /// </summary>
    private string _dnsResult = "Not checked";
    /// <summary>
    /// Cancels the pending eight-second WHOIS watchdog. An arriving WHOIS reply, a reconnect, a
    /// newer refresh or closing the window cancels it.
    /// </summary>
    private CancellationTokenSource? _whoisTimeoutCts;
    /// <summary>
    /// Incremented for each WHOIS refresh and on reconnect. A watchdog that wakes with an older
    /// version leaves the status text alone.
    /// </summary>
    private int _whoisRefreshVersion;
    private bool _isClosed;
    /// <summary>
    /// The alias-tracker identity key and sorted alias list from the last RefreshView.
    /// AliasDetails_Click uses them to open the detail window without recomputing them.
    /// </summary>
    private string _currentAliasIdentity = "";
    private List<string> _currentAliases = [];
    /// <summary>
    /// The activity list shows 120 rows per page. ActivityHistoryLimit caps both the rows read from
    /// history and the Load more total.
    /// </summary>
    private const int ActivityPageSize = 120;
    private const int ActivityHistoryLimit = 5000;
    private int _activityVisibleLimit = ActivityPageSize;
    /// <summary>
    /// Every activity row loaded by the last RefreshView, newest first, before the kind filter or
    /// search text is applied.
    /// </summary>
    private List<UserActivityRow> _allActivityRows = [];
    private readonly System.Windows.Threading.DispatcherTimer _localTimeTimer;

    public UserHistoryWindow(NetworkViewModel network, string nick)
    {
        _network = network;
        _nick = nick;
        _windowSessionGeneration = network.CaptureLiveSessionGeneration();
        // Refreshes only the local time and birthday lines every 15 seconds. The timer is stopped
        // while the window is minimized or closed.
        _localTimeTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _localTimeTimer.Tick += LocalTimeTimer_Tick;
        // InitializeComponent must run before anything that touches named elements.
        // ApplyCardPreferences and RefreshView below both rely on it.
        InitializeComponent();
        _network.Retired += Network_Retired;
        WindowPlacementService.Attach(this, "UserHistory");
        Title = "User Card - " + nick;
        UserNotesService.Instance.NotesChanged += NotesChanged;
        _network.WhoisInfoUpdated += Network_WhoisInfoUpdated;
        _network.PropertyChanged += Network_PropertyChanged;
        // Undoes every subscription made here. The network and notes service outlive the window,
        // and without this they would keep calling into it after it closes. The closed flag and
        // the DNS version bump make any in-flight lookup or dispatched callback return without
        // touching the UI.
        Closed += (_, _) =>
        {
            _isClosed = true; _dnsVersion++;
            _network.Retired -= Network_Retired;
            _whoisTimeoutCts?.Cancel();
            _whoisTimeoutCts = null;
            _localTimeTimer.Stop();
            _localTimeTimer.Tick -= LocalTimeTimer_Tick;
            UserNotesService.Instance.NotesChanged -= NotesChanged;
            _network.WhoisInfoUpdated -= Network_WhoisInfoUpdated;
            _network.PropertyChanged -= Network_PropertyChanged;
        };
        ApplyCardPreferences();
        RefreshView();
        // Minimizing pauses the clock timer. Restoring restarts it and rebuilds the whole view,
        // because updates may have been skipped while the window was hidden.
        StateChanged += (_, _) =>
        {
            if (_isClosed)
                return;
            if (WindowState == WindowState.Minimized)
            {
                _localTimeTimer.Stop();
                return;
            }
            _localTimeTimer.Start();
            RefreshView();
        };
        // The first WHOIS and the timer start only once the window is loaded, so the status text
        // they write already exists on screen.
        Loaded += (_, _) =>
        {
            _localTimeTimer.Start();
            TaskReliability.Observe(RefreshWhoisAsync(), "User History initial WHOIS");
        };
    }

    /// <summary>
    /// Each jump button stores the x:Name of its target section in Tag. A button without a string
    /// Tag, or with a name that does not resolve, does nothing.
    /// </summary>
    private void JumpSection_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string target }) return;
        if (FindName(target) is not FrameworkElement section) return;
        section.BringIntoView();
    }

    /// <summary>
    /// Returns the hidden-section names using ordinal comparison. A missing file, a JSON null or
    /// any read or parse error all give an empty set, so every section is shown.
    /// </summary>
    private static HashSet<string> LoadHiddenSections()
    {
        try
        {
            if (File.Exists(CardPreferencesPath))
                return new(System.Text.Json.JsonSerializer.Deserialize<string[]>(File.ReadAllText(CardPreferencesPath)) ?? [], StringComparer.Ordinal);
        }
        catch (Exception)
        {
            // Invalid layout preferences should not prevent the card from opening.
        }
        return new(StringComparer.Ordinal);
    }

    /// <summary>
    /// A section is collapsed only when its name is in the hidden set. Names in the file that match
    /// no customizable element are ignored.
    /// </summary>
    private void ApplyCardPreferences()
    {
        foreach (var name in CustomizableSections)
            if (FindName(name) is FrameworkElement section)
                section.Visibility = _hiddenSections.Contains(name) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Builds a modal dialog in code with one checkbox per customizable section; a checked box
    /// means the section is visible. Save writes the unchecked names as the hidden list.
    /// </summary>
    private void CustomizeCard_Click(object sender, RoutedEventArgs e)
    {
        var win = new Window { Title = "Customize User Card", Owner = this, Width = 410, Height = 620, MinWidth = 350, MinHeight = 460, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = (Brush)FindResource("AppBackground"), Foreground = (Brush)FindResource("AppForeground") };
        var root = new DockPanel { Margin = new Thickness(18) };
        var footer = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        var choices = new Dictionary<string, CheckBox>();
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = "Show these sections in all User Cards:", Margin = new Thickness(0, 0, 0, 12) });
        foreach (var section in CustomizableSections)
        {
            var box = new CheckBox { Content = SectionLabels[section], IsChecked = !_hiddenSections.Contains(section), Margin = new Thickness(0, 0, 0, 10) };
            choices[section] = box;
            panel.Children.Add(box);
        }
        var cancel = new Button { Content = "Cancel", MinWidth = 85, Margin = new Thickness(0, 0, 8, 0) };
        cancel.Click += (_, _) => win.Close();
        var save = new Button { Content = "Save layout", MinWidth = 105 };
        save.Click += (_, _) =>
        {
            // Unchecked boxes become the hidden list. A null IsChecked counts as unchecked.
            var selected = choices.Where(pair => !pair.Value.IsChecked.GetValueOrDefault()).Select(pair => pair.Key).ToArray();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CardPreferencesPath)!);
                // Writes to a temporary file and then moves it over the real file with overwrite.
                // The old file is replaced in one step, and a failed write leaves it in place. The
                // in-memory set changes only after the move succeeds.
                var temporary = CardPreferencesPath + ".tmp";
                File.WriteAllText(temporary, System.Text.Json.JsonSerializer.Serialize(selected));
                File.Move(temporary, CardPreferencesPath, true);
                _hiddenSections = new(selected, StringComparer.Ordinal);
                ApplyCardPreferences();
                ActionStatusText.Text = "User Card layout saved.";
                win.Close();
            }
            catch (Exception ex)
            {
                // On failure the dialog stays open and the previous layout stays applied, so the
                // user can retry or cancel.
                MessageBox.Show(win, "Could not save User Card layout.\n\n" + ex.Message, "User Card", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        };
        footer.Children.Add(cancel);
        footer.Children.Add(save);
        root.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        win.Content = root;
        win.ShowDialog();
    }

    /// <summary>
    /// Copies the whole real host/IP text the formatter produces from the WHOIS reply.
    /// CopyRealIp_Click below takes out just the address.
    /// </summary>
    private void CopyRealHost_Click(object sender, RoutedEventArgs e) => CopyIdentityValue(_liveWhois is null ? null : WhoisDisplayFormatter.GetRealHostIp(_liveWhois));

    /// <summary>
    /// Splits the formatter's real host/IP text on spaces, brackets, parentheses, commas and
    /// semicolons, then copies the first piece that parses as IPv4 or IPv6. With no WHOIS reply, or
    /// no such piece, it copies nothing and shows the "not available" status.
    /// </summary>
    private void CopyRealIp_Click(object sender, RoutedEventArgs e)
    {
        if (_liveWhois is null)
        {
            CopyIdentityValue(null);
            return;
        }
        var raw = WhoisDisplayFormatter.GetRealHostIp(_liveWhois) ?? "";
        string? ip = null;
        foreach (var part in raw.Split([' ', '[', ']', '(', ')', ',', ';'], StringSplitOptions.RemoveEmptyEntries))
        {
            if (!IPAddress.TryParse(part.Trim(), out var address))
                continue;
            if (address.AddressFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6)
            {
                ip = address.ToString();
                break;
            }
        }
        CopyIdentityValue(ip);
    }

    private void CopyDnsIp_Click(object sender, RoutedEventArgs e) => CopyIdentityValue(_dnsIp);

    /// <summary>
    /// Resolves the host the IRC server shows for the user, as a fallback when WHOIS gives no real
    /// IP. The version taken on entry is checked after the await, so a newer lookup, a real IP
    /// reported by IRC or closing the window all cause this result to be dropped.
    /// </summary>
    private async Task ResolveVisibleHostAsync(string visibleHost)
    {
        var version = ++_dnsVersion;
        _dnsIp = null;
        _dnsHost = visibleHost;
        // Hosts that fail the DNS-name check are never sent to the resolver. Cloaks, wildcards and
        // IP literals get a fixed explanation instead.
        if (string.IsNullOrWhiteSpace(visibleHost) || !IsResolvableDnsHost(visibleHost))
        {
            _dnsResult = "Unavailable (visible host is not a public DNS hostname)";
            RefreshView();
            return;
        }
        _dnsResult = "Resolving public DNS…";
        RefreshView();
        try
        {
            // The five-second WaitAsync throws TimeoutException, which the filtered catch below
            // handles. Other exception types pass through to the caller's TaskReliability
            // observer.
            var addresses = await Dns.GetHostAddressesAsync(visibleHost).WaitAsync(TimeSpan.FromSeconds(5));
            if (_isClosed || version != _dnsVersion || !_network.IsLiveSessionCurrent(_windowSessionGeneration))
                return;
            var usable = addresses.Where(a => a.AddressFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6).Distinct().ToArray();
            // Prefers the first IPv4 address for the copy button and falls back to the first IPv6
            // address. The status text lists every distinct address returned.
            _dnsIp = usable.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString() ?? usable.FirstOrDefault()?.ToString();
            _dnsResult = usable.Length == 0 ? "No A/AAAA records returned" : string.Join(", ", usable.Select(a => a.ToString()));
        }
        catch (Exception ex) when (ex is SocketException or TimeoutException)
        {
            // The failure text is written only if this lookup is still the current one. The
            // refresh check after the catch decides whether it is shown.
            if (_isClosed || version != _dnsVersion) return;
            _dnsResult = "DNS lookup failed or timed out";
        }
        if (!_isClosed && version == _dnsVersion && _network.IsLiveSessionCurrent(_windowSessionGeneration))
            RefreshView();
    }

    /// <summary>
    /// Accepts only names that look like real DNS hostnames. There must be at least two
    /// dot-separated labels, each 1 to 63 ASCII letters, digits or hyphens, with no hyphen at
    /// either end, and the whole name may be at most 253 characters. For example "abc.def" passes;
    /// "abc" (one label), "a-.b" (a label ending in a hyphen) and any dotted-quad literal (parsed
    /// as an IP) fail.
    /// </summary>
    private static bool IsResolvableDnsHost(string host)
    {
        // Never query DNS for a wildcard, path/URL, or IP-like display value.
        if (host.Length > 253 || host.StartsWith('.') || host.EndsWith('.') || host.Contains('*') || host.Contains(' ') || host.Contains('/') || host.Contains('\\') || IPAddress.TryParse(host, out _)) return false;
        var labels = host.Split('.');
        return labels.Length >= 2 && labels.All(label => label.Length is > 0 and <= 63 && label[0] != '-' && label[^1] != '-' && label.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'));
    }

    /// <summary>
    /// Updates only the two time-dependent lines, so the periodic tick does not rebuild the whole
    /// card.
    /// </summary>
    private void LocalTimeTimer_Tick(object? sender, EventArgs e)
    {
        if (_isClosed || WindowState == WindowState.Minimized)
            return;
        LocalTimeText.Text = UserNotesService.Instance.GetLocalTimeDisplay(UserNotesService.NetworkKey(_network.Profile), _nick) ?? "Not set";
        BirthdayText.Text = "Birthday: " + (UserNotesService.Instance.GetBirthdayDisplay(UserNotesService.NetworkKey(_network.Profile), _nick) ?? "Not set");
    }

    /// <summary>
    /// Notes can change from any editor, so the handler checks dispatcher shutdown and the closed
    /// flag before queuing. It checks the closed flag again inside the queued call, because the
    /// window may close before the call runs.
    /// </summary>
    private void NotesChanged()
    {
        if (_isClosed || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            return;

        _ = Dispatcher.BeginInvoke(() =>
        {
            if (!_isClosed)
                RefreshView();
        });
    }

    /// <summary>
    /// Reacts only to State changes. When the state changes while the recorded session is still
    /// current, nothing happens.
    /// </summary>
    private void Network_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(NetworkViewModel.State) || _isClosed)
            return;

        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            return;

        _ = Dispatcher.BeginInvoke(() =>
        {
            if (_isClosed) return;
            // A still-current session means the change needs no handling here. Only a move to a
            // different session reaches the invalidation below.
            if (_network.IsLiveSessionCurrent(_windowSessionGeneration)) return;
            // Invalidate any refresh task that observed the previous live
            // session. Leaving _whoisPending true would otherwise prevent the
            // card from starting a current WHOIS until the window reopens.
            _whoisRefreshVersion++;
            _whoisTimeoutCts?.Cancel();
            _whoisPending = false;
            LiveStatusText.Text = _network.State == ConnectionState.Connected
                ? "IRC reconnected. Reopen User Card to refresh live identity information for the new session."
                : "Network disconnected; showing the most recent available information.";
        });
    }

    /// <summary>
    /// The nick and session checks run before dispatching to skip irrelevant replies cheaply. They
    /// run again inside the queued call, because the session can change before it executes.
    /// </summary>
    private void Network_WhoisInfoUpdated(WhoisInfo info)
    {
        if (!info.Nick.Equals(_nick, StringComparison.OrdinalIgnoreCase)) return;
        if (!_network.IsLiveSessionCurrent(_windowSessionGeneration)) return;
        if (_isClosed || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
        _ = Dispatcher.BeginInvoke(() =>
        {
            if (_isClosed)
                return;
            if (!_network.IsLiveSessionCurrent(_windowSessionGeneration))
                return;
            // Cancelling the watchdog makes RefreshWhoisAsync take its cancellation path, which
            // reports success because a reply is now stored.
            _whoisTimeoutCts?.Cancel();
            _liveWhois = info;
            _whoisPending = false;
            // Uses the same separator split as CopyRealIp_Click. If any piece parses as an IP, the
            // DNS fallback is skipped and any running lookup is invalidated by the version bump.
            var rawIps = WhoisDisplayFormatter.GetRealHostIp(info) ?? "";
            var hasIrcIp = rawIps.Split([' ', '[', ']', '(', ')', ',', ';'], StringSplitOptions.RemoveEmptyEntries)
                .Any(part => IPAddress.TryParse(part, out _));
            if (hasIrcIp)
            {
                _dnsVersion++;
                _dnsHost = null;
                _dnsIp = null;
                _dnsResult = "Not needed (IRC supplied a real IP)";
            }
            else if (!string.Equals(_dnsHost, info.Host, StringComparison.OrdinalIgnoreCase))
            {
                TaskReliability.Observe(ResolveVisibleHostAsync(info.Host), "User Card public DNS fallback");
            }
            RefreshView();
        });
    }

    /// <summary>
    /// Sends one WHOIS request and then waits eight seconds as a watchdog. It returns true when
    /// live WHOIS data is available at the end, and false for a stale session, a disconnected
    /// network, a refresh already pending, a superseded request, a closed window or a failure.
    /// </summary>
    private async Task<bool> RefreshWhoisAsync()
    {
        if (!_network.IsLiveSessionCurrent(_windowSessionGeneration))
        {
            _whoisPending = false;
            LiveStatusText.Text = "The IRC connection changed. Reopen User Card to refresh live identity information; locally saved history and notes remain available here.";
            return false;
        }

        if (_network.State != ConnectionState.Connected)
        {
            _whoisPending = false;
            LiveStatusText.Text = "Network disconnected; showing locally observed information.";
            return false;
        }

        if (_whoisPending)
            return false;

        _whoisPending = true;
        // Records this request's version before any await. After waking, the watchdog compares
        // against it so that an older run does not overwrite the status of a newer one.
        var refreshVersion = ++_whoisRefreshVersion;
        LiveStatusText.Text = "Refreshing live WHOIS information…";
        // Cancels any earlier watchdog still waiting before this request's token source is stored
        // in the shared field.
        _whoisTimeoutCts?.Cancel();
        var timeoutCts = new CancellationTokenSource();
        _whoisTimeoutCts = timeoutCts;
        var timeoutToken = timeoutCts.Token;
        try
        {
            await _network.RequestUserHistoryWhoisAsync(_nick);
            // The session can change while the request is being sent. Checking here stops the
            // watchdog from starting for a connection this card no longer belongs to.
            if (!_network.IsLiveSessionCurrent(_windowSessionGeneration))
            {
                _whoisPending = false;
                LiveStatusText.Text = "The IRC connection changed during the WHOIS refresh. Reopen User Card for current live information.";
                return false;
            }
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(8), timeoutToken);
                // Any of these conditions means another path already owns the pending flag and
                // status text, so this run leaves them as they are.
                if (_isClosed || timeoutToken.IsCancellationRequested ||
                    refreshVersion != _whoisRefreshVersion ||
                    !_network.IsLiveSessionCurrent(_windowSessionGeneration))
                {
                    return false;
                }

                _whoisPending = false;
                // The timeout does not clear an earlier stored reply. If one exists, the status
                // reads as refreshed even when the new request got no answer in time.
                LiveStatusText.Text = _liveWhois is null
                    ? "Live WHOIS did not return before the timeout; showing locally observed information."
                    : "Live WHOIS refreshed.";
                return true;
            }
            catch (OperationCanceledException) when (timeoutToken.IsCancellationRequested)
            {
                // A WHOIS may complete before our watchdog notices. Do not
                // report stale information as a refresh failure.
                return !_isClosed &&
                       _network.IsLiveSessionCurrent(_windowSessionGeneration) &&
                       _liveWhois is not null;
            }
        }
        catch (Exception ex)
        {
            // Request failures are logged. The pending flag and status change only if no newer
            // refresh has started and the window is still open.
            ErrorLogService.Write("User Card WHOIS refresh", ex);
            if (!_isClosed && refreshVersion == _whoisRefreshVersion)
            {
                _whoisPending = false;
                LiveStatusText.Text = "Could not refresh WHOIS: " + ex.Message;
            }
            return false;
        }
        finally
        {
            // Clears the shared field only if it still holds this run's token source, so a newer
            // refresh's source is never cleared. The source is disposed in every case.
            if (ReferenceEquals(_whoisTimeoutCts, timeoutCts))
                _whoisTimeoutCts = null;
            timeoutCts.Dispose();
        }
    }

    /// <summary>
    /// Rebuilds every section from the WHOIS reply, the channel roster and the local services, then
    /// resets activity paging. It reads from services on every call, so it is called again after
    /// any change the card makes or observes.
    /// </summary>
    private void RefreshView()
    {
        HeadingText.Text = _nick;
        LocalTimeText.Text = UserNotesService.Instance.GetLocalTimeDisplay(UserNotesService.NetworkKey(_network.Profile), _nick) ?? "Not set";
        BirthdayText.Text = "Birthday: " + (UserNotesService.Instance.GetBirthdayDisplay(UserNotesService.NetworkKey(_network.Profile), _nick) ?? "Not set");
        SubtitleText.Text = _network.Profile.Name + " · live identity, history, notes, watch status and moderation context";

        // Once this User Card belongs to an older live session, do not
        // retain or reinterpret that prior connection's channel roster.
        var liveSessionCurrent = _network.IsLiveSessionCurrent(_windowSessionGeneration);
        // When the session is stale, the Where clause removes every channel, so the live roster is
        // empty and all later "live" values fall back to WHOIS or saved data.
        var liveUsers = _network.Client.Channels.Values
            .Where(_ => liveSessionCurrent)
            .Select(c => new { Channel = c.Name, User = _network.Client.TryGetChannelUserState(c.Name, _nick, out var state) ? state : null })
            .Where(x => x.User is not null)
            .ToList();
        // For host, ident and account, a non-blank WHOIS value comes first. Otherwise the first
        // non-blank value from any shared channel's user state is used.
        var liveHost = FirstNonBlank(_liveWhois?.Host, liveUsers.Select(x => x.User!.Host).FirstOrDefault(h => !string.IsNullOrWhiteSpace(h)));
        var liveUser = FirstNonBlank(_liveWhois?.User, liveUsers.Select(x => x.User!.User).FirstOrDefault(u => !string.IsNullOrWhiteSpace(u)));
        var liveAccount = FirstNonBlank(_liveWhois?.Account, liveUsers.Select(x => x.User!.Account).FirstOrDefault(a => !string.IsNullOrWhiteSpace(a)));
        _currentIdent = liveUser;
        _currentHost = liveHost;
        _currentAccount = liveAccount;
        // A user@host string is built only when both parts are known. The mask copy button and the
        // trust record both depend on it.
        _currentUserHost = !string.IsNullOrWhiteSpace(liveUser) && !string.IsNullOrWhiteSpace(liveHost)
            ? liveUser + "@" + liveHost
            : null;
        CopyMaskButton.IsEnabled = !string.IsNullOrWhiteSpace(_currentUserHost);
        CopyHostButton.IsEnabled = !string.IsNullOrWhiteSpace(_currentHost);
        CopyAccountButton.IsEnabled = !string.IsNullOrWhiteSpace(_currentAccount);
        // The user counts as away if any shared channel's user state says so.
        var isAway = liveUsers.Any(x => x.User!.IsAway);

        var localTime = UserNotesService.Instance.GetLocalTimeDisplay(UserNotesService.NetworkKey(_network.Profile), _nick);
        var globalWatch = _network.IsWatchingForOnlineGlobally(_nick);
        var localWatch = _network.IsWatchingForOnlineLocally(_nick);
        QuickStatusText.Text = string.Join("\n", [$"Local time: {localTime ?? "Not set"}", (liveSessionCurrent ? $"Currently shared channels: {liveUsers.Count}" : "Currently shared channels: reopen User Card after reconnect"), $"Away: {(isAway ? "Yes" : "No")}"]);
        // A global watch takes priority in the button label, because this card cannot remove a
        // global rule, only redirect to where it is managed.
        NickWatchButton.Content = globalWatch ? "Manage All networks" : localWatch ? "Stop Watching" : "Watch Nick";
        NickWatchText.Text = globalWatch
            ? localWatch
                ? "Watched by both this network and All networks. The global rule remains active until you remove it from User Lists → All networks."
                : "Watched by All networks. This global rule applies here and on every other network, including networks added later."
            : localWatch
                ? "Watched on this network. TorreTia can report online/offline, nick-change and shared-channel activity according to your Nick Watch options."
                : "Not currently watched on this network.";

        var networkKey = UserNotesService.NetworkKey(_network.Profile);
        // Manual values from the saved person record fill any field live data leaves blank. The
        // real name comes only from WHOIS or the saved record.
        var saved = UserNotesService.Instance.GetSavedPersonResolved(networkKey, _nick, liveUser, liveHost, liveAccount);
        var currentIdent = !string.IsNullOrWhiteSpace(liveUser) ? liveUser : saved?.ManualIdent;
        var currentHost = !string.IsNullOrWhiteSpace(liveHost) ? liveHost : saved?.ManualHost;
        var currentAccount = !string.IsNullOrWhiteSpace(liveAccount) ? liveAccount : saved?.ManualAccount;
        var currentRealName = !string.IsNullOrWhiteSpace(_liveWhois?.RealName) ? _liveWhois.RealName : saved?.ManualRealName;
        var sharedRows = new List<string>
        {
            $"Nick: {_nick}"
        };
        if (!string.IsNullOrWhiteSpace(currentIdent))
            sharedRows.Add($"Ident: {currentIdent}");
        if (!string.IsNullOrWhiteSpace(currentHost))
            sharedRows.Add($"Host: {currentHost}");
        if (!string.IsNullOrWhiteSpace(currentRealName))
            sharedRows.Add($"Real name: {currentRealName}");
        sharedRows.Add($"Account: {(string.IsNullOrWhiteSpace(currentAccount) ? "not reported / not saved" : currentAccount)}");
        sharedRows.Add($"Away: {(isAway ? "yes" : "no")}");
        // The trust check uses only live account and user@host values, never the manual saved
        // fallbacks, so saved data cannot confirm itself.
        var trust = TrustedIdentityService.Check(networkKey, _nick, liveAccount, _currentUserHost);
        TrustedIdentityStatusText.Text = trust switch
        {
            TrustedIdentityService.Result.VerifiedAccount => "Trusted identity: authenticated account matched your saved record.",
            TrustedIdentityService.Result.KnownHost => "Known connection: exact user@host matched (not independent identity verification).",
            TrustedIdentityService.Result.Mismatch => "Identity mismatch: this nickname does not match the saved trusted account/host. Could be a legitimate connection change.",
            TrustedIdentityService.Result.InsufficientEvidence => "Trusted nickname: insufficient live identity information to confirm.",
            _ => "No trusted identity saved for this nickname."
        };
        TrustIdentityButton.Content = TrustedIdentityService.HasRecord(networkKey, _nick) ? "Update trusted identity..." : "Trust current identity...";
        RemoveTrustButton.IsEnabled = TrustedIdentityService.HasRecord(networkKey, _nick);
        IdentityText.Text = string.Join("\n", sharedRows);

        var whoisRows = new List<string>();
        if (_liveWhois is not null)
        {
            // Either operator text or special text counts as operator status. Each non-blank one
            // gets its own row with leading dashes and spaces trimmed.
            if (!string.IsNullOrWhiteSpace(_liveWhois.OperatorText) || !string.IsNullOrWhiteSpace(_liveWhois.SpecialText))
            {
                whoisRows.Add("IRC Operator: Yes");
                if (!string.IsNullOrWhiteSpace(_liveWhois.OperatorText))
                    whoisRows.Add("Oper status: " + CleanWhoisText(_liveWhois.OperatorText));
                if (!string.IsNullOrWhiteSpace(_liveWhois.SpecialText))
                    whoisRows.Add("Special status: " + CleanWhoisText(_liveWhois.SpecialText));
            }
            else
            {
                whoisRows.Add("IRC Operator: No operator status reported");
            }
            if (!string.IsNullOrWhiteSpace(_liveWhois.SquelchText))
                whoisRows.Add("Restriction: " + CleanWhoisText(_liveWhois.SquelchText));
            if (!string.IsNullOrWhiteSpace(_liveWhois.ModesText))
                whoisRows.Add("User modes: " + _liveWhois.ModesText);
            whoisRows.Add("Account identified: " + (string.IsNullOrWhiteSpace(_liveWhois.Account) ? "not reported" : "Yes"));
            whoisRows.Add("Secure/TLS: " + (_liveWhois.IsSecure ? "Yes" : "not reported"));
            if (!string.IsNullOrWhiteSpace(_liveWhois.Server))
                whoisRows.Add("Server: " + (string.IsNullOrWhiteSpace(_liveWhois.ServerInfo) ? _liveWhois.Server : _liveWhois.Server + " (" + _liveWhois.ServerInfo + ")"));
            if (_liveWhois.IdleSeconds is { } idle)
                whoisRows.Add("Idle: " + FormatIdle(idle));
            if (_liveWhois.SignOnTime is { } signedOn)
                whoisRows.Add($"Signed on: {TimeZoneInfo.ConvertTime(signedOn, AppSettings.Instance.EffectiveTimeZone):g}");
            if (_liveWhois.Channels.Count > 0)
                whoisRows.Add("WHOIS channels: " + string.Join(" ", _liveWhois.Channels));
            var ircIp = WhoisDisplayFormatter.GetRealHostIp(_liveWhois);
            if (!string.IsNullOrWhiteSpace(ircIp))
                whoisRows.Add("Real host/IP (from IRC): " + ircIp);
            else
                whoisRows.Add("Real host/IP: Not supplied by IRC server");
            // The DNS row appears once a lookup has been attempted or skipped, so the result
            // string has left its initial value. The host is shown in brackets when it is known.
            if (_dnsHost is not null || _dnsResult != "Not checked")
                whoisRows.Add($"Public DNS for visible host{(_dnsHost is null ? "" : " (" + _dnsHost + ")")}: {_dnsResult} (NOT verified as the IRC connection IP)");
            if (!string.IsNullOrWhiteSpace(_liveWhois.ApproximateLocation))
                whoisRows.Add($"Approx. location: {_liveWhois.ApproximateLocation} ({_liveWhois.ApproximateLocationConfidence ?? "unknown"} confidence; {_liveWhois.ApproximateLocationSource ?? "best available host/IP"})");
            // At most eight non-blank extra WHOIS lines are shown, in the order received.
            foreach (var extra in _liveWhois.ExtraLines.Where(x => !string.IsNullOrWhiteSpace(x)).Take(8))
                whoisRows.Add(extra);
            LiveStatusText.Text = _whoisPending ? "Refreshing live WHOIS information…" : "Live WHOIS refreshed.";
        }
        else
        {
            whoisRows.Add("Waiting for a live WHOIS response. Fields the network does not provide will simply be omitted.");
        }
        IrcStatusText.Text = string.Join("\n", whoisRows);

        // The alias-tracker key needs a host. Without one, only saved manual aliases can appear.
        var aliasIdentityKey = !string.IsNullOrWhiteSpace(liveHost) ? NetworkViewModel.AliasTrackerIdentityKey(liveUser, liveHost) : null;
        var aliasSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (aliasIdentityKey is not null && _network.Profile.KnownAliases.TryGetValue(aliasIdentityKey, out var knownAliases))
            foreach (var alias in knownAliases.Where(a => !string.IsNullOrWhiteSpace(a)))
                aliasSet.Add(alias);
        // Also deliberately include saved alias notes for the displayed nick.
        // This offers one place to maintain an alias even when this specific
        // connection has not had that identity observed yet.
        if (saved?.ManualAliases is { Count: > 0 } manualAliases)
            foreach (var alias in manualAliases.Where(a => !string.IsNullOrWhiteSpace(a)))
                aliasSet.Add(alias);
        // The displayed nick is removed so it is never listed as its own alias. It is added back
        // into the list passed to the details window, so a count above one means at least one real
        // alias exists.
        aliasSet.Remove(_nick);
        _currentAliasIdentity = aliasIdentityKey ?? "";
        _currentAliases = aliasSet.Where(a => !string.IsNullOrWhiteSpace(a)).Concat([_nick]).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(a => a, StringComparer.OrdinalIgnoreCase).ToList();
        AliasDetailsButton.IsEnabled = _currentAliases.Count > 1;
        AliasesText.Text = aliasSet.Count == 0 ? "No aliases saved or observed yet." : string.Join(", ", aliasSet.OrderBy(a => a, StringComparer.OrdinalIgnoreCase));

        // Kick history is matched on the exact current user@host. The two numeric arguments are
        // passed as they stand.
        var moderationOverview = UserModerationHistoryService.GetOverview(_network.Profile.Name, _network.Profile.Host, _nick, _currentUserHost, 8, 5);
        ClearKickHistoryButton.IsEnabled = moderationOverview.KickCount > 0;
        // The repeat-offender check receives a user@host only when a live host is known.
        var repeatOffender = RepeatOffenderService.Check(_network, _nick, string.IsNullOrWhiteSpace(liveHost) ? null : liveUser + "@" + liveHost, liveAccount, true);
        RepeatOffenderText.Text = !repeatOffender.HasHistory
            ? "No matching previous Channel Protection cases found in local evidence."
            : repeatOffender.Summary + (repeatOffender.LastCaseAt is { } lastCase ? $" Last case: {TimeZoneInfo.ConvertTime(lastCase, AppSettings.Instance.EffectiveTimeZone):g}." : "") + (repeatOffender.Reasons.Count == 0 ? "" : " Match basis: " + string.Join("; ", repeatOffender.Reasons) + ".");
        // Include nickname-related protection evidence for this user even when
        // no complete user@host is available. The displayed nick and the
        // aliases known for the current identity are considered; saved alias
        // notes are not.
        var evidenceNicks = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { _nick };
        if (aliasIdentityKey is not null && _network.Profile.KnownAliases.TryGetValue(aliasIdentityKey, out var evidenceAliases))
            foreach (var alias in evidenceAliases.Where(a => !string.IsNullOrWhiteSpace(a)))
                evidenceNicks.Add(alias);
        var networkName = _network.Profile.Name;
        var liveNetworkName = _network.Client.NetworkName;
        // A protection case matches when its network host equals the profile host, its network
        // name equals the profile name or the server-reported name (ignoring case), and its nick
        // is in the evidence set. At most ActivityHistoryLimit cases are read.
        var evidenceCases = ProtectionEvidenceService.ReadMatching(
            e => string.Equals(e.NetworkHost, _network.Profile.Host, StringComparison.OrdinalIgnoreCase) &&
                 (string.Equals(e.NetworkName, networkName, StringComparison.OrdinalIgnoreCase) ||
                  (!string.IsNullOrWhiteSpace(liveNetworkName) && string.Equals(e.NetworkName, liveNetworkName, StringComparison.OrdinalIgnoreCase))) &&
                 evidenceNicks.Contains(e.Nick),
            ActivityHistoryLimit);
        var reviews = ProtectionEvidenceReviewService.ReadLatest();
        var moderationRows = new List<string>();
        // Kick history and protection evidence are reported separately, so an exact-connection
        // match is never mixed with nickname-only evidence.
        if (moderationOverview.KickCount == 0)
            moderationRows.Add("No kick / ban-kick history matches the current observed user@host. Past nickname-only incidents are not attributed to this connection.");
        else
        {
            moderationRows.Add($"Exact user@host matches: {moderationOverview.KickCount} kicks · {moderationOverview.BanKickCount} ban-kicks (connection evidence, not proof of person)");
            var channelText = string.Join(" · ", moderationOverview.TopChannels.Select(x => $"{x.Key}: {x.Value}").ToList());
            if (channelText.Length > 0) moderationRows.Add("By channel: " + channelText);
            moderationRows.AddRange(moderationOverview.RecentEvents.Select(x =>
            {
                var localTime = TimeZoneInfo.ConvertTime(x.Timestamp, AppSettings.Instance.EffectiveTimeZone);
                var kind = x.WasBanKick ? "ban-kick" : "kick";
                var reason = string.IsNullOrWhiteSpace(x.Reason) ? "" : " · " + x.Reason;
                return $"{localTime:g} · {x.Channel} · {kind} by {x.Kicker}{reason}";
            }));
        }
        if (evidenceCases.Count == 0)
            moderationRows.Add("No Channel Protection evidence found in the nickname-based review. Nick/alias associations are NOT verified identities.");
        else
        {
            var simulatedCount = evidenceCases.Count(e => e.Simulated);
            var enforcedCount = evidenceCases.Count - simulatedCount;
            // A case counts as a false positive only when its latest review verdict is exactly
            // "False Positive".
            var falsePositives = evidenceCases.Count(e => reviews.TryGetValue(e.Id, out var r) && r.Verdict == "False Positive");
            // Takes the first returned case as the most recent one, so this line depends on the
            // order ReadMatching returns.
            var latest = evidenceCases[0];
            var categories = string.Join(", ", evidenceCases.Select(e => e.Category).Distinct(StringComparer.OrdinalIgnoreCase).Take(5));
            moderationRows.Add($"UNVERIFIED nickname/alias-related protection cases: {evidenceCases.Count} ({enforcedCount} enforced, {simulatedCount} simulated). Do not attribute these to this connection without independent evidence.");
            moderationRows.Add($"Marked false positive: {falsePositives}");
            moderationRows.Add("Categories: " + categories);
            moderationRows.Add($"Most recent protection case: {TimeZoneInfo.ConvertTime(latest.Timestamp, AppSettings.Instance.EffectiveTimeZone):g} · {latest.Category} · {latest.Channel}");
        }
        ModerationHistoryText.Text = string.Join("\n", moderationRows);

        ChannelsText.Text = liveUsers.Count == 0 ? "No shared channels currently visible." : string.Join(", ", liveUsers.Select(x => x.Channel).OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
        NoteText.Text = string.IsNullOrWhiteSpace(saved?.Text) ? "No private note for this nick." : saved.Text;
        NoteUpdatedText.Text = !string.IsNullOrWhiteSpace(saved?.Text) ? $"Updated {TimeZoneInfo.ConvertTime(saved.UpdatedAt, AppSettings.Instance.EffectiveTimeZone):g}" : "";

        // Activity is read by network name, host and nick, up to the limit. When the count reaches
        // the limit, the summary adds a plus sign because older events may exist.
        var activity = ActivityHistoryService.ReadForNick(_network.Profile.Name, _network.Profile.Host, _nick, ActivityHistoryLimit);
        if (activity.Count > 0)
        {
            var first = activity.MinBy(x => x.Timestamp)!;
            var last = activity.MaxBy(x => x.Timestamp)!;
            var localTimeZone = AppSettings.Instance.EffectiveTimeZone;
            // Only buffers that the client recognises as channel names are listed, so
            // private-message buffers are left out.
            var channels = activity.Select(x => x.Buffer).Where(_network.Client.IsChannelName).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            HistorySummaryText.Text = string.Join("\n", [
                $"First observed: {TimeZoneInfo.ConvertTime(first.Timestamp, localTimeZone):g}",
                $"Last observed: {TimeZoneInfo.ConvertTime(last.Timestamp, localTimeZone):g}",
                $"Nickname-only events (NOT verified as one person): {activity.Count:N0}{(activity.Count >= ActivityHistoryLimit ? "+" : "")}",
                "Channels observed in: " + (channels.Count == 0 ? "none recorded" : string.Join(", ", channels))]);
            // These sets are nickname-based, so each list may mix values from different people.
            // DistinctValues shows at most twelve of each.
            IdentityHistoryText.Text = string.Join("\n", [
                "The following values were seen with this nickname across potentially DIFFERENT people:",
                $"Idents: {DistinctValues(activity.Select(x => x.Ident), "none recorded")}",
                $"Hosts: {DistinctValues(activity.Select(x => x.Host), "none recorded")}",
                $"Accounts: {DistinctValues(activity.Select(x => x.Account), "none recorded")}"]);
        }
        else
        {
            HistorySummaryText.Text = "No persistent activity has been recorded for this nick yet.";
            IdentityHistoryText.Text = "No previous identity details have been observed yet.";
        }

        _allActivityRows = activity.Select(x => new UserActivityRow(x.Kind, FormatActivity(x))).ToList();
        // With no stored history, the card scans the in-memory channel and private buffers for
        // non-historical lines sent by the nick, or join, part, quit, nick, mode and alias lines
        // that mention it.
        if (_allActivityRows.Count == 0)
        {
            // A min-heap keyed on UTC ticks. When it grows past the limit, Dequeue removes the
            // oldest line, so the newest 5,000 remain. They are then sorted newest first.
            var fallback = new PriorityQueue<(string Buffer, MessageLine Message), long>();
            foreach (var buffer in _network.Buffers.Where(b => b.Kind is BufferKind.Channel or BufferKind.Private))
                foreach (var message in buffer.Messages)
                    if (!message.IsHistorical && IsAboutNick(message, _nick))
                    {
                        fallback.Enqueue((buffer.Name, message), message.Timestamp.UtcDateTime.Ticks);
                        if (fallback.Count > ActivityHistoryLimit)
                            fallback.Dequeue();
                    }
            _allActivityRows = fallback.UnorderedItems.Select(x => x.Element).OrderByDescending(x => x.Message.Timestamp).Select(x => new UserActivityRow(x.Message.Kind.ToString(), FormatActivity(x.Buffer, x.Message))).ToList();
        }

        // Drops blank values, removes duplicates ignoring case and keeps the first twelve in input
        // order.
        static string DistinctValues(IEnumerable<string> values, string emptyText)
        {
            var distinct = values.Where(v => !string.IsNullOrWhiteSpace(v)).Distinct(StringComparer.OrdinalIgnoreCase).Take(12).ToList();
            return distinct.Count == 0 ? emptyText : string.Join(", ", distinct);
        }

        // Each full refresh goes back to the first page of activity, so Load more starts again
        // from 120 rows.
        _activityVisibleLimit = ActivityPageSize;
        ApplyActivityFilter();
    }

    /// <summary>
    /// Filters the loaded rows by the kind chosen in the combo box and by search text (ignoring
    /// case), then shows up to the current page limit. The null guard covers calls made before the
    /// named controls exist.
    /// </summary>
    private void ApplyActivityFilter()
    {
        if (ActivityList is null || ActivityFilterBox is null || ActivitySearchBox is null) return;
        var selected = (ActivityFilterBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "All activity";
        var search = ActivitySearchBox.Text.Trim();
        IEnumerable<UserActivityRow> query = _allActivityRows;
        // Each filter label must match the combo box item text exactly. An unknown label shows
        // everything. ExportActivity_Click repeats this mapping, so the two must change together.
        query = selected switch
        {
            "Conversation" => query.Where(r => r.Kind is "Chat" or "Action" or "Notice"),
            "Joins / Parts / Quits" => query.Where(r => r.Kind is "Join" or "Part" or "Quit"),
            "Nick changes" => query.Where(r => r.Kind == "Nick"),
            "Modes / Topics" => query.Where(r => r.Kind is "Mode" or "Topic"),
            "Aliases" => query.Where(r => r.Kind == "AliasTracker"),
            _ => query
        };
        if (search.Length > 0)
            query = query.Where(r => r.Display.Contains(search, StringComparison.OrdinalIgnoreCase));
        var filtered = query.ToList();
        // Paging example: with 300 matches the list shows 120, then 240, then 300 after two Load
        // more clicks. The button is disabled once every match is visible and hidden when there
        // are 120 matches or fewer.
        var visible = Math.Min(_activityVisibleLimit, filtered.Count);
        ActivityList.ItemsSource = filtered.Take(visible).Select(r => r.Display).ToList();
        // The "(newest 5,000)" text restates ActivityHistoryLimit and must change with it.
        ActivityCountText.Text = $"Showing {visible:N0} of {filtered.Count:N0} matching · {_allActivityRows.Count:N0} loaded" + (_allActivityRows.Count >= ActivityHistoryLimit ? " (newest 5,000)" : "");
        LoadMoreActivityButton.IsEnabled = visible < filtered.Count;
        LoadMoreActivityButton.Visibility = filtered.Count > ActivityPageSize ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Ignores changes raised while the window is still loading. Otherwise, resets to the first
    /// page before filtering again.
    /// </summary>
    private void ActivityFilter_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        _activityVisibleLimit = ActivityPageSize;
        ApplyActivityFilter();
    }

    private void LoadMoreActivity_Click(object sender, RoutedEventArgs e)
    {
        // Adds one page, capped at the history limit. ApplyActivityFilter then caps the number
        // shown at the match count.
        _activityVisibleLimit = Math.Min(ActivityHistoryLimit, _activityVisibleLimit + ActivityPageSize);
        ApplyActivityFilter();
    }

    /// <summary>
    /// Exports every row that matches the current filter and search, not only the visible page, as
    /// UTF-8 without a byte-order mark.
    /// </summary>
    private void ExportActivity_Click(object sender, RoutedEventArgs e)
    {
        var selected = (ActivityFilterBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "All activity";
        var search = ActivitySearchBox.Text.Trim();
        IEnumerable<UserActivityRow> query = _allActivityRows;
        query = selected switch
        {
            "Conversation" => query.Where(r => r.Kind is "Chat" or "Action" or "Notice"),
            "Joins / Parts / Quits" => query.Where(r => r.Kind is "Join" or "Part" or "Quit"),
            "Nick changes" => query.Where(r => r.Kind == "Nick"),
            "Modes / Topics" => query.Where(r => r.Kind is "Mode" or "Topic"),
            "Aliases" => query.Where(r => r.Kind == "AliasTracker"),
            _ => query
        };
        if (search.Length > 0)
            query = query.Where(r => r.Display.Contains(search, StringComparison.OrdinalIgnoreCase));
        var lines = query.Select(r => r.Display).ToList();
        // With nothing to export, no save dialog is opened.
        if (lines.Count == 0) { ActionStatusText.Text = "No matching activity to export."; return; }
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export locally observed User Card activity",
            FileName = "TorreTia-user-activity.txt",
            Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*",
            DefaultExt = ".txt",
            AddExtension = true
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            File.WriteAllLines(dialog.FileName, lines, new System.Text.UTF8Encoding(false));
            ActionStatusText.Text = $"Exported {lines.Count:N0} matching activity events.";
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("User Card export activity", ex);
            ActionStatusText.Text = "Could not export activity.";
            MessageBox.Show(this, "TorreTia couldn't export activity.\n\n" + ex.Message, "User Card", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ClearActivityFilter_Click(object sender, RoutedEventArgs e)
    {
        // Index 0 is taken to be the "All activity" item.
        ActivityFilterBox.SelectedIndex = 0;
        ActivitySearchBox.Clear();
        ApplyActivityFilter();
    }

    private void CopyActivity_Click(object sender, RoutedEventArgs e) => CopySelectedActivity();

    private void ActivityList_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.C && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            CopySelectedActivity();
            e.Handled = true;
        }
    }

    /// <summary>
    /// ItemsSource holds plain strings, so the selected item is the displayed text itself.
    /// </summary>
    private void CopySelectedActivity()
    {
        if (ActivityList.SelectedItem is not string value || string.IsNullOrWhiteSpace(value))
        {
            ActionStatusText.Text = "Select an activity entry to copy.";
            return;
        }

        try
        {
            ClipboardReliability.SetText(value);
            ActionStatusText.Text = "Activity entry copied.";
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("User Card copy activity", ex);
            ActionStatusText.Text = "Could not copy activity.";
            MessageBox.Show(this, "TorreTia couldn't copy that activity entry.\n\n" + ex.Message, "User Card", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Returns the first argument that is not null, empty or whitespace, or null if there is none.
    /// </summary>
    private static string? FirstNonBlank(params string?[] values) => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));

    /// <summary>
    /// For example "  - is an IRC operator " becomes "is an IRC operator".
    /// </summary>
    private static string CleanWhoisText(string text) => text.Trim().TrimStart('-').Trim();

    /// <summary>
    /// Negative values count as zero. Examples: 75 gives "1m 15s", 3725 gives "1h 2m", 90061 gives
    /// "1d 1h 1m", and 0 gives "0s".
    /// </summary>
    private static string FormatIdle(int seconds)
    {
        var span = TimeSpan.FromSeconds(Math.Max(0, seconds));
        if (span.TotalDays >= 1) return $"{(int)span.TotalDays}d {span.Hours}h {span.Minutes}m";
        if (span.TotalHours >= 1) return $"{(int)span.TotalHours}h {span.Minutes}m";
        if (span.TotalMinutes >= 1) return $"{(int)span.TotalMinutes}m {span.Seconds}s";
        return $"{span.Seconds}s";
    }

    /// <summary>
    /// Lines the nick sent always match. Other kinds match on the nick appearing anywhere in the
    /// text, ignoring case, so a longer nick that contains it also matches.
    /// </summary>
    private static bool IsAboutNick(MessageLine message, string nick)
    {
        if (message.Sender.Equals(nick, StringComparison.OrdinalIgnoreCase)) return true;
        return message.Kind is MessageKind.Join or MessageKind.Part or MessageKind.Quit or MessageKind.Nick or MessageKind.Mode or MessageKind.AliasTracker
            && message.Text.Contains(nick, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Removes mIRC formatting, flattens line breaks and truncates to 180 characters: for example a
    /// 200-character line keeps 177 characters plus "...".
    /// </summary>
    private static string FormatActivity(string buffer, MessageLine message)
    {
        var local = TimeZoneInfo.ConvertTime(message.Timestamp, AppSettings.Instance.EffectiveTimeZone);
        var text = MircTextFormatter.StripFormatting(message.Text).Replace('\r', ' ').Replace('\n', ' ').Trim();
        if (text.Length > 180) text = text[..177] + "...";
        return $"{local:g}  [{buffer}]  {message.Kind}: {text}";
    }

    /// <summary>
    /// Stored history entries get the same flattening and truncation, without the formatting step.
    /// </summary>
    private static string FormatActivity(ActivityHistoryEntry entry)
    {
        var local = TimeZoneInfo.ConvertTime(entry.Timestamp, AppSettings.Instance.EffectiveTimeZone);
        var text = entry.Text.Replace('\r', ' ').Replace('\n', ' ').Trim();
        if (text.Length > 180) text = text[..177] + "...";
        return $"{local:g}  [{entry.Buffer}]  {entry.Kind}: {text}";
    }

    /// <summary>
    /// Kind holds the event kind as text, so the filter can compare it for both stored entries and
    /// in-memory message kinds.
    /// </summary>
    private sealed record UserActivityRow(string Kind, string Display);

    /// <summary>
    /// Copies the text the sections currently show, so it reflects the last RefreshView and
    /// includes sections the layout hides.
    /// </summary>
    private void CopySummary_Click(object sender, RoutedEventArgs e)
    {
        var lines = new List<string>
        {
            $"User Card - {_nick} ({_network.Profile.Name})",
            "",
            "Current identity",
            IdentityText.Text,
            "",
            "IRC / WHOIS status",
            IrcStatusText.Text,
            "",
            "Local time",
            LocalTimeText.Text + " · " + BirthdayText.Text,
            "",
            "Known aliases",
            AliasesText.Text,
            "",
            "Shared channels",
            ChannelsText.Text,
            "",
            "Private note",
            NoteText.Text
        };

        try
        {
            ClipboardReliability.SetText(string.Join(Environment.NewLine, lines));
            ActionStatusText.Text = "User Card summary copied.";
        }
        catch (Exception ex)
        {
            ActionStatusText.Text = "Could not copy User Card summary.";
            MessageBox.Show(this, "TorreTia couldn't copy the User Card summary.\n\n" + ex.Message, "User Card", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void AliasDetails_Click(object sender, RoutedEventArgs e)
    {
        if (_currentAliases.Count <= 1) return;
        // The details window receives the alias-tracker identity key, or the nick when no key is
        // known.
        var window = new AliasDetailsWindow(string.IsNullOrWhiteSpace(_currentAliasIdentity) ? _nick : _currentAliasIdentity, _currentAliases)
        {
            Owner = this
        };
        window.ShowDialog();
    }

    private void Message_Click(object sender, RoutedEventArgs e)
    {
        if (Application.Current.MainWindow is MainWindow main)
            main.PeekOpenPrivateMessage(_network.Profile.Name, _network.Profile.Host, _nick);
    }

    private void TrustIdentity_Click(object sender, RoutedEventArgs e)
    {
        // A trust record needs either a live account or a full user@host. The preview shows the
        // account when there is one, but both values are saved.
        if (string.IsNullOrWhiteSpace(_currentAccount) && string.IsNullOrWhiteSpace(_currentUserHost))
        {
            MessageBox.Show(this, "No live authenticated account or user@host is available. Refresh WHOIS first.", "Trusted identity");
            return;
        }
        var preview = !string.IsNullOrWhiteSpace(_currentAccount) ? "Authenticated account: " + _currentAccount : "Exact connection: " + _currentUserHost;
        // Saving goes ahead only after an explicit Yes. A service error is shown to the user and
        // the view is not refreshed.
        if (MessageBox.Show(this, $"Save a local trust record for {_nick}?\n\n{preview}\n\nA matching hostname alone does not prove who someone is. This does not enable automatic moderation.", "Trust current identity", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try { TrustedIdentityService.Save(UserNotesService.NetworkKey(_network.Profile), _nick, _currentAccount, _currentUserHost); RefreshView(); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Unable to save trusted identity"); }
    }

    private void RemoveTrust_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "Remove your saved trust record for " + _nick + "?", "Remove trusted identity", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try { TrustedIdentityService.Remove(UserNotesService.NetworkKey(_network.Profile), _nick); RefreshView(); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Unable to remove trust record"); }
    }

    private void EditNote_Click(object sender, RoutedEventArgs e)
    {
        // The editor is modal, so the refresh after it picks up any saved change.
        var editor = new UserNoteWindow(UserNotesService.NetworkKey(_network.Profile), _nick, _network)
        {
            Owner = this
        };
        editor.ShowDialog();
        RefreshView();
    }

    private void CopyMask_Click(object sender, RoutedEventArgs e)
    {
        CopyIdentityValue(!string.IsNullOrWhiteSpace(_currentUserHost) ? _nick + "!" + _currentUserHost : null);
    }

    private void CopyHost_Click(object sender, RoutedEventArgs e) => CopyIdentityValue(_currentHost);

    private void CopyAccount_Click(object sender, RoutedEventArgs e) => CopyIdentityValue(_currentAccount);

    private void CopyIdentityValue(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            ActionStatusText.Text = "That identity value is not available yet.";
            return;
        }

        try
        {
            ClipboardReliability.SetText(value);
            ActionStatusText.Text = "Identity value copied.";
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("User Card copy identity", ex);
            ActionStatusText.Text = "Could not copy identity value.";
            MessageBox.Show(this, "TorreTia couldn't copy that identity value.\n\n" + ex.Message, "User Card", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        var refresh = RefreshAndReportAsync();
        TaskReliability.Observe(refresh, "User Card manual refresh");
    }

    private async Task RefreshAndReportAsync()
    {
        if (!_network.IsLiveSessionCurrent(_windowSessionGeneration))
        {
            ActionStatusText.Text = "The IRC connection changed. Reopen User Card to refresh live information.";
            return;
        }
        ActionStatusText.Text = "Refreshing User Card...";
        RefreshView();
        if (await RefreshWhoisAsync() && !_isClosed && _network.IsLiveSessionCurrent(_windowSessionGeneration))
            ActionStatusText.Text = "User Card refreshed.";
    }

    /// <summary>
    /// Changes to Nick Watch are blocked for a stale session. A global watch is never toggled here;
    /// the card sends the user to the all-networks list instead. Otherwise the local watch is
    /// switched on or off.
    /// </summary>
    private void NickWatch_Click(object sender, RoutedEventArgs e)
    {
        if (!_network.IsLiveSessionCurrent(_windowSessionGeneration))
        {
            ActionStatusText.Text = "The IRC connection changed. Reopen User Card before changing Nick Watch for this live session.";
            return;
        }
        if (_network.IsWatchingForOnlineGlobally(_nick))
        {
            // The numeric argument is passed to OpenUserListsForAllNetworks as it stands.
            if (Owner is MainWindow main) main.OpenUserListsForAllNetworks(2, _nick);
            else ActionStatusText.Text = "Open User Lists → All networks to change this global Nick Watch rule.";
            RefreshView(); return;
        }
        if (_network.IsWatchingForOnlineLocally(_nick)) _network.StopNotifyWhenOnline(_nick);
        else _network.NotifyWhenOnline(_nick);
        RefreshView();
    }

    private void OpenEvidence_Click(object sender, RoutedEventArgs e)
    {
        var window = new ProtectionEvidenceWindow(_nick)
        {
            Owner = this
        };
        // Opened without blocking, unlike the other child windows, so the card stays usable
        // alongside it.
        window.Show();
    }

    /// <summary>
    /// Reads the matching entries first so the confirmation can state exact kick and ban-kick
    /// counts. With none, it only refreshes so the clear button is disabled again.
    /// </summary>
    private void ClearKickHistory_Click(object sender, RoutedEventArgs e)
    {
        var entries = UserModerationHistoryService.ReadForUser(_network.Profile.Name, _network.Profile.Host, _nick, _currentUserHost);
        if (entries.Count == 0)
        {
            RefreshView();
            return;
        }

        var banKicks = entries.Count(x => x.WasBanKick);
        var confirmation = MessageBox.Show(
            this,
            $"Clear TorreTia's local observed moderation history for {_nick}?\n\n" +
            $"This will remove {entries.Count} kick{(entries.Count == 1 ? "" : "s")} and {banKicks} ban-kick{(banKicks == 1 ? "" : "s")} from this installation's history.\n\n" +
            "It will not remove any IRC bans, change Channel Protection, or send anything to the network.",
            "Clear Kick History",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirmation != MessageBoxResult.Yes)
            return;

        // When the service reports failure, the user is told the history was kept and the view is
        // not refreshed.
        if (!UserModerationHistoryService.TryClearForUser(_network.Profile.Name, _network.Profile.Host, _nick, _currentUserHost))
        {
            MessageBox.Show(this, "TorreTia could not clear this user's moderation history. The existing history was kept unchanged.", "Clear Kick History", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        RefreshView();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Closing goes through the Dispatcher, so the Closed handler's cleanup and unsubscription run
    /// on the UI thread.
    /// </summary>
    private void Network_Retired(object? sender, EventArgs e)
    {
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            return;
        _ = Dispatcher.BeginInvoke(Close);
    }
}
