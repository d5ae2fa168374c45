/*
 * Builds the script and moderation context menus and the private-message sidebar for the main
 * window, and passes view-model events on to the UI thread. Script menu entries are filtered by
 * location and network filter and nested into group submenus. When clicked, an entry collects
 * prompted values before it runs its script alias. The PM sidebar follows the active query buffer
 * through the shared `_pmInfoNick` field and a single WHOIS subscription, then repaints from WHOIS
 * data, saved notes and translation preferences. Notification handling drops seen, muted or
 * alias-tracker lines first, then on the dispatcher checks triggers before the PM or mention
 * rules.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using System.Runtime.CompilerServices;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;
using TorreTia.Core;

namespace TorreTia.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Appends script-defined entries for one menu location to an existing menu. "nick" and
    /// "nicktext" menus also pick up "nick" entries, and they pick up "nickchannel" entries only
    /// when a channel is given.
    /// </summary>
    private void AddScriptContextMenus(ItemsControl menu, NetworkViewModel net, string location,
        BufferViewModel buffer, string nick, string channel,
        Style? itemStyle, Style? separatorStyle)
    {
        // With scripting turned off globally the menu is left exactly as the caller built it.
        if (!AppSettings.Instance.ScriptingEnabled) return;
        // Example: location "nicktext" with channel "#a" keeps entries whose Location is
        // "nicktext", "nick" or "nickchannel". With a blank channel the "nickchannel" entries are
        // dropped. All comparisons ignore case.
        var entries = net.ScriptManager.MenuEntries
            .Where(entry => entry.Location.Equals(location, StringComparison.OrdinalIgnoreCase)
                || ((location.Equals("nick", StringComparison.OrdinalIgnoreCase) || location.Equals("nicktext", StringComparison.OrdinalIgnoreCase))
                    && entry.Location.Equals("nick", StringComparison.OrdinalIgnoreCase))
                || ((location.Equals("nick", StringComparison.OrdinalIgnoreCase) || location.Equals("nicktext", StringComparison.OrdinalIgnoreCase))
                    && !string.IsNullOrWhiteSpace(channel)
                    && entry.Location.Equals("nickchannel", StringComparison.OrdinalIgnoreCase)))
            .Where(entry => ScriptMenuAppliesToNetwork(entry.NetworkFilter, net))
            .ToList();
        // No matching entries means nothing is added, not even the separator.
        if (entries.Count == 0) return;

        // The separator only divides script items from items already present, so a menu built only
        // from script entries has none at the top.
        if (menu.Items.Count > 0)
        {
            var separator = new Separator();
            if (separatorStyle != null) separator.Style = separatorStyle;
            menu.Items.Add(separator);
        }

        // Keyed by the full slash-joined path and ignoring case, so entries within this call that
        // share a prefix reuse one submenu. "Tools/Ops" and "tools/ops" end up in the same
        // submenu, whose header keeps the casing of the first entry seen.
        var groupMenus = new Dictionary<string, MenuItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries)
        {
            ItemsControl parent = menu;
            // Segments are trimmed and empty ones dropped, so " A//B " yields A then B. A blank
            // group places the item directly in the menu.
            var parts = string.IsNullOrWhiteSpace(entry.Group)
                ? Array.Empty<string>()
                : entry.Group.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var path = "";
            foreach (var part in parts)
            {
                path = path.Length == 0 ? part : path + "/" + part;
                if (!groupMenus.TryGetValue(path, out var group))
                {
                    group = new MenuItem { Header = part };
                    if (itemStyle != null) group.Style = itemStyle;
                    parent.Items.Add(group);
                    groupMenus[path] = group;
                }
                // Descends so the next segment, or finally the item itself, is added under this
                // submenu.
                parent = group;
            }

            var item = new MenuItem { Header = entry.Label };
            if (itemStyle != null) item.Style = itemStyle;
            if (!string.IsNullOrWhiteSpace(entry.Tooltip))
                item.ToolTip = entry.Tooltip;
            // The handler captures the network, buffer, nick and channel in effect when the menu
            // was built, so a click runs against that context.
            item.Click += (_, _) =>
                RunScriptMenuEntry(entry, net, buffer, nick, channel);
            parent.Items.Add(item);
        }
    }

    /// <summary>
    /// An empty, whitespace or "*" filter matches every network. Otherwise the filter is a
    /// comma-separated token list, and the network matches if any token matches any of the five
    /// identity strings below.
    /// </summary>
    private static bool ScriptMenuAppliesToNetwork(string filter, NetworkViewModel net)
    {
        if (string.IsNullOrWhiteSpace(filter) || filter == "*") return true;
        // A null bouncer network name or server name becomes "", and blank values are skipped by
        // the wildcard test.
        var values = new[]
        {
            net.Profile.Name,
            net.Profile.Host,
            net.Profile.BncNetworkName ?? "",
            net.Client.CurrentServerName ?? "",
            net.ConnectedServerDisplay
        };

        foreach (var rawToken in filter.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var token = rawToken;
            // Turns the token into an anchored, case-insensitive pattern in which * matches any
            // run and ? matches one character, with everything else literal. For example,
            // "*.libera.chat" escapes to "\*\.libera\.chat" and becomes "^.*\.libera\.chat$".
            var wildcard = "^" + System.Text.RegularExpressions.Regex.Escape(token)
                .Replace("\\*", ".*")
                .Replace("\\?", ".") + "$";
            if (values.Any(value => !string.IsNullOrWhiteSpace(value) &&
                    System.Text.RegularExpressions.Regex.IsMatch(value, wildcard, System.Text.RegularExpressions.RegexOptions.IgnoreCase)))
                return true;
            // A token without wildcards also matches as a substring, so "libera" matches host
            // "irc.libera.chat" even though the anchored pattern alone would fail.
            if (!token.Contains('*') && !token.Contains('?') &&
                values.Any(value => value.Contains(token, StringComparison.OrdinalIgnoreCase)))
                return true;
        }
        // Reached only when no token matched any value.
        return false;
    }

    /// <summary>
    /// Asks for confirmation, then shows one modal dialog per prompt in order and collects the
    /// answers as positional arguments. Cancelling any dialog stops before the alias runs.
    /// </summary>
    private void RunScriptMenuEntry(ScriptManager.ScriptMenuEntry entry, NetworkViewModel net,
        BufferViewModel buffer, string nick, string channel)
    {
        if (!string.IsNullOrWhiteSpace(entry.ConfirmText))
        {
            var confirm = MessageBox.Show(this, entry.ConfirmText, entry.Label,
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
            // Any answer other than Yes, including closing the box, cancels the entry.
            if (confirm != MessageBoxResult.Yes) return;
        }

        var arguments = new List<string>();
        foreach (var rawPrompt in entry.Prompts)
        {
            var prompt = rawPrompt.Trim();
            // A case-insensitive "password:" prefix selects the masked dialog, and its nine
            // characters are cut off. "password: Key" shows the label "Key", while "password:"
            // alone falls back to "Password".
            var password = prompt.StartsWith("password:", StringComparison.OrdinalIgnoreCase);
            if (password) prompt = prompt[9..].Trim();
            if (password)
            {
                var dlg = new PasswordPromptWindow(entry.Label,
                    prompt.Length == 0 ? "Password" : prompt, false, "Continue")
                { Owner = this };
                if (dlg.ShowDialog() != true) return;
                arguments.Add(dlg.PasswordValue);
            }
            else
            {
                // Other prompts use the text dialog with an empty starting value, and a blank
                // prompt is labelled "Value".
                var dlg = new RenameGroupWindow(entry.Label,
                    prompt.Length == 0 ? "Value" : prompt, "", false, "Save")
                { Owner = this };
                if (dlg.ShowDialog() != true) return;
                arguments.Add(dlg.ResultName);
            }
        }

        // Set before the alias runs, so anything reading the network's LastCommandBuffer during
        // the run sees this buffer.
        net.LastCommandBuffer = buffer;
        // A failed run that gave no message of its own gets a generic "not available" text. Any
        // non-blank error, from a failed or a successful run, is then shown as a warning.
        if (!net.ScriptManager.TryRunMenuAlias(entry.Alias, arguments, buffer, nick, channel, out var error) &&
            string.IsNullOrWhiteSpace(error))
        {
            error = "The script alias /" + entry.Alias + " is not available.";
        }
        if (!string.IsNullOrWhiteSpace(error))
            MessageBox.Show(this, error, "Script menu", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Reads the cached user and host for the nick from the client's channel state. An untracked
    /// nick yields (null, null), which the moderation menu treats as an unknown host.
    /// </summary>
    private static (string? User, string? Host) GetKnownHost(NetworkViewModel net, string channel, string nick)
    {
        if (net.Client.TryGetChannelUserState(channel, nick, out var state))
            return (state.User, state.Host);

        return (null, null);
    }

    /// <summary>
    /// Given a concrete host, produce a host-wide wildcard such as
    /// <c>*.example.com</c>. Two-letter country domains under a common
    /// second level (e.g. proxy.co.za → *.proxy.co.za) keep three labels.
    /// IP addresses and single-label hosts are returned unchanged.
    /// </summary>
    private static string WildcardDomain(string host)
    {
        // Null is treated as empty, and surrounding whitespace and dots are stripped, so
        // "host.example.com." is handled like "host.example.com".
        host = (host ?? string.Empty).Trim().Trim('.');
        if (host.Length == 0) return host;

        // IPv4 / IPv6-like strings are left alone.
        if (System.Net.IPAddress.TryParse(host, out _)) return host;

        // Empty labels from doubled dots are dropped before counting.
        var labels = host.Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (labels.Length < 2)
        {
            return host;
        }

        var tld = labels[^1];
        var second = labels[^2];
        // All three conditions must hold. "dsl.isp.com.au" gives "*.isp.com.au", while a bare
        // "co.uk" has only two labels and gives "*.co.uk". "a.b.example.com" fails the two-letter
        // test and gives "*.example.com".
        var shouldKeepThirdLabel =
            tld.Length == 2 &&
            (string.Equals(second, "co", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(second, "com", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(second, "net", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(second, "org", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(second, "gov", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(second, "edu", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(second, "ac", StringComparison.OrdinalIgnoreCase)) &&
            labels.Length >= 3;

        var suffix = shouldKeepThirdLabel
            ? string.Join('.', labels[^3..])
            : string.Join('.', labels[^2..]);
        return "*." + suffix;
    }

    /// <summary>
    /// Fills a nick menu with kick, ban, ban-mask and tempban items. Every leaf item is built
    /// through the caller's makeItem factory, and the kick and ban actions start their tasks
    /// without awaiting them.
    /// </summary>
    private void AddModerationItems(ItemsControl menu, NetworkViewModel net, string channel,
        string nick, BufferViewModel displayBuffer,
        Func<string, Action, bool, MenuItem> makeItem,
        Style? itemStyle)
    {
        var (user, host) = GetKnownHost(net, channel, nick);
        var haveHost = !string.IsNullOrEmpty(host);

        // When the host is unknown a lookup is requested, but the masks for this menu are computed
        // from the values captured now, so this menu still shows the nick-only fallback.
        if (!haveHost) net.RequestHostLookup(nick);

        menu.Items.Add(makeItem("Quick Kick", () =>
            _ = net.ExecuteKickViaPseudoAsync(channel, nick, "Removed by TorreTia"), true));
        menu.Items.Add(makeItem("Quick Ban", () => _ = net.ExecuteBanViaPseudoAsync(channel, nick, "Disruptive behaviour"), true));
        menu.Items.Add(makeItem("Kick...", () =>
        {
            var dlg = new ModerationReasonWindow("Kick " + nick, "Reason", "Removed by TorreTia") { Owner = this };
            // Kicks only when the dialog returns true, using the reason typed into it.
            if (dlg.ShowDialog() == true) _ = net.ExecuteKickViaPseudoAsync(channel, nick, dlg.ResultText);
        }, true));

        // Each mask submenu falls back to nick!*@* when no concrete host is known.
        MenuItem BuildBanMaskMenu(string label, Action<string> apply)
        {
            var submenu = new MenuItem { Header = label };
            if (itemStyle != null) submenu.Style = itemStyle;

            var masks = new List<string>();
            if (haveHost)
            {
                masks.Add("*!*@" + host);
                if (!string.IsNullOrEmpty(user)) masks.Add("*!" + user + "@" + host);
                var domain = WildcardDomain(host!);
                if (!string.Equals(domain, host, StringComparison.OrdinalIgnoreCase)) masks.Add("*!*@" + domain);
            }
            else
            {
                masks.Add(nick + "!*@*");
            }

            // Each iteration's lambda captures its own mask, so every item applies the mask it
            // displays.
            foreach (var mask in masks)
                submenu.Items.Add(makeItem(mask, () => apply(mask), true));
            return submenu;
        }

        // Logs the request in the display buffer, then passes the mask as both arguments to
        // ManageBansAsync.
        menu.Items.Add(BuildBanMaskMenu("Bans", mask =>
        {
            displayBuffer.AppendSystem($"Requested ban list for {mask}");
            _ = net.ManageBansAsync(channel, mask, mask);
        }));
        menu.Items.Add(BuildBanMaskMenu("Kick + Ban", mask =>
            _ = net.ExecuteBanKickViaPseudoAsync(channel, nick, mask)));

        // Tempban durations are grouped under a single submenu.
        var banAnchor = new MenuItem
        {
            Header = "Tempban",
        };
        if (itemStyle != null) banAnchor.Style = itemStyle;

        // Each duration becomes an item under the Tempban submenu, labelled like "Tempban (5
        // minutes)", using the user and host captured above.
        void AddTempbanDuration(string label, TimeSpan duration) =>
            AddBanActionForDuration(net, user, host, "Tempban (" + label + ")", banAnchor, itemStyle, channel, nick, duration);

        AddTempbanDuration("5 minutes", TimeSpan.FromMinutes(5));
        AddTempbanDuration("15 minutes", TimeSpan.FromMinutes(15));
        AddTempbanDuration("1 hour", TimeSpan.FromHours(1));
        AddTempbanDuration("1 day", TimeSpan.FromDays(1));
        // The submenu is added to the menu after all four durations are attached.
        menu.Items.Add(banAnchor);
    }

    /// <summary>
    /// Keeps at most one WHOIS subscription. The same network is a no-op, which avoids attaching
    /// the handler twice. Otherwise the old network is unhooked before the new one is hooked, and
    /// null only unsubscribes.
    /// </summary>
    private void SubscribePmInfoNetwork(NetworkViewModel? network)
    {
        if (ReferenceEquals(_pmInfoSubscribedNetwork, network)) return;
        if (_pmInfoSubscribedNetwork != null)
            _pmInfoSubscribedNetwork.WhoisInfoUpdated -= PmInfoNetwork_WhoisInfoUpdated;
        _pmInfoSubscribedNetwork = network;
        if (_pmInfoSubscribedNetwork != null)
            _pmInfoSubscribedNetwork.WhoisInfoUpdated += PmInfoNetwork_WhoisInfoUpdated;
    }

    /// <summary>
    /// Ignores updates while closing, when no PM nick is tracked, or for other nicks (compared
    /// ignoring case). The repaint is queued on the dispatcher with false, so a WHOIS-driven
    /// refresh does not request another WHOIS.
    /// </summary>
    private void PmInfoNetwork_WhoisInfoUpdated(WhoisInfo info)
    {
        if (_isClosing || string.IsNullOrWhiteSpace(_pmInfoNick)) return;
        if (!info.Nick.Equals(_pmInfoNick, StringComparison.OrdinalIgnoreCase)) return;
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;

        Dispatcher.BeginInvoke(new Action(() => RefreshPmUserInfoPanel(requestWhoisIfMissing: false)));
    }

    /// <summary>
    /// A query buffer named "VPN" (any case) is treated as a local report rather than a user, and
    /// the PM panel handlers skip it.
    /// </summary>
    private static bool IsLocalVpnReport(BufferViewModel buffer)
        => buffer.Kind == BufferKind.Query &&
           buffer.Name.Equals("VPN", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Non-query and VPN buffers clear the tracked nick and drop the subscription, so later WHOIS
    /// events are ignored. A raw debug buffer returns early and leaves the previous nick,
    /// subscription and panel text in place.
    /// </summary>
    private void RefreshPmUserInfoPanel(bool requestWhoisIfMissing)
    {
        var buffer = ViewModel.ActiveBuffer;
        if (buffer == null || buffer.Kind != BufferKind.Query || IsLocalVpnReport(buffer))
        {
            _pmInfoNick = null;
            SubscribePmInfoNetwork(null);
            return;
        }

        var nick = buffer.Name;
        var net = buffer.Network;
        if (net.IsRawDebugBuffer(buffer)) return;

        _pmInfoNick = nick;
        SubscribePmInfoNetwork(net);
        var networkName = net.Client.NetworkName ?? net.Profile.Name;
        var translationSource = AppSettings.Instance.GetPrivateMessageTranslationSourceLanguage(networkName, nick);
        // The flag surrounds the programmatic selection so the SelectionChanged handler does not
        // save it again. The finally clears the flag even if setting the value throws.
        _pmTranslationPreferenceLoading = true;
        try { PmTranslationLanguageCombo.SelectedValue = translationSource; }
        finally { _pmTranslationPreferenceLoading = false; }
        PmTranslationStatusText.Text = TranslationService.ConversationModeHint(translationSource);

        PmNickText.Text = nick;

        // info may be null here. The saved-person lookup uses the WHOIS user, host and account
        // when they exist.
        var info = net.GetLatestWhoisInfo(nick);
        var noteKey = UserNotesService.NetworkKey(net.Profile);
        var saved = UserNotesService.Instance.GetSavedPersonResolved(noteKey, nick, info?.User, info?.Host, info?.Account);

        if (info == null)
        {
            PmWhoisStatusText.Text = net.State == ConnectionState.Connected
                ? "No recent WHOIS yet. Refreshing…"
                : "Disconnected — showing saved local details only.";
            PmIdentityText.Text = BuildPmSavedIdentity(saved);
            PmStatusText.Text = "No recent WHOIS status is available.";
            PmChannelsText.Text = "No recent channel list is available.";

            // A WHOIS is requested only when the caller asks and the network is connected. Its
            // result comes back through WhoisInfoUpdated, which repaints without asking again.
            if (requestWhoisIfMissing && net.State == ConnectionState.Connected && !net.IsRawDebugBuffer(buffer))
                TaskReliability.Observe(net.RequestUserHistoryWhoisAsync(nick), "PM sidebar WHOIS");
        }
        else
        {
            PmWhoisStatusText.Text = "Latest WHOIS information";

            var identity = new List<string>();
            // Trim('@') drops the separator when one side is empty: user "u" with a null host
            // shows "u", and both empty gives "", which is skipped.
            var usernameHost = (info.User + "@" + info.Host).Trim('@');
            if (!string.IsNullOrWhiteSpace(usernameHost)) identity.Add(usernameHost);
            if (!string.IsNullOrWhiteSpace(info.RealName)) identity.Add(info.RealName);

            var realHostIp = WhoisDisplayFormatter.GetRealHostIp(info);
            if (!string.IsNullOrWhiteSpace(realHostIp)) identity.Add("Real host/IP: " + realHostIp);
            if (!string.IsNullOrWhiteSpace(info.ApproximateLocation)) identity.Add("Location: " + info.ApproximateLocation);

            // When WHOIS supplies no identity lines, the saved identity is shown instead.
            PmIdentityText.Text = identity.Count > 0
                ? string.Join("\n", identity)
                : BuildPmSavedIdentity(saved);

            var status = new List<string>();
            if (!string.IsNullOrWhiteSpace(info.Account))
                status.Add("Account: " + info.Account);
            if (!string.IsNullOrWhiteSpace(info.OperatorText))
                status.Add("Operator: " + info.OperatorText);
            if (!string.IsNullOrWhiteSpace(info.SquelchText))
                status.Add("Restriction: " + info.SquelchText);
            if (!string.IsNullOrWhiteSpace(info.ModesText))
                status.Add("Modes: " + info.ModesText);
            if (!string.IsNullOrWhiteSpace(info.Server))
                status.Add("Server: " + info.Server);
            if (info.IdleSeconds is { } idle)
                status.Add("Idle: " + FormatPmIdle(idle));

            PmStatusText.Text = status.Count > 0
                ? string.Join("\n", status)
                : "No special status reported.";

            PmChannelsText.Text = info.Channels.Count > 0
                ? string.Join(" ", info.Channels)
                : "No channels reported by WHOIS.";
        }

        // The local time and the note are filled in both branches, whether WHOIS data exists or
        // not.
        PmLocalTimeText.Text = UserNotesService.Instance.GetLocalTimeDisplay(noteKey, nick)
            ?? "Not set — use Edit note… to add it.";

        var note = UserNotesService.Instance.GetNoteTextResolved(noteKey, nick, info?.User, info?.Host, info?.Account);
        PmNoteText.Text = string.IsNullOrWhiteSpace(note) ? "No local note saved." : note;
    }

    private static string BuildPmSavedIdentity(UserNote? saved)
    {
        if (saved == null) return "No saved identity details.";

        var fields = new List<string>();
        // The same Trim('@') rule applies, so an ident without a host shows just the ident.
        var usernameHost = (saved.ManualIdent + "@" + saved.ManualHost).Trim('@');
        if (!string.IsNullOrWhiteSpace(usernameHost)) fields.Add(usernameHost);
        if (!string.IsNullOrWhiteSpace(saved.ManualRealName)) fields.Add(saved.ManualRealName);
        if (!string.IsNullOrWhiteSpace(saved.ManualAccount)) fields.Add("Account: " + saved.ManualAccount);

        return fields.Count > 0 ? string.Join("\n", fields) : "No saved identity details.";
    }

    /// <summary>
    /// Negative input is clamped to zero, and only the two largest units are shown. 90061 gives "1d
    /// 1h 1m", 3725 gives "1h 2m", 125 gives "2m 5s" and 42 gives "42s".
    /// </summary>
    private static string FormatPmIdle(long seconds)
    {
        var t = TimeSpan.FromSeconds(Math.Max(0, seconds));
        if (t.TotalDays >= 1) return $"{(int)t.TotalDays}d {t.Hours}h {t.Minutes}m";
        if (t.TotalHours >= 1) return $"{(int)t.TotalHours}h {t.Minutes}m";
        if (t.TotalMinutes >= 1) return $"{(int)t.TotalMinutes}m {t.Seconds}s";
        return $"{t.Seconds}s";
    }

    private void PmTranslationLanguageCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips selections made during a panel refresh and values that are not strings. The
        // preference is keyed by network and nick, the same way RefreshPmUserInfoPanel reads it.
        if (_pmTranslationPreferenceLoading) return;
        if (ViewModel.ActiveBuffer is not { Kind: BufferKind.Query } buffer || IsLocalVpnReport(buffer)) return;
        if (PmTranslationLanguageCombo.SelectedValue is not string language) return;

        var networkName = buffer.Network.Client.NetworkName ?? buffer.Network.Profile.Name;
        AppSettings.Instance.SetPrivateMessageTranslationSourceLanguage(networkName, buffer.Name, language);
        // When saving fails, the preference set above still applies in memory, and the status text
        // says so.
        var saved = AppSettings.Instance.TrySave();
        var hint = TranslationService.ConversationModeHint(language);
        PmTranslationStatusText.Text = saved
            ? "Saved. " + hint
            : "Preference is active for this session, but TorreTia could not save it to disk. " + hint;
    }

    private void PmRefreshWhois_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel.ActiveBuffer is not { Kind: BufferKind.Query } buffer || IsLocalVpnReport(buffer) || buffer.Network.IsRawDebugBuffer(buffer))
            return;

        // The status is set immediately, and the panel updates again when the WHOIS event arrives.
        PmWhoisStatusText.Text = "Requesting WHOIS…";
        TaskReliability.Observe(buffer.Network.RequestUserHistoryWhoisAsync(buffer.Name), "PM sidebar manual WHOIS");
    }

    private void PmWhoisCard_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel.ActiveBuffer is not { Kind: BufferKind.Query } buffer || IsLocalVpnReport(buffer))
            return;

        // Opened non-modally, so the main window stays usable.
        var window = new UserHistoryWindow(buffer.Network, buffer.Name) { Owner = this };
        window.Show();
    }

    private void PmEditNote_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel.ActiveBuffer is not { Kind: BufferKind.Query } buffer)
            return;

        var dlg = new UserNoteWindow(
            UserNotesService.NetworkKey(buffer.Network.Profile),
            buffer.Name,
            buffer.Network)
        {
            Owner = this
        };

        // Blocks until the note dialog closes, then repaints so the edited note and local time
        // appear.
        dlg.ShowDialog();
        RefreshPmUserInfoPanel(requestWhoisIfMissing: false);
    }

    private void OnExpandRequested(NetworkViewModel network)
    {
        // Expansion is queued so it runs on the UI thread after the current work finishes.
        if (_isClosing || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
        Dispatcher.BeginInvoke(new Action(() => ExpandNetworkInTree(network)));
    }

    private void OnChannelListRequested(NetworkViewModel network, string? query)
    {
        // These request handlers all do nothing once the window is closing.
        if (_isClosing) return;
        ShowChannelListWindow(network, query);
    }

    private void OnTitleBarChangeRequested(string? text)
    {
        if (_isClosing) return;
        // A null title restores the application's display name.
        Title = text ?? AppInfo.DisplayName;
    }

    private void OnDccOfferRequested(NetworkViewModel network, DccOffer offer)
    {
        if (_isClosing) return;
        ShowDccOfferWindow(network, offer);
    }

    private void OnDccChatOfferRequested(NetworkViewModel network, DccChatOffer offer)
    {
        if (_isClosing) return;
        ShowDccChatOfferWindow(network, offer);
    }

    private void OnServerCommandRequested(NetworkViewModel network, BufferViewModel buffer, ServerCommandRequest request)
    {
        if (_isClosing) return;
        // The async command is observed so a failure is reported under this label rather than
        // lost.
        TaskReliability.Observe(HandleServerCommandAsync(network, buffer, request), "Notification server command");
    }

    private void OnUserNotesChanged()
    {
        if (_isClosing || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;

        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Checked again because the window may start closing between queueing and running.
            if (_isClosing) return;
            // Channel user lists on every network are refreshed so changed notes show up there,
            // and then the local time and the PM panel.
            foreach (var buffer in ViewModel.NetworkGroups.SelectMany(group => group.Networks).SelectMany(network => network.Buffers)
                         .Where(buffer => buffer.Kind == BufferKind.Channel))
            {
                buffer.RefreshUsers();
            }

            RefreshActiveUserLocalTime();
            RefreshPmUserInfoPanel(requestWhoisIfMissing: false);
        }));
    }

    private void OnNotifyWorthy(BufferViewModel buffer, MessageLine triggerLine)
    {
        // Captured on arrival, and later used to decide whether to request window attention.
        var appIsActive = IsActive;
        if (buffer.IsRetired || ConversationAttentionPolicy.IsAlreadySeen(buffer.IsActive, appIsActive)) return;
        if (buffer.IsNotificationMuted) return;

        var plainTriggerText = MircTextFormatter.StripFormatting(triggerLine.Text);
        // Alias-tracker lines and host-sharing notices never notify. They are matched on the text
        // with formatting stripped.
        if (triggerLine.Kind == MessageKind.AliasTracker ||
            plainTriggerText.StartsWith("↳ Also known as:", StringComparison.OrdinalIgnoreCase) ||
            (plainTriggerText.StartsWith("*** ", StringComparison.Ordinal) &&
             plainTriggerText.Contains(" shares a host with ", StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        // Consult per-channel notification profile before the global red-dot mute.
        ChannelBehaviorProfile? channelProfile = null;
        if (buffer.Kind == BufferKind.Channel)
        {
            channelProfile = AppSettings.Instance.GetChannelBehaviorProfile(
                buffer.Network.Client.NetworkName ?? buffer.Network.Profile.Name,
                buffer.Name);
            bool globallyMuted = buffer.Network.Profile.MutedNotificationChannels
                .Contains(buffer.Name, StringComparer.OrdinalIgnoreCase);
            // A per-channel NotificationsEnabled value wins when set, and the global mute list
            // decides only when it is null. A channel on the mute list still notifies when its
            // profile says true.
            if (!(channelProfile.NotificationsEnabled ?? !globallyMuted)) return;
        }

        Dispatcher.BeginInvoke(() =>
        {
            if (buffer.IsRetired || ConversationAttentionPolicy.IsAlreadySeen(buffer.IsActive, IsActive)) return;
            // Captured before any change, to detect the first notification and to compare activity
            // times.
            var wasNotified = buffer.IsNotified;
            var previousActivity = buffer.LastQualifyingActivity;

            // Watched status compares query names directly and channel names with the leading '#'
            // removed.
            var match = TriggerService.EvaluateFirst(
                buffer.Network.Profile.Triggers,
                triggerLine.Text,
                triggerLine.Sender,
                isActiveBuffer: buffer.IsActive,
                isWatchedBuffer: buffer.Kind == BufferKind.Query
                    ? buffer.Network.Profile.WatchBuffers.Contains(buffer.Name, StringComparer.OrdinalIgnoreCase)
                    : buffer.Network.Profile.WatchBuffers.Contains(buffer.Name.TrimStart('#'), StringComparer.OrdinalIgnoreCase));
            // When ProcessTriggerMatch accepts a trigger match, it ends the handling here and
            // skips the PM or mention rules and the alert below.
            if (match != null && ViewModel.ProcessTriggerMatch(buffer, triggerLine, match))
            {
                if (!buffer.IsActive)
                    TabActivityPresenter.SignalAttention(buffer, triggerLine.Timestamp);
                else if (!appIsActive)
                    ApplicationAttentionService.RequestUserAttention(this);
                return;
            }
            var settings = AppSettings.Instance;

            if (buffer.Kind == BufferKind.Query)
            {
                // A PM needs global PM notifications, the network's private-message trigger, and
                // at least one of sound or flash.
                if (!settings.NotifyOnPm || !buffer.Network.Profile.EnablePrivateMessageTrigger) return;

                if (!settings.PlaySoundOnPm && !settings.FlashOnPm) return;

                buffer.IsNotified = true;
                if (buffer.IsActive)
                    TabActivityPresenter.ClearPresentation(buffer);
                // The count and attention signal fire only on the change into the notified state,
                // so further PMs while notified do not raise the count.
                if (!wasNotified)
                {
                    TabActivityPresenter.SignalAttention(buffer, triggerLine.Timestamp);
                    buffer.NotificationCount++;
                }
                if (!appIsActive)
                    ApplicationAttentionService.RequestUserAttention(this);
            }
            else if (buffer.Kind == BufferKind.Channel)
            {
                // Trailing underscores are trimmed from our nick, and the nick must be bounded by
                // an edge or a non-nick character. "bob" matches "bob: hi" and "hey, bob" but not
                // "bobby". Watched channels skip this mention test.
                var nick = System.Text.RegularExpressions.Regex.Escape(buffer.Network.Client.CurrentNick.TrimEnd('_'));
                var isWatched = buffer.Network.Profile.WatchBuffers.Contains(buffer.Name.TrimStart('#'), StringComparer.OrdinalIgnoreCase);
                if (!isWatched &&
                    !System.Text.RegularExpressions.Regex.IsMatch(plainTriggerText,
                        @"(^|[^A-Za-z0-9_\-\[\]\\^{}|`])" + nick + "([^A-Za-z0-9_\\-\\[\\]\\\\^{}|`]|$)",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    return;

                buffer.IsNotified = true;
                if (buffer.IsActive)
                    TabActivityPresenter.ClearPresentation(buffer);
                // Red maps to Critical and Amber to High, and any other colour leaves the level
                // unchanged.
                switch (channelProfile?.TabColour)
                {
                    case ChannelTabColor.Red:   buffer.NotificationHighlightLevel = ChannelHighlightLevel.Critical; break;
                    case ChannelTabColor.Amber: buffer.NotificationHighlightLevel = ChannelHighlightLevel.High; break;
                }
                // A default timestamp is replaced by the current UTC time, and attention is
                // signalled again only if this line is newer than the last qualifying activity.
                var triggerTime = triggerLine.Timestamp == default ? DateTime.UtcNow : triggerLine.Timestamp;
                if (previousActivity == null || AttentionEventTime.EffectiveTimeUtc(triggerTime) > previousActivity.Value)
                    TabActivityPresenter.SignalAttention(buffer, triggerLine.Timestamp);

                // A Highlight tab colour counts every mention, while other channels count only the
                // first since the buffer became notified.
                if (!wasNotified)
                    buffer.NotificationCount++;
                else if (channelProfile?.TabColour == ChannelTabColor.Highlight)
                    buffer.NotificationCount++;

                if (!appIsActive)
                    ApplicationAttentionService.RequestUserAttention(this);
            }
            // A private message or mention that got this far also raises the sound, speech, toast and tray alert.
            if (buffer.Kind is BufferKind.Query or BufferKind.Channel)
                new MentionAlertScope { window = this, buffer = buffer, channelProfile = channelProfile, plainTriggerText = plainTriggerText, triggerLine = triggerLine }.RaiseAlert();
        });
    }

    /// <summary>
    /// Wait for the TreeView's container for <paramref name="item"/> to be realised,
    /// then invoke <paramref name="onFound"/> on the UI thread. Called when the
    /// item's parent has just had its IsExpanded toggled — the ItemContainerGenerator
    /// produces children asynchronously, so this retries once the layout settles.
    /// </summary>
    private static void FindContainerThen(System.Windows.Controls.ItemsControl parent, object item, Action<TreeViewItem> onFound)
    {
        // Forces pending layout so the container may already exist and can be used at once.
        parent.UpdateLayout();
        if (parent.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem found)
        {
            onFound(found);
            return;
        }

        // One retry at Loaded priority. If the container is still not realised, onFound is not
        // called.
        parent.Dispatcher.BeginInvoke(() =>
        {
            if (parent.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem again)
                onFound(again);
        }, DispatcherPriority.Loaded);
    }

    private void EnsureRecentQueryHistory(BufferViewModel buffer)
    {
        // The set's Add returns false for a buffer already tried, so the restore runs at most once
        // per buffer object, even if it failed.
        if (buffer.Kind != BufferKind.Query || buffer.IsRetired) return;
        if (!_queryHistoryRestoreAttempted.Add(buffer)) return;

        TaskReliability.Observe(
            QueryHistoryRestoreService.RestoreRecentAsync(buffer, MaxPendingLiveMessageRenders),
            "PM local-history restore");
    }
    private ScrollViewer? GetMessageScrollViewer()
    {
        // Finds the ScrollViewer inside MessageDisplay on first use and attaches ScrollChanged
        // once. If none is found yet, null is returned and the search repeats on the next call.
        if (_messageScrollViewer == null)
        {
            _messageScrollViewer = FindVisualChild<ScrollViewer>(MessageDisplay);
            if (_messageScrollViewer != null)
                _messageScrollViewer.ScrollChanged += MessageScrollViewer_ScrollChanged;
        }

        return _messageScrollViewer;
    }
    private void MessageDisplay_SelectionPreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Starts a new press: the dragged flag is reset and the start point is taken relative to
        // MessageDisplay.
        _messageSelectionPointerDown = true;
        _messageSelectionDragged = false;
        _messageSelectionStart = e.GetPosition(MessageDisplay);
        // Counts as starting at the bottom only when the view is near the bottom and auto-scroll
        // is not paused.
        _messageSelectionStartedAtBottom = IsMessageDisplayNearBottom() && !_messageAutoScrollPaused;
    }
}
