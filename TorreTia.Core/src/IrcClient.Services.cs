using System.Text.RegularExpressions;

namespace TorreTia.Core;

/// <summary>
/// Senders for network services (ChanServ, NickServ), IRC operator commands, NAMES requests and the
/// per-network ignore and notify lists kept on <see cref="Profile"/>.
/// </summary>
public sealed partial class IrcClient
{
    private const string DalnetServicesHost = "services.dal.net";

    // Channel (folded) -> the escaped channel name a DROP was confirmed for, with its expiry.
    private readonly Dictionary<string, (string Escaped, DateTime Expiry)> _pendingDropConfirmations = new();
    private bool _dropConfirmationWatchAttached;

    /// <summary>Clone hosts the clone protection leaves alone; set from the App's settings.</summary>
    public string[] IgnoredCloneHosts { get; set; } = [];

    /// <summary>
    /// The address to message a service at: on DALnet the nick at services.dal.net, elsewhere
    /// nick@host when the profile asks for the full address and the services host is known, else
    /// the bare nick.
    /// </summary>
    private string ServicesTarget(string serviceNick)
    {
        if (IsDalnetServices())
            return serviceNick + "@" + DalnetServicesHost;
        return Profile.UseFullServicesAddress && !string.IsNullOrEmpty(DetectedServicesHost)
            ? serviceNick + "@" + DetectedServicesHost
            : serviceNick;
    }

    private bool IsDalnetServices()
        => string.Equals(DetectedServicesSoftware, "DALnet", StringComparison.OrdinalIgnoreCase)
           || NetworkServicesCatalog.ResolveForProfile(NetworkName, Profile.Name, Profile.Host)
               .NetworkNames.Any(n => string.Equals(n, "DALnet", StringComparison.OrdinalIgnoreCase));

    private async Task<bool> SendToServiceAsync(string serviceNick, string command, CancellationToken ct)
    {
        // Nothing is sent before registration completes; false tells the menu the action was not
        // carried out.
        if (State != ConnectionState.Connected)
            return false;
        await SendAsync(IrcMessage.Format("PRIVMSG", ServicesTarget(serviceNick), command), ct).ConfigureAwait(false);
        return _connection.IsConnected;
    }

    /// <summary>
    /// Sends a command line to ChanServ. False when the client is not connected, so nothing went.
    /// </summary>
    public Task<bool> SendChatServAsync(string command, CancellationToken ct = default)
        => SendToServiceAsync("ChanServ", command, ct);

    /// <summary>Sends a command line to NickServ.</summary>
    public Task<bool> SendNickServCommandAsync(string command, CancellationToken ct = default)
        => SendToServiceAsync("NickServ", command, ct);

    /// <summary>
    /// A ChanServ action on one person. KICK, KICKBAN, BKICK and BKICKBAN take the text as the
    /// reason after the nick; the other commands (BAN, UNBAN, QUIET, UNQUIET) take the text as
    /// the mask in place of the nick. With <paramref name="textEmpty"/> only the nick is sent.
    /// </summary>
    public Task<bool> ChanServCommandAsync(string command, string channel, string nick, string text, bool textEmpty, CancellationToken ct = default)
    {
        var verb = command.Trim().ToUpperInvariant();
        var takesReason = verb is "KICK" or "KICKBAN" or "BKICK" or "BKICKBAN";
        var line = textEmpty
            ? $"{verb} {channel} {nick}"
            : takesReason ? $"{verb} {channel} {nick} {text}" : $"{verb} {channel} {text.Trim()}";
        return SendChatServAsync(line, ct);
    }

    /// <summary>
    /// Asks ChanServ why a person has their status: DALnet takes an optional access entry, Atheme
    /// only the nick, and other services have no WHY, so they get the access list.
    /// </summary>
    public Task<bool> ChanServWhyAsync(string channel, string nick, string? entry, CancellationToken ct = default)
    {
        if (IsDalnetServices())
            return SendChatServAsync(string.IsNullOrEmpty(entry) ? $"WHY {channel} {nick}" : $"WHY {channel} {nick} {entry}", ct);
        if (string.Equals(DetectedServicesSoftware, "Atheme", StringComparison.OrdinalIgnoreCase))
            return SendChatServAsync($"WHY {channel} {nick}", ct);
        return RequestChanServAccessListAsync(channel, ct);
    }

    public Task<bool> RegisterChannelAsync(string channel, CancellationToken ct = default)
        => SendChatServAsync("REGISTER " + channel, ct);

    /// <summary>Channel registration details (plain INFO, without the ALL detail).</summary>
    public Task<bool> RegistrationInfoAsync(string channel, CancellationToken ct = default)
        => SendChatServAsync("INFO " + channel, ct);

    public Task<bool> RequestChanServAccessListAsync(string channel, CancellationToken ct = default)
        => SendChatServAsync($"ACCESS {channel} LIST", ct);

    /// <summary>Asks for the access list again after a change (the same line as the request).</summary>
    public Task<bool> RefreshChanServAccessListAsync(string channel, CancellationToken ct = default)
        => RequestChanServAccessListAsync(channel, ct);

    public Task<bool> RequestAkickListAsync(string channel, CancellationToken ct = default)
        => SendChatServAsync($"AKICK {channel} LIST", ct);

    /// <summary>
    /// Sets your own access level on a channel ("ACCESS #chan SET level"), the line the menu's
    /// confirmation shows; <paramref name="confirmed"/> is the menu's confirmation flag.
    /// </summary>
    public Task<bool> SetChannelAccessAsync(string channel, string level, string confirmed, CancellationToken ct = default)
        => SendChatServAsync($"ACCESS {channel} SET {level}", ct);

    public Task<bool> InviteMeAsync(string channel, CancellationToken ct = default)
        => SendChatServAsync("INVITE " + channel, ct);

    /// <summary>
    /// Arms the answer to ChanServ's drop-confirmation request for a channel the user already
    /// confirmed dropping: when ChanServ asks to confirm with "DROP channel code" within a minute,
    /// the client replies with that line itself. <paramref name="escapedChannel"/> is the channel
    /// as written in the DROP command.
    /// </summary>
    public Task ConcealChanServDropConfirmationRequestAsync(string channel, string escapedChannel)
    {
        lock (_pendingDropConfirmations)
        {
            _pendingDropConfirmations[FoldIrcIdentifier(channel)] = (escapedChannel, DateTime.UtcNow.AddMinutes(1));
            if (!_dropConfirmationWatchAttached)
            {
                _dropConfirmationWatchAttached = true;
                MessageReceived += OnDropConfirmationCandidate;
            }
        }
        return Task.CompletedTask;
    }

    /// <summary>Disarms the drop confirmation for a channel (the DROP was not sent).</summary>
    public void ClearChanServDropConfirmationRequest(string channel)
    {
        lock (_pendingDropConfirmations)
            _pendingDropConfirmations.Remove(FoldIrcIdentifier(channel));
    }

    private void OnDropConfirmationCandidate(ChatMessageEventArgs e)
    {
        if (!e.IsNotice || !IrcEquals(e.FromNick, "ChanServ"))
            return;
        var match = Regex.Match(e.Text, @"\bDROP\s+(\S+)\s+(\S+)", RegexOptions.IgnoreCase);
        if (!match.Success)
            return;
        string escaped;
        lock (_pendingDropConfirmations)
        {
            var key = _pendingDropConfirmations.FirstOrDefault(p =>
                string.Equals(p.Value.Escaped, match.Groups[1].Value, StringComparison.OrdinalIgnoreCase)).Key;
            if (key is null || !_pendingDropConfirmations.Remove(key, out var pending) || pending.Expiry < DateTime.UtcNow)
                return;
            escaped = pending.Escaped;
        }
        ObserveBackgroundAsync(SendChatServAsync($"DROP {escaped} {match.Groups[2].Value}"));
    }

    /// <summary>
    /// Sends an operator command verb with its arguments as typed ("/kline mask :reason" gives
    /// "KLINE mask :reason"). OPERMOTD also arms the capture of its replies.
    /// </summary>
    public Task RunOperCommandAsync(string command, string? arguments, CancellationToken ct = default)
    {
        var verb = command.Trim().ToUpperInvariant();
        if (verb == "OPERMOTD")
            BeginOperMotdReplyCapture();
        return SendAsync(WithArguments(verb, arguments), ct);
    }

    public Task CheckUserAsync(string arguments, CancellationToken ct = default)
        => SendAsync(WithArguments("CHECK", arguments), ct);

    public Task ForceNickAsync(string nick, string newNick, CancellationToken ct = default)
        => SendAsync($"SANICK {nick} {newNick}", ct);

    /// <summary>An operator broadcast such as GLOBOPS, LOCOPS or CHATOPS.</summary>
    public Task SendOpersAsync(string command, string text, CancellationToken ct = default)
        => SendAsync(IrcMessage.Format(command.Trim().ToUpperInvariant(), text), ct);

    public Task RehashAsync(string? arguments, CancellationToken ct = default)
        => SendAsync(WithArguments("REHASH", arguments), ct);

    public Task WallopsAsync(string text, CancellationToken ct = default)
        => SendAsync(IrcMessage.Format("WALLOPS", text), ct);

    public Task DieAsync(string? arguments, CancellationToken ct = default)
        => SendAsync(WithArguments("DIE", arguments), ct);

    public Task RestartAsync(string? arguments, CancellationToken ct = default)
        => SendAsync(WithArguments("RESTART", arguments), ct);

    private static string WithArguments(string verb, string? arguments)
        => string.IsNullOrWhiteSpace(arguments) ? verb : verb + " " + arguments.Trim();

    public Task RequestNamesAsync(string channel, CancellationToken ct = default)
        => SendAsync($"NAMES {channel}", ct);

    /// <summary>
    /// Sends a MODE change with its arguments, e.g. ("#c", "+o", ["bob"]) gives "MODE #c +o bob".
    /// </summary>
    public Task SetModesAsync(string channel, string modeChangeString, string[] arguments, CancellationToken ct = default)
        => SetModesAsync(channel, arguments.Length == 0 ? modeChangeString : modeChangeString + " " + string.Join(' ', arguments), ct);

    /// <summary>True when our own nick holds op, half-op, protect or owner status in the channel.</summary>
    public bool CanModerateChannel(string channel)
        => TryGetChannelState(channel, out var state)
           && state.Users.TryGetValue(CurrentNick, out var self)
           && self.Modes.Overlaps(['o', 'h', 'a', 'q']);

    // Per-network lists. Nicks compare without case, and a nick is listed at most once.
    public void AddToIgnoreList(string nick) => AddToList(Profile.IgnoredNicks, nick);
    public void RemoveFromIgnoreList(string nick) => RemoveFromList(Profile.IgnoredNicks, nick);
    public void AddToFullIgnoreList(string nick) => AddToList(Profile.FullyIgnoredNicks, nick);
    public void RemoveFromFullIgnoreList(string nick) => RemoveFromList(Profile.FullyIgnoredNicks, nick);
    public void AddToNotifyList(string nick) => AddToList(Profile.NotifyOnlineNicks, nick);
    public void RemoveFromNotifyList(string nick) => RemoveFromList(Profile.NotifyOnlineNicks, nick);

    private static void AddToList(List<string> list, string nick)
    {
        if (!list.Contains(nick, StringComparer.OrdinalIgnoreCase))
            list.Add(nick);
    }

    private static void RemoveFromList(List<string> list, string nick)
        => list.RemoveAll(n => string.Equals(n, nick, StringComparison.OrdinalIgnoreCase));
}
