/*
 * Gives an IRC operator a window of command buttons, grouped by category, that collect arguments
 * through prompt dialogs, ask for confirmation on risky commands and send them through the
 * network's client. The window records the network's live session generation when it opens. Before
 * each send it checks that generation and the client's operator flag again, so an action started
 * on one connection is not sent on a reconnected one. Command_Click handles every button: it
 * blocks re-entry, disables all buttons, hands a few commands to multi-step helpers and otherwise
 * sends the command name followed by the typed arguments. Handlers on the network's Retired event
 * and the client's StateChanged event close the window, and both are removed when it closes.
 */
using TorreTia.App.Services;
using TorreTia.App.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace TorreTia.App.Views;

public partial class IrcOperatorToolsWindow : Window
{
    /// <summary>
    /// Shared network view model; every send, status line and session check in this window goes
    /// through it and its Client.
    /// </summary>
    private readonly NetworkViewModel _net;
    /// <summary>
    /// Session generation captured once at construction. EnsureLiveOperSession requires each
    /// click's generation to equal this value, so after a reconnect the window refuses to send even
    /// though a newer generation is current.
    /// </summary>
    private readonly long _windowSessionGeneration;
    /// <summary>
    /// Re-entry guard for Command_Click. It stays set across modal prompts and awaited sends and is
    /// cleared only in that method's finally block.
    /// </summary>
    private bool _commandInFlight;
    /// <summary>
    /// Set by the Closed handler; checked before writing status lines, showing message boxes or
    /// re-enabling buttons.
    /// </summary>
    private bool _isClosed;
    /// <summary>
    /// Every button created by BuildCommandButtons, used by the search filter and by the bulk
    /// disable and re-enable in Command_Click.
    /// </summary>
    private readonly List<Button> _commandButtons = [];

    public IrcOperatorToolsWindow(NetworkViewModel net)
    {
        _net = net;
        // Must run before NetworkText and the category panels are used below, because those
        // elements come from the XAML.
        InitializeComponent();
        _windowSessionGeneration = _net.CaptureLiveSessionGeneration();
        // Both subscriptions are undone in the Closed handler; otherwise the longer-lived network
        // and client would keep references to this closed window.
        _net.Retired += Network_Retired;
        _net.Client.StateChanged += Client_StateChanged;
        WindowPlacementService.Attach(this, "IrcOperatorTools");
        // The nickname is read once at opening and is not refreshed if it later changes.
        NetworkText.Text = net.Profile.Name + " — " + _net.Client.CurrentNick;
        BuildCommandButtons();
        Closed += (_, _) =>
        {
            _isClosed = true;
            _net.Retired -= Network_Retired;
            _net.Client.StateChanged -= Client_StateChanged;
        };
    }

    /// <summary>
    /// Checked at the start of a click against the window's own generation; on failure it shows a
    /// modal message box instead of writing to the status buffer as EnsureLiveOperSession does.
    /// </summary>
    private bool Ready()
    {
        if (_net.IsLiveSessionCurrent(_windowSessionGeneration)
            && _net.Client.IsOper) return true;
        MessageBox.Show(this,
            "This connection is no longer confirmed as an IRC operator. Reconnect or /OPER again, then reopen these tools.",
            "IRC Operator Tools", MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    private void BuildCommandButtons()
    {
        // Command table. Category selects the panel through PanelFor, NoArguments skips the
        // argument prompt, AllowEmptyArguments lets that prompt accept blank text, Confirm adds a
        // yes/no box, and Confirmation replaces the default question. Multi-word names such as
        // "TSCTL OFFSET" become the start of the raw line unchanged.
        var commands = new[]
        {
            new CommandSpec("WALLOPS", "<message>", "Send a wallops message.", "info"),
            new CommandSpec("GLOBOPS", "<message>", "Send a message to all IRC operators on the network.", "info"),
            new CommandSpec("LOCOPS", "<message>", "Send a message to IRC operators on the local server.", "info"),
            new CommandSpec("BOTMOTD", "", "Show the bot MOTD.", "info", NoArguments: true),
            new CommandSpec("OPERMOTD", "", "Show the operator MOTD.", "info", NoArguments: true),
            new CommandSpec("LUSERS", "", "Show network user/server statistics.", "info", NoArguments: true),
            new CommandSpec("TRACE", "<server|nick>", "Trace a server or nickname.", "info"),
            new CommandSpec("DNS", "[l|i]", "Show UnrealIRCd resolver diagnostics.", "info", AllowEmptyArguments: true),

            new CommandSpec("CHGHOST", "<nick> <host>", "Change another user's visible hostname.", "user"),
            new CommandSpec("CHGIDENT", "<nick> <ident>", "Change another user's ident.", "user"),
            new CommandSpec("CHGNAME", "<nick> <real name>", "Change another user's real name/gecos.", "user"),
            new CommandSpec("SAJOIN", "<nick> <channel>", "Force a user to join a channel.", "user"),
            new CommandSpec("SAPART", "<nick> <channel> [reason]", "Force a user to leave a channel.", "user"),
            new CommandSpec("SAMODE", "<channel> <mode...>", "Force a channel mode change.", "user"),
            new CommandSpec("SANICK", "<nick> <newnick>", "Force a nickname change (where supported).", "user"),
            new CommandSpec("SETHOST", "<host>", "Change your own displayed host.", "user"),
            new CommandSpec("SETIDENT", "<ident>", "Change your own ident.", "user"),
            new CommandSpec("VHOST", "<loginname> <password>", "Authenticate to a VHOST block.", "user"),
            new CommandSpec("KILL", "<nick> <reason>", "Disconnect a user from IRC.", "user", Confirm: true),
            new CommandSpec("TEMPSHUN", "<nick>", "Temporarily shun a user.", "user", Confirm: true),
            new CommandSpec("SHUN", "<user@host|nick> [duration] [reason]", "Prevent a user from executing most commands.", "user", Confirm: true),

            new CommandSpec("KLINE", "<user@host|nick> [duration] [reason]", "Add a server-local K-Line.", "ban", Confirm: true),
            new CommandSpec("GLINE", "<user@host|nick> [duration] [reason]", "Add a network-wide G-Line.", "ban", Confirm: true),
            new CommandSpec("ZLINE", "<*@ip|nick> [duration] [reason]", "Add a server-local Z-Line.", "ban", Confirm: true),
            new CommandSpec("GZLINE", "<*@ip|nick> [duration] [reason]", "Add a network-wide GZ-Line.", "ban", Confirm: true),
            new CommandSpec("ELINE", "<user@host> <bantypes> <expiry-time> <reason>", "Add a ban exception.", "ban", Confirm: true),
            new CommandSpec("SPAMFILTER", "<arguments>", "Manage UnrealIRCd spamfilters. Use HELPOP SPAMFILTER for syntax.", "ban", Confirm: true),
            new CommandSpec("DCCDENY", "<file-pattern> [reason]", "Add a DCC file-pattern deny.", "ban", Confirm: true),
            new CommandSpec("UNDCCDENY", "<file-pattern>", "Remove a DCCDENY entry.", "ban", Confirm: true),

            new CommandSpec("ADDMOTD", "<text>", "Append a line to the MOTD.", "server", Confirm: true),
            new CommandSpec("ADDOMOTD", "<text>", "Append a line to the operator MOTD.", "server", Confirm: true),
            new CommandSpec("CONNECT", "<servername>", "Ask the server to start a configured server link.", "server", Confirm: true),
            new CommandSpec("SDESC", "<description>", "Change the local server description.", "server", Confirm: true),
            new CommandSpec("SQUIT", "<server> [reason]", "Unlink a server.", "server", Confirm: true,
                Confirmation: "SQUIT will disconnect a server link. Continue?"),
            new CommandSpec("REHASH", "[servername|-global] [flag]", "Reload UnrealIRCd configuration.", "server", AllowEmptyArguments: true, Confirm: true),
            new CommandSpec("CLOSE", "", "Close pending incoming/outgoing connections.", "server", NoArguments: true, Confirm: true,
                Confirmation: "CLOSE can terminate pending server/client connections. Continue?"),
            new CommandSpec("RESTART", "[password] <reason>", "Restart UnrealIRCd.", "server", Confirm: true,
                Confirmation: "RESTART will restart the IRC server and disconnect users. Continue?"),
            new CommandSpec("DIE", "[password] <reason>", "Terminate UnrealIRCd.", "server", Confirm: true,
                Confirmation: "DIE will terminate the IRC server and disconnect every user on it. Continue?"),

            new CommandSpec("TSCTL TIME", "", "Show local server time/offset information.", "server", NoArguments: true),
            new CommandSpec("TSCTL ALLTIME", "", "Show time information for all linked servers.", "server", NoArguments: true),
            new CommandSpec("TSCTL OFFSET", "<+|-><seconds>", "Adjust the IRCd clock offset. High risk.", "server", Confirm: true,
                Confirmation: "TSCTL OFFSET can disrupt the network if used incorrectly. Only continue if you understand the server-time consequences.")
        };

        foreach (var c in commands)
        {
            // A trailing "..." marks buttons that open a prompt. The tooltip gets a syntax line
            // only when Syntax is not blank, e.g. KILL shows its description, then "Syntax: KILL
            // <nick> <reason>".
            var btn = new Button
            {
                Content = c.Name + "...",
                ToolTip = string.IsNullOrWhiteSpace(c.Syntax)
                    ? c.Description
                    : $"{c.Description}\nSyntax: {c.Name} {c.Syntax}",
                Tag = c
            };
            // Commands without arguments drop the ellipsis, so LUSERS shows as "LUSERS".
            if (c.NoArguments) btn.Content = c.Name;
            btn.Click += Command_Click;
            _commandButtons.Add(btn);
            // Tag carries the spec so the filter and Command_Click can recover it from the button
            // alone.
            PanelFor(c.Category).Children.Add(btn);
        }
    }

    private void CommandSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Whitespace-only input trims to empty and shows every button.
        var filter = CommandSearchBox.Text.Trim();
        foreach (var button in _commandButtons)
        {
            if (button.Tag is not CommandSpec c) continue;
            // Case-insensitive substring match over name, syntax and description. For example,
            // "line" shows KLINE, GLINE, ZLINE, GZLINE and ELINE, and also ADDMOTD and ADDOMOTD
            // through "Append a line".
            var haystack = $"{c.Name} {c.Syntax} {c.Description}";
            button.Visibility = filter.Length == 0
                || haystack.Contains(filter, StringComparison.OrdinalIgnoreCase)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Unmatched categories, including "server", fall to ServerPanel.
    /// </summary>
    private WrapPanel PanelFor(string category) => category switch
    {
        "info" => MessageInfoPanel,
        "user" => UserActionsPanel,
        "ban" => BanPanel,
        _ => ServerPanel,
    };

    /// <summary>
    /// async void event handler, so every failure is caught below rather than thrown to the caller.
    /// The finally block runs on every early return as well.
    /// </summary>
    private async void Command_Click(object sender, RoutedEventArgs e)
    {
        if (_commandInFlight) return;
        if (sender is not Button { Tag: CommandSpec spec }) return;
        if (!Ready()) return;
        _commandInFlight = true;
        // A fresh generation taken at click time; it is later compared with the window's
        // generation and with the session still current after the dialogs.
        var generation = _net.CaptureLiveSessionGeneration();
        // All buttons are disabled while one command runs, together with the _commandInFlight
        // flag.
        foreach (var button in _commandButtons) button.IsEnabled = false;

        try
        {
            if (spec.Name == "OPERMOTD")
            {
                // Commands that skip argument prompts are checked once, right before sending.
                if (!EnsureLiveOperSession(generation, spec.Name)) return;
                // Reply routing to the Status buffer is started before the request is sent, not
                // after.
                _net.BeginServerInfoReplyRouting("opermotd", _net.ServerBuffer);
                if (!await _net.TryRunLiveSessionSendAsync(generation,
                    () => _net.Client.RequestOperMotdAsync()))
                {
                    ReportInterrupted("OPERMOTD");
                    return;
                }
                _net.ServerBuffer.AddLine(MessageKind.System, "", "*** OPERMOTD requested.");
                return;
            }
            if (spec.Name == "LUSERS")
            {
                if (!EnsureLiveOperSession(generation, spec.Name)) return;
                _net.BeginServerInfoReplyRouting("lusers", _net.ServerBuffer);
                // LUSERS also marks a server-info query on the client before the raw send, which
                // OPERMOTD does not.
                _net.Client.BeginServerInfoQuery("lusers");
                if (!await _net.TryRunLiveSessionSendAsync(generation,
                    () => _net.Client.SendRawAsync("LUSERS")))
                {
                    ReportInterrupted("LUSERS");
                    return;
                }
                _net.ServerBuffer.AddLine(MessageKind.System, "", "*** LUSERS requested.");
                return;
            }
            // These commands need several separate prompts or extra steps, so each has its own
            // helper, which does its own session check and reporting.
            if (spec.Name == "SAJOIN")
            {
                await RunSaJoinAsync(generation);
                return;
            }
            if (spec.Name == "SAPART")
            {
                await RunSaPartAsync(generation);
                return;
            }
            if (spec.Name == "SANICK")
            {
                await RunSaNickAsync(generation);
                return;
            }
            if (spec.Name == "VHOST")
            {
                await RunVhostAsync(generation);
                return;
            }
            if (spec.Name is "DIE" or "RESTART")
            {
                await RunRestartOrDieAsync(spec, generation);
                return;
            }

            var args = "";
            if (!spec.NoArguments)
            {
                var prompt = string.IsNullOrWhiteSpace(spec.Syntax)
                    ? "Arguments for " + spec.Name
                    : $"Arguments for {spec.Name}\nSyntax: {spec.Name} {spec.Syntax}";
                // RenameGroupWindow serves as a generic text prompt here, and ResultName is the
                // entered text. With allowEmpty, e.g. DNS or REHASH can be sent with no arguments.
                var ask = new RenameGroupWindow(spec.Name, prompt, "", allowEmpty: spec.AllowEmptyArguments, actionText: "Send")
                {
                    Owner = this
                };
                // Cancelling the prompt ends the click without sending; finally re-enables the
                // buttons.
                if (ask.ShowDialog() != true) return;
                args = ask.ResultName;
            }

            if (spec.Confirm)
            {
                // Without a custom Confirmation the question repeats the full line, e.g. "Send
                // GLINE baduser 1d flood to the IRC server?".
                var question = spec.Confirmation
                    ?? ("Send " + spec.Name + (args.Length > 0 ? " " + args : "") + " to the IRC server?");
                if (MessageBox.Show(this, question,
                        spec.Name, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            }

            // Checked again after the dialogs because they can stay open while the connection
            // changes.
            if (!EnsureLiveOperSession(generation, spec.Name)) return;
            // Blank arguments send the bare name, e.g. "DNS"; otherwise there is one space, e.g.
            // "SDESC Main hub".
            var line = spec.Name + (args.Length == 0 ? "" : " " + args);
            // A false result means the session did not stay live for the send, which is reported
            // in Status rather than by a message box.
            if (!await _net.TryRunLiveSessionSendAsync(generation,
                () => _net.Client.SendRawAsync(line)))
            {
                ReportInterrupted(spec.Name);
                return;
            }
            _net.ServerBuffer.AddLine(MessageKind.System, "",
                "*** " + spec.Name + " request sent. Server replies will appear in Status or the configured operator log tab when available.");
        }
        catch (Exception ex)
        {
            // Errors are always logged. The message box appears only if the window is still open
            // and visible and the click's session is still current.
            ErrorLogService.Write("IrcOperatorToolsCommand", ex);
            if (!_isClosed && IsVisible && _net.IsLiveSessionCurrent(generation))
                MessageBox.Show(this, "The IRC operator command could not be sent: " + ex.Message,
                    "IRC Operator Tools", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _commandInFlight = false;
            if (!_isClosed)
            {
                // Re-enabling depends on the current connection state and operator flag, not on
                // the generation, so a disconnected or de-opered session leaves all buttons
                // disabled.
                var canUse = _net.State == TorreTia.Core.ConnectionState.Connected && _net.Client.IsOper;
                foreach (var button in _commandButtons) button.IsEnabled = canUse;
            }
        }
    }

    /// <summary>
    /// Nickname first, then channel, prefilled with "#". An empty result from either prompt
    /// cancels, but a channel left as just "#" is not empty and is sent.
    /// </summary>
    private async Task RunSaJoinAsync(long generation)
    {
        var user = new RenameGroupWindow("SAJOIN", "Nickname", "", actionText: "Next") { Owner = this };
        if (user.ShowDialog() != true || user.ResultName.Length == 0) return;
        var channel = new RenameGroupWindow("SAJOIN", "Channel", "#", actionText: "Join") { Owner = this };
        if (channel.ShowDialog() != true || channel.ResultName.Length == 0) return;
        if (!EnsureLiveOperSession(generation, "SAJOIN")) return;
        if (!await _net.TryRunLiveSessionSendAsync(generation,
            () => _net.Client.SaJoinAsync(user.ResultName, channel.ResultName)))
        {
            ReportInterrupted("SAJOIN");
            return;
        }
        _net.ServerBuffer.AddLine(MessageKind.System, "",
            $"*** SAJOIN request sent: {user.ResultName} → {channel.ResultName}.");
    }

    private async Task RunSaPartAsync(long generation)
    {
        var user = new RenameGroupWindow("SAPART", "Nickname", "", actionText: "Next") { Owner = this };
        if (user.ShowDialog() != true || user.ResultName.Length == 0) return;
        var channel = new RenameGroupWindow("SAPART", "Channel", "#", actionText: "Next") { Owner = this };
        if (channel.ShowDialog() != true || channel.ResultName.Length == 0) return;
        // The reason prompt accepts blank text and passes it on unchanged; only cancelling the
        // dialog stops SAPART.
        var reason = new RenameGroupWindow("SAPART", "Reason (optional)", "", allowEmpty: true, actionText: "Part") { Owner = this };
        if (reason.ShowDialog() != true) return;
        if (!EnsureLiveOperSession(generation, "SAPART")) return;
        if (!await _net.TryRunLiveSessionSendAsync(generation,
            () => _net.Client.SaPartAsync(user.ResultName, channel.ResultName, reason.ResultName)))
        {
            ReportInterrupted("SAPART");
            return;
        }
        _net.ServerBuffer.AddLine(MessageKind.System, "",
            $"*** SAPART request sent: {user.ResultName} → {channel.ResultName}.");
    }

    private async Task RunSaNickAsync(long generation)
    {
        var user = new RenameGroupWindow("SANICK", "Current nickname", "", actionText: "Next") { Owner = this };
        if (user.ShowDialog() != true || user.ResultName.Length == 0) return;
        var newNick = new RenameGroupWindow("SANICK", "New nickname", "", actionText: "Change nick") { Owner = this };
        if (newNick.ShowDialog() != true || newNick.ResultName.Length == 0) return;
        // SANICK has no Confirm flag in the table, so this helper asks its own confirmation naming
        // both nicknames.
        if (MessageBox.Show(this, $"Force {user.ResultName} to change nickname to {newNick.ResultName}?",
            "SANICK", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        if (!EnsureLiveOperSession(generation, "SANICK")) return;
        if (!await _net.TryRunLiveSessionSendAsync(generation,
            () => _net.Client.SendRawAsync("SANICK " + user.ResultName + " " + newNick.ResultName)))
        {
            ReportInterrupted("SANICK");
            return;
        }
        _net.ServerBuffer.AddLine(MessageKind.System, "",
            $"*** SANICK request sent: {user.ResultName} → {newNick.ResultName}. If the server rejects or disables SANICK, the reply will be shown in Status.");
    }

    private async Task RunVhostAsync(long generation)
    {
        var login = new RenameGroupWindow("VHOST", "Login name", "", actionText: "Next") { Owner = this };
        if (login.ShowDialog() != true || login.ResultName.Length == 0) return;
        // The password comes from a dedicated password dialog and goes only into the raw line; the
        // status message does not include it.
        var password = new PasswordPromptWindow("VHOST", "VHOST password", actionText: "Authenticate") { Owner = this };
        if (password.ShowDialog() != true) return;
        if (!EnsureLiveOperSession(generation, "VHOST")) return;
        if (!await _net.TryRunLiveSessionSendAsync(generation,
            () => _net.Client.SendRawAsync("VHOST " + login.ResultName + " " + password.PasswordValue)))
        {
            ReportInterrupted("VHOST");
            return;
        }
        _net.ServerBuffer.AddLine(MessageKind.System, "", "*** VHOST authentication request sent.");
    }

    /// <summary>
    /// Sequence: warning box with the spec's Confirmation, a required reason, an optional server
    /// password, a final confirmation, then the session check and send.
    /// </summary>
    private async Task RunRestartOrDieAsync(CommandSpec spec, long generation)
    {
        if (MessageBox.Show(this, spec.Confirmation,
            spec.Name, MessageBoxButton.YesNo, MessageBoxImage.Stop) != MessageBoxResult.Yes) return;
        var reason = new RenameGroupWindow(spec.Name, "Reason", "", actionText: "Next") { Owner = this };
        if (reason.ShowDialog() != true || reason.ResultName.Length == 0) return;
        var password = new PasswordPromptWindow(spec.Name,
            "Server DRpass password (leave blank if your server does not require one)", true,
            actionText: spec.Name == "DIE" ? "Terminate server" : "Restart server") { Owner = this };
        if (password.ShowDialog() != true) return;
        // An empty password adds nothing, so reason "maintenance" gives "RESTART :maintenance";
        // password p gives "RESTART p :maintenance".
        var prefix = password.PasswordValue.Length == 0 ? "" : password.PasswordValue + " ";
        if (MessageBox.Show(this, "Final confirmation: send " + spec.Name + " now?",
            spec.Name, MessageBoxButton.YesNo, MessageBoxImage.Stop) != MessageBoxResult.Yes) return;
        if (!EnsureLiveOperSession(generation, spec.Name)) return;
        if (!await _net.TryRunLiveSessionSendAsync(generation,
            () => _net.Client.SendRawAsync($"{spec.Name} {prefix}:{reason.ResultName}")))
        {
            ReportInterrupted(spec.Name);
            return;
        }
        _net.ServerBuffer.AddLine(MessageKind.System, "", "*** " + spec.Name + " request sent.");
    }

    /// <summary>
    /// Suppressed once the window has closed, so a send that finishes after closing adds nothing to
    /// Status.
    /// </summary>
    private void ReportInterrupted(string operation)
    {
        if (_isClosed) return;
        _net.ServerBuffer.AddLine(MessageKind.System, "",
            "*** " + operation + " did not complete on the IRC session that opened this action. Reopen/retry it on the current connection.");
    }

    /// <summary>
    /// Passes only when the click's generation is the window's, that generation is still live, and
    /// the client is still an operator; otherwise it writes a cancellation line to Status unless
    /// the window has closed.
    /// </summary>
    private bool EnsureLiveOperSession(long generation, string operation)
    {
        if (generation == _windowSessionGeneration
            && _net.IsLiveSessionCurrent(generation)
            && _net.Client.IsOper) return true;

        if (!_isClosed)
            _net.ServerBuffer.AddLine(MessageKind.System, "",
                "*** " + operation + " was cancelled because the IRC operator session changed.");
        return false;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Client_StateChanged(TorreTia.Core.ConnectionState state)
    {
        // Only the Disconnected state closes the window; other state changes are ignored.
        if (state != TorreTia.Core.ConnectionState.Disconnected || _isClosed) return;
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
        // Close is posted to the dispatcher, not called directly, and is skipped once dispatcher
        // shutdown has begun.
        Dispatcher.BeginInvoke(Close);
    }

    private void Network_Retired(object? sender, EventArgs e)
    {
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
        // Retirement closes the window whatever the connection state.
        Dispatcher.BeginInvoke(Close);
    }

    /// <summary>
    /// Immutable description of one command button; the optional flags default to a plain command
    /// that takes arguments and needs no confirmation.
    /// </summary>
    private sealed record CommandSpec(string Name, string Syntax, string Description, string Category,
        bool NoArguments = false, bool AllowEmptyArguments = false, bool Confirm = false, string? Confirmation = null);
}
