namespace TorreTia.Core;

public sealed partial class IrcClient : IAsyncDisposable
{
    /// <summary>
    /// Surfaces one entry of a ban, exception or invite-exception list reply as
    /// (channel, list type, mask, set-by, set-at).
    ///
    /// Numeric shapes:
    ///   :server 367 me #chan mask setter setTS         ban list (+b)
    ///   :server 348 me #chan mask setter setTS         exception list (+e)
    ///   :server 346 me #chan mask setter setTS         invite exception list (+I)
    /// The setter and TS are optional. Missing fields are passed through as null
    /// rather than guessed.
    /// </summary>
    private void RaiseBanListEntry(IrcMessage msg, string listType)
    {
        // Need at least: me, channel, mask. Tolerate a missing setter / TS.
        if (msg.Parameters.Count < 3)
        {
            return;
        }

        string channel = msg.Parameters[1];
        string mask = msg.Parameters[2];
        // The setter is null when the server sends only channel and mask.
        string? setter = msg.Parameters.Count >= 4 ? msg.Parameters[3] : null;
        DateTimeOffset? setAt = null;
        // A missing or non-numeric timestamp leaves setAt null instead of guessing a time.
        if (msg.Parameters.Count >= 5 && long.TryParse(msg.Parameters[4], out long unixSeconds))
        {
            setAt = DateTimeOffset.FromUnixTimeSeconds(unixSeconds);
        }

        BanListEntry?.Invoke(channel, listType, mask, setter, setAt);
    }

    /// <summary>
    /// Apply a user-MODE change string (e.g. "+io-w") to our local set, then fire the
    /// UserModesInfo event so the UI can update its status line. The event is fired even
    /// when nothing changed, so the UI's "(none set)" placeholder is replaced as soon as we know.
    /// </summary>
    private void ApplyUserModeString(string modeString)
    {
        bool adding = true;
        foreach (char c in modeString)
        {
            switch (c)
            {
                case '+':
                    adding = true;
                    break;
                case '-':
                    adding = false;
                    break;
                default:
                    // Adding a letter already present, or removing one that is absent, changes
                    // nothing.
                    if (adding) _userModes.Add(c);
                    else _userModes.Remove(c);
                    break;
            }
        }

        // Ordinal order puts uppercase before lowercase; a set of {i, R, o} shows as "+Rio".
        string display = _userModes.Count == 0
            ? "(none set)"
            : "+" + string.Concat(_userModes.OrderBy(c => c));
        UserModesInfo?.Invoke(display);
    }

    /// <summary>
    /// Apply an incoming MODE +/-chars to a channel's mode state, walking the parameter list
    /// per the network's PREFIX and CHANMODES mapping. +k and +l have dedicated slots, other
    /// parameter modes go to ParameterModes, member prefix modes go to the member's record,
    /// and +b changes are raised as ChannelBanChanged. Remaining letters are tracked in the
    /// generic Modes set so +m / +t / +n type modes still show up somewhere.
    /// </summary>
    private void ApplyModeString(ChannelState chan, string modeString, IReadOnlyList<string> parameters, string setBy = "")
    {
        int paramIndex = 0;
        bool adding = true;
        foreach (char c in modeString)
        {
            switch (c)
            {
                case '+':
                    adding = true;
                    break;
                case '-':
                    adding = false;
                    break;
                default:
                {
                    // A letter listed both in PREFIX and in a CHANMODES class is treated as a
                    // member prefix, because that branch is tested first.
                    bool isPrefix = _prefixLetters.IndexOf(c) >= 0;
                    bool isTypeA = _chanModesA.IndexOf(c) >= 0;
                    bool isTypeB = _chanModesB.IndexOf(c) >= 0;
                    bool isTypeC = _chanModesC.IndexOf(c) >= 0;

                    // Always-params: A,B,prefix. Param-on-set: C when adding. Type D never.
                    bool needsParam = isPrefix || isTypeA || isTypeB || (isTypeC && adding);
                    string? param = null;
                    // When the list runs short, param stays null; every branch below then leaves
                    // its state unchanged instead of reading past the end.
                    if (needsParam && paramIndex < parameters.Count)
                    {
                        param = parameters[paramIndex++];
                    }

                    if (isPrefix)
                    {
                        if (param != null && TryGetChannelUser(chan, param, out ChannelUser? user))
                        {
                            if (adding) user.Modes.Add(c);
                            else user.Modes.Remove(c);
                        }
                    }
                    else if (isTypeA)
                    {
                        // List-style channel modes: only +b / -b is surfaced; other lists
                        // are not tracked here.
                        if (c == 'b' && param != null)
                        {
                            ChannelBanChanged?.Invoke(new ChannelBanChangedEventArgs
                            {
                                Channel = chan.Name,
                                Adding = adding,
                                Mask = param,
                                SetBy = setBy,
                            });
                        }
                    }
                    else if (isTypeB)
                    {
                        // Channel key: dedicated slot rather than ParameterModes.
                        if (c == 'k')
                        {
                            if (adding)
                            {
                                if (param != null) chan.Key = param;
                            }
                            else
                            {
                                // -k clears the key whatever argument came with it; that argument
                                // has still been consumed above, so later letters keep their
                                // alignment.
                                chan.Key = null;
                            }
                        }
                        else
                        {
                            if (adding)
                            {
                                if (param != null) chan.ParameterModes[c] = param;
                            }
                            else
                            {
                                chan.ParameterModes.Remove(c);
                            }
                        }
                    }
                    else if (isTypeC)
                    {
                        // Member limit: dedicated slot so the UI can format "+l N" without
                        // walking the parameter dictionary.
                        if (c == 'l')
                        {
                            if (adding)
                            {
                                // A non-numeric limit is ignored, so the previous limit stays in
                                // place.
                                if (param != null && int.TryParse(param, out int limited))
                                {
                                    chan.Limit = limited;
                                }
                            }
                            else
                            {
                                chan.Limit = null;
                            }
                        }
                        else
                        {
                            if (adding)
                            {
                                if (param != null) chan.ParameterModes[c] = param;
                            }
                            else
                            {
                                chan.ParameterModes.Remove(c);
                            }
                        }
                    }
                    else
                    {
                        // Letters in no PREFIX or CHANMODES list land here and consume no
                        // parameter.
                        if (adding) chan.Modes.Add(c);
                        else chan.Modes.Remove(c);
                    }
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Display string for the channel modeline (e.g. "+kt secret", "(none set)").
    /// Mode letters are sorted, and their parameters follow in the same order.
    /// </summary>
    public string FormatChannelModes(ChannelState channel)
    {
        // A copy, so adding k, l and parameter letters never changes channel.Modes.
        HashSet<char> angles = new(channel.Modes);
        foreach (char c in channel.ParameterModes.Keys) angles.Add(c);
        if (!string.IsNullOrEmpty(channel.Key)) angles.Add('k');
        if (channel.Limit.HasValue) angles.Add('l');

        if (angles.Count == 0)
            return "(none set)";

        // Ordinal char order puts uppercase first. Modes {n,t}, key "secret" and limit 50 give
        // "+klnt secret 50"; parameters follow their letters' order.
        char[] sorted = angles.OrderBy(c => c).ToArray();
        var parameters = new List<string>();
        foreach (char c in sorted)
        {
            if (c == 'k' && !string.IsNullOrEmpty(channel.Key))
            {
                parameters.Add(channel.Key!);
                continue;
            }
            if (c == 'l' && channel.Limit.HasValue)
            {
                parameters.Add(channel.Limit.Value.ToString());
                continue;
            }
            // A letter held both in Modes and in ParameterModes appears once, because the set
            // removes duplicates.
            if (channel.ParameterModes.TryGetValue(c, out string? val))
            {
                parameters.Add(val);
            }
        }

        string lead = "+" + new string(sorted);
        return parameters.Count == 0 ? lead : lead + " " + string.Join(' ', parameters);
    }

    /// <summary>
    /// On DALnet, after registration had to fall back from the preferred nickname, asks
    /// NickServ to GHOST and then RELEASE the preferred nickname (at most once per
    /// connection) and requests it again. The password is never echoed to the UI.
    /// </summary>
    private async Task TryRecoverPreferredNickAfterIdentifyAsync()
    {
        // Captured before any await, so IsCycleSessionCurrent can detect a reconnect or disconnect that
        // happens during the delays below.
        int generation = _connectionGeneration;
        CancellationToken sessionToken = CurrentSessionToken;
        string preferredNick = Profile.Nickname?.Trim() ?? string.Empty;
        if (State != ConnectionState.Connected ||
            _registrationNickCollisionCount <= 0 ||
            string.IsNullOrWhiteSpace(preferredNick) ||
            IrcEquals(CurrentNick, preferredNick) ||
            string.IsNullOrWhiteSpace(Profile.ServicesPassword) ||
            NetworkName?.Contains("dalnet", StringComparison.OrdinalIgnoreCase) != true ||
            _preferredNickRecoveryGeneration == generation)
        {
            return;
        }

        // Set before the try block, so a GHOST attempt that throws or is cancelled still uses up
        // the single attempt for this generation.
        _preferredNickRecoveryGeneration = generation;
        try
        {
            if (!IsCycleSessionCurrent(generation, sessionToken))
            {
                return;
            }

            ServicesConvention convention = NetworkServicesCatalog.Resolve(NetworkName);
            string servicesTarget = Profile.UseFullServicesAddress && !string.IsNullOrEmpty(DetectedServicesHost)
                ? convention.ServicesNick + "@" + DetectedServicesHost
                : convention.ServicesNick;

            ServerInfoLine?.Invoke($"*** Preferred nickname {preferredNick} is busy; requesting DALnet NickServ GHOST (password hidden)...");
            await PrivmsgAsync(servicesTarget, "GHOST " + preferredNick + " " + Profile.ServicesPassword, sessionToken).ConfigureAwait(false);
            // A 350 ms gap between GHOST and RELEASE, checked against the session afterwards.
            await Task.Delay(350, sessionToken).ConfigureAwait(false);
            if (!IsCycleSessionCurrent(generation, sessionToken))
            {
                return;
            }

            // Continuations run asynchronously, so whoever completes this waiter does not run the
            // rest of this method inline on its own thread.
            TaskCompletionSource<bool> releaseWaiter = new(TaskCreationOptions.RunContinuationsAsynchronously);
            // Publishing the waiter through the field is how a RELEASE reply can end the
            // four-second wait early.
            _preferredNickReleaseReply = releaseWaiter;
            try
            {
                await PrivmsgAsync(servicesTarget, "RELEASE " + preferredNick + " " + Profile.ServicesPassword, sessionToken).ConfigureAwait(false);
                // A cancelled session token ends the delay task, which WhenAny returns without
                // throwing; the IsCycleSessionCurrent check that follows then exits.
                Task released = await Task.WhenAny(releaseWaiter.Task, Task.Delay(TimeSpan.FromSeconds(4), sessionToken)).ConfigureAwait(false);
                // By now the nick may already be ours, for example if services released it and the
                // nick change has already been applied.
                if (!IsCycleSessionCurrent(generation, sessionToken) || IrcEquals(CurrentNick, preferredNick))
                {
                    return;
                }

                // When a channel blocks nick changes, NICK is never sent, and nothing here
                // schedules another try.
                if (!string.IsNullOrWhiteSpace(_preferredNickChangeBlockedChannel))
                {
                    ServerInfoLine?.Invoke($"*** Cannot restore {preferredNick}: {_preferredNickChangeBlockedChannel} is blocking nickname changes. No further automatic nick retries will be sent.");
                    return;
                }

                ServerInfoLine?.Invoke(ReferenceEquals(released, releaseWaiter.Task)
                    ? "*** NickServ released " + preferredNick + "; requesting preferred nickname now."
                    : "*** NickServ RELEASE acknowledgement not seen within four seconds; trying " + preferredNick + " once.");
                // The pending nick is recorded before NICK is sent so the server's reply can be
                // matched to this request.
                TrackPendingNickname(preferredNick);
                await SendAsync("NICK " + preferredNick, sessionToken).ConfigureAwait(false);
            }
            finally
            {
                // Clear only our own waiter; a newer recovery attempt may already have replaced
                // it.
                if (ReferenceEquals(_preferredNickReleaseReply, releaseWaiter))
                {
                    _preferredNickReleaseReply = null;
                }
            }
        }
        catch (OperationCanceledException) when (sessionToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            Error?.Invoke(new ClientErrorEventArgs
            {
                Message = "Could not automatically recover preferred nickname " + preferredNick + ": " + ex.Message,
            });
        }
    }

    private async Task TryRecoverPreferredNickAfterGhostFailureAsync()
    {
        int generation = _connectionGeneration;
        CancellationToken sessionToken = CurrentSessionToken;
        string preferredNick = Profile.Nickname?.Trim() ?? string.Empty;
        if (!IsCycleSessionCurrent(generation, sessionToken) ||
            string.IsNullOrWhiteSpace(Profile.ServicesPassword) ||
            string.IsNullOrWhiteSpace(preferredNick))
        {
            return;
        }

        try
        {
            ServicesConvention convention = NetworkServicesCatalog.Resolve(NetworkName);
            string servicesTarget = Profile.UseFullServicesAddress && !string.IsNullOrEmpty(DetectedServicesHost)
                ? convention.ServicesNick + "@" + DetectedServicesHost
                : convention.ServicesNick;
            ServerInfoLine?.Invoke("*** " + preferredNick + " remains occupied after GHOST; trying RECOVER and RELEASE once (password hidden).");
            await PrivmsgAsync(servicesTarget, "RECOVER " + preferredNick + " " + Profile.ServicesPassword, sessionToken).ConfigureAwait(false);
            await Task.Delay(350, sessionToken).ConfigureAwait(false);
            if (!IsCycleSessionCurrent(generation, sessionToken))
            {
                return;
            }

            TaskCompletionSource<bool> releaseWaiter = new(TaskCreationOptions.RunContinuationsAsynchronously);
            _preferredNickReleaseReply = releaseWaiter;
            try
            {
                await PrivmsgAsync(servicesTarget, "RELEASE " + preferredNick + " " + Profile.ServicesPassword, sessionToken).ConfigureAwait(false);
                // The outcome is ignored: an acknowledgement and a four-second timeout both lead
                // to a single NICK attempt.
                await Task.WhenAny(releaseWaiter.Task, Task.Delay(TimeSpan.FromSeconds(4), sessionToken)).ConfigureAwait(false);
                if (!IsCycleSessionCurrent(generation, sessionToken))
                {
                    return;
                }

                ServerInfoLine?.Invoke("*** NickServ recovery fallback complete; trying " + preferredNick + " once more.");
                TrackPendingNickname(preferredNick);
                await SendAsync("NICK " + preferredNick, sessionToken).ConfigureAwait(false);
            }
            finally
            {
                if (ReferenceEquals(_preferredNickReleaseReply, releaseWaiter))
                {
                    _preferredNickReleaseReply = null;
                }
            }
        }
        catch (OperationCanceledException) when (sessionToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            Error?.Invoke(new ClientErrorEventArgs
            {
                Message = "NickServ fallback recovery failed: " + ex.Message,
            });
        }
    }

    /// <summary>
    /// Runs once after registration: requests our user modes, identifies to services if
    /// configured, determines the services software (explicit override, DALnet network, or a
    /// CTCP VERSION query), auto-opers if configured, then sends the profile's startup commands.
    /// Errors are reported through Error and never tear down the connection.
    /// </summary>
    private async Task RunPostRegistrationAutomationAsync()
    {
        int myGeneration = _connectionGeneration;
        CancellationToken sessionToken = CurrentSessionToken;
        try
        {
            if (!IsCycleSessionCurrent(myGeneration, sessionToken))
            {
                return;
            }

            // Snapshot our user modes regardless of which optional automation is enabled.
            ObserveBackgroundAsync(RequestUserModesAsync());

            // Identify to services (NickServ/AuthServ/etc.).
            if (Profile.AutoIdentify && !string.IsNullOrEmpty(Profile.ServicesPassword))
            {
                // Give the network a tiny moment after registration before messaging services.
                await Task.Delay(350, sessionToken).ConfigureAwait(false);
                if (!IsCycleSessionCurrent(myGeneration, sessionToken))
                {
                    return;
                }

                ServicesConvention convention = NetworkServicesCatalog.ResolveForProfile(NetworkName, Profile.Name, Profile.Host);
                // Without an explicit account, DALnet identifies with the configured nickname.
                // Other networks use the nick in use now, which may be a fallback nick after a
                // collision.
                string account = string.IsNullOrWhiteSpace(Profile.ServicesAccount)
                    ? (convention.NetworkNames.Any(n => string.Equals(n, "DALnet", StringComparison.OrdinalIgnoreCase))
                        ? Profile.Nickname
                        : CurrentNick)
                    : Profile.ServicesAccount;
                string identifyLine = NetworkServicesCatalog.BuildIdentifyCommand(convention, account, CurrentNick, Profile.ServicesPassword);
                string target = NetworkServicesCatalog.BuildIdentifyTarget(convention, Profile.UseFullServicesAddress, DetectedServicesHost);

                // Only a services response using this convention may satisfy the watch for
                // this login, and only within a short window.
                _pendingIdentifyNick = convention.ServicesNick;
                // A 12-second window starts now; only responses from convention.ServicesNick
                // within it count for this login.
                _identifyWatchExpiry = DateTime.UtcNow.AddSeconds(12);
                ServerInfoLine?.Invoke($"*** Auto-identify: sending {convention.ServicesNick} login on this connection (account: {account}; password hidden; target: {target}).");
                await PrivmsgAsync(target, identifyLine, sessionToken).ConfigureAwait(false);
                // Recorded only after the PRIVMSG was written. The auto-join timeout uses it to
                // say whether identify was sent at all.
                _identifySentGeneration = myGeneration;
                ServerInfoLine?.Invoke("*** Auto-identify request sent to " + convention.ServicesNick + "; awaiting Services confirmation.");
            }
            else if (Profile.AutoIdentify && string.IsNullOrEmpty(Profile.ServicesPassword))
            {
                Error?.Invoke(new ClientErrorEventArgs
                {
                    Message = "Auto-identify is on for this network, but no services password is saved (Server -> Edit Current Network... -> Services).",
                });
            }

            // Apply the user's explicit Services software choice when they supplied one.
            // Otherwise detect it: DALnet networks are known directly, other networks are
            // asked via CTCP VERSION to the resolved services nick.
            if (!string.IsNullOrEmpty(Profile.ServicesSoftwareOverride)
                && !string.Equals(Profile.ServicesSoftwareOverride, "Auto", StringComparison.OrdinalIgnoreCase))
            {
                DetectedServicesSoftware = Profile.ServicesSoftwareOverride;
                ServicesSoftwareDetected?.Invoke(DetectedServicesSoftware, DetectedServicesVersionText);
            }
            else
            {
                await Task.Delay(300, sessionToken).ConfigureAwait(false);
                if (!IsCycleSessionCurrent(myGeneration, sessionToken))
                {
                    return;
                }

                bool dalnetNetwork = NetworkServicesCatalog
                    .ResolveForProfile(NetworkName, Profile.Name, Profile.Host)
                    .NetworkNames.Any(n => string.Equals(n, "DALnet", StringComparison.OrdinalIgnoreCase));

                if (dalnetNetwork)
                {
                    DetectedServicesSoftware = "DALnet";
                    ServicesSoftwareDetected?.Invoke(DetectedServicesSoftware, DetectedServicesVersionText);
                }
                else
                {
                    ServicesConvention convention = NetworkServicesCatalog.Resolve(NetworkName);
                    if (!string.IsNullOrEmpty(convention.ServicesNick))
                    {
                        await Task.Delay(500, sessionToken).ConfigureAwait(false);
                        if (!IsCycleSessionCurrent(myGeneration, sessionToken))
                        {
                            return;
                        }

                        _awaitingServicesVersionFromNick = convention.ServicesNick;
                        await CtcpRequestAsync(convention.ServicesNick, "VERSION", null, sessionToken).ConfigureAwait(false);
                        // The detection timeout is started only after the VERSION request has gone
                        // out.
                        ScheduleServicesDetectionTimeout(convention.ServicesNick, myGeneration);
                    }
                }
            }

            // Auto-oper after identify. Request the user-mode table first: if the server
            // already confirms user mode +o, do NOT resend the password. Otherwise, retry the
            // read once and submit saved OPER credentials after a mode snapshot without +o
            // (or a timeout).
            if (Profile.AutoOper && !string.IsNullOrEmpty(Profile.OperName) && !string.IsNullOrEmpty(Profile.OperPassword))
            {
                await Task.Delay(500, sessionToken).ConfigureAwait(false);
                if (!IsCycleSessionCurrent(myGeneration, sessionToken))
                {
                    return;
                }

                bool operAlreadySnapshotVerified = false;
                // At most two reads of 2.5 s each, so OPER goes out at most about 5 s after this
                // point when no snapshot arrives.
                for (int attempt = 1; attempt <= 2; attempt++)
                {
                    TaskCompletionSource<bool> snapshot = new(TaskCreationOptions.RunContinuationsAsynchronously);
                    // Publishing the snapshot lets the mode reply complete it.
                    // SetState(Disconnected) cancels it, which wakes this wait.
                    _pendingOwnUserModeSnapshot = snapshot;
                    try
                    {
                        ServerInfoLine?.Invoke($"*** Automatic /OPER: verifying current server modes (check {attempt}/2).");
                        await RequestUserModesAsync(sessionToken).ConfigureAwait(false);
                        Task completed = await Task.WhenAny(snapshot.Task, Task.Delay(2500, sessionToken)).ConfigureAwait(false);
                        if (!IsCycleSessionCurrent(myGeneration, sessionToken))
                        {
                            return;
                        }

                        // This only records that a mode snapshot arrived before the 2.5 s timeout.
                        // A snapshot cancelled on disconnect does not count. Whether +o is
                        // actually set is checked separately below.
                        operAlreadySnapshotVerified = ReferenceEquals(completed, snapshot.Task) && snapshot.Task.IsCompletedSuccessfully;
                    }
                    finally
                    {
                        if (ReferenceEquals(_pendingOwnUserModeSnapshot, snapshot))
                        {
                            _pendingOwnUserModeSnapshot = null;
                        }
                    }

                    if (operAlreadySnapshotVerified)
                    {
                        break;
                    }
                }
                if (!IsCycleSessionCurrent(myGeneration, sessionToken))
                {
                    return;
                }

                // Both conditions are needed: a snapshot that arrived without +o still leads to
                // sending OPER.
                if (operAlreadySnapshotVerified && IsOperStatusVerified)
                {
                    ServerInfoLine?.Invoke("*** Automatic /OPER: server confirmed +o; saved credentials were not resent.");
                }
                else
                {
                    ServerInfoLine?.Invoke(operAlreadySnapshotVerified
                        ? "*** Automatic /OPER: server confirmed +o is absent; submitting saved credentials (password hidden)."
                        : "*** Automatic /OPER: server mode verification timed out; submitting saved credentials once (password hidden). Operator status remains unconfirmed.");
                    // OPER is sent once per run of this method, whether or not verification
                    // succeeded.
                    await SendOperRawAsync(Profile.OperName, Profile.OperPassword, sessionToken).ConfigureAwait(false);
                    ServerInfoLine?.Invoke("*** Automatic /OPER request sent; awaiting 381 success or a server rejection.");
                }
            }
            else if (Profile.AutoOper)
            {
                Error?.Invoke(new ClientErrorEventArgs
                {
                    Message = "Automatic /OPER is enabled, but the oper name or password is blank.",
                });
            }

            // Profile startup commands from the Network Settings dialog: one IRC command per
            // line, sent in order. Lines that ExpandStartupCommand rejects are skipped with
            // user-visible feedback below.
            foreach (string rawLine in Profile.PostConnectCommands)
            {
                if (string.IsNullOrWhiteSpace(rawLine))
                {
                    continue;
                }

                // The 600 ms pause comes before every non-blank line, including the first, which
                // spaces the startup commands out.
                await Task.Delay(600, sessionToken).ConfigureAwait(false);
                if (!IsCycleSessionCurrent(myGeneration, sessionToken))
                {
                    return;
                }

                // Expanded against the nick in use at send time, so umode targets a fallback nick
                // if that is current.
                string? wireLine = ExpandStartupCommand(rawLine, CurrentNick);
                if (wireLine == null)
                {
                    ServerInfoLine?.Invoke(
                        "*** Skipped invalid startup command: " +
                        DescribeSkippedStartupCommand(rawLine) +
                        ". Check Network Settings > Additional startup commands.");
                }
                else
                {
                    ServerInfoLine?.Invoke(
                        "*** Startup command: submitting " +
                        GetStartupCommandVerb(wireLine).ToUpperInvariant() +
                        " from Network Settings > Additional startup commands (arguments hidden).");
                    await SendAsync(wireLine, sessionToken).ConfigureAwait(false);
                    // A user-mode change on our own nick: report it; the server's reply
                    // updates the local mode set.
                    if (wireLine.StartsWith("MODE " + CurrentNick + " ", StringComparison.OrdinalIgnoreCase))
                    {
                        ServerInfoLine?.Invoke(
                            "*** Startup /umode requested for " + CurrentNick + ": " +
                            wireLine.Substring(6 + CurrentNick.Length) + " (awaiting server confirmation).");
                    }
                }
            }
        }
        catch (OperationCanceledException) when (sessionToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            Error?.Invoke(new ClientErrorEventArgs
            {
                Message = "Post-connect automation failed.",
                Exception = ex,
            });
        }
    }

    /// <summary>
    /// Translates one profile startup-command line into the string written to the socket.
    /// A leading '/' is stripped. Verbs beginning with '*' and the 'PERFORM' verb are
    /// skipped. 'umode &lt;modes&gt;' becomes a MODE targeting the current nick; every
    /// other command is sent as entered.
    /// Returns null when the line should be skipped.
    /// </summary>
    internal static string? ExpandStartupCommand(string entered, string currentNick)
    {
        if (string.IsNullOrWhiteSpace(entered))
        {
            return null;
        }

        string trimmed = entered.Trim();
        // Only one leading slash is removed; "//join" keeps its second slash as part of the verb.
        if (trimmed.StartsWith("/", StringComparison.Ordinal))
        {
            trimmed = trimmed[1..].TrimStart();
        }
        if (trimmed.Length == 0)
        {
            return null;
        }

        // The verb ends at the first space or tab. "/umode +iw" becomes "MODE <nick> +iw", and
        // "/umode" alone becomes "MODE <nick>".
        int separator = trimmed.IndexOfAny(new[] { ' ', '\t' });
        string verb = separator < 0 ? trimmed : trimmed[..separator];
        if (verb.StartsWith('*') || verb.Equals("perform", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The client's own UMODE input form: '/umode <modes>' sets modes on the current nick.
        if (verb.Equals("umode", StringComparison.OrdinalIgnoreCase))
        {
            string modeString = separator < 0 ? string.Empty : trimmed[(separator + 1)..].Trim();
            return modeString.Length > 0 ? $"MODE {currentNick} {modeString}" : $"MODE {currentNick}";
        }

        // Sent with its original case and arguments; only surrounding whitespace and one leading
        // slash are removed.
        return trimmed;
    }

    private static string GetStartupCommandVerb(string entered)
    {
        string trimmed = (entered ?? string.Empty).TrimStart();
        if (trimmed.StartsWith("/", StringComparison.Ordinal))
        {
            trimmed = trimmed[1..].TrimStart();
        }

        // CR and LF also end the verb here, so the status line shows only the first word even if
        // the entered line holds a line break.
        int separator = trimmed.IndexOfAny(new[] { ' ', '\t', '\r', '\n' });
        return separator < 0 ? trimmed : trimmed[..separator];
    }

    private static string DescribeSkippedStartupCommand(string entered)
    {
        string verb = GetStartupCommandVerb(entered);
        return verb.Length > 0 ? verb : "(empty)";
    }

    /// <summary>
    /// JOINs each configured channel in order, with its configured key when one is set.
    /// When auto-identify is on and SASL has not succeeded on this connection, first waits
    /// up to 15 seconds for the services login result so +R channels accept the joins.
    /// </summary>
    private async Task AutoJoinChannelsAsync()
    {
        int myGeneration = _connectionGeneration;
        CancellationToken sessionToken = CurrentSessionToken;
        // Blank entries are dropped, and duplicates are compared case-insensitively; the first
        // spelling is kept and joined once.
        string[] channels = Profile.AutoJoinChannels
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => c.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // A case-insensitive copy, so a channel's key is found even when its saved spelling
        // differs in case.
        Dictionary<string, string> keys = new(Profile.AutoJoinChannelKeys, StringComparer.OrdinalIgnoreCase);

        // Wait for the NickServ login result before joining +R-protected configured channels.
        if (channels.Length > 0 && Profile.AutoIdentify && !string.IsNullOrWhiteSpace(Profile.ServicesPassword)
            && !_saslSucceededThisConnection)
        {
            TaskCompletionSource<bool> identifyResult = new(TaskCreationOptions.RunContinuationsAsynchronously);
            void Recognize(ServicesIdentifyEventArgs result)
            {
                // An explicit failure is ignored here, so the wait runs on until success, a result
                // that is neither success nor failure, or the 15-second timeout. A neither-result
                // completes with false and is reported as a failed identify.
                if (result.IsSuccess || !result.IsFailure)
                {
                    identifyResult.TrySetResult(result.IsSuccess);
                }
            }

            // Subscribed before waiting and always removed in finally, so a reconnect never leaves
            // a stale handler on the event.
            ServicesIdentifyResult += Recognize;
            try
            {
                Task completed = await Task.WhenAny(identifyResult.Task, Task.Delay(TimeSpan.FromSeconds(15), sessionToken)).ConfigureAwait(false);
                if (sessionToken.IsCancellationRequested || myGeneration != _connectionGeneration || State != ConnectionState.Connected)
                {
                    return;
                }

                if (!ReferenceEquals(completed, identifyResult.Task))
                {
                    Error?.Invoke(new ClientErrorEventArgs
                    {
                        Message = (_identifySentGeneration == myGeneration
                            ? "NickServ auto-identify was sent but not confirmed within 15 seconds. "
                            : "NickServ auto-identify was NOT sent before the 15-second timeout. ") +
                            "TorreTia will attempt channel joins; +R channels may refuse them. Check Services settings and NickServ messages in Status.",
                    });
                }
                else if (!await identifyResult.Task.ConfigureAwait(false))
                {
                    Error?.Invoke(new ClientErrorEventArgs
                    {
                        Message = "NickServ auto-identify failed. TorreTia will attempt channel joins, but +R channels may refuse them. Check your Services account/password.",
                    });
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            finally
            {
                ServicesIdentifyResult -= Recognize;
            }
        }

        foreach (string channel in channels)
        {
            if (sessionToken.IsCancellationRequested || myGeneration != _connectionGeneration || State != ConnectionState.Connected)
            {
                return;
            }

            string? key = keys.TryGetValue(channel, out string? configuredKey) ? configuredKey : null;
            // An empty configured key is sent as no key, so JOIN does not get an empty argument.
            await JoinAsync(channel, string.IsNullOrEmpty(key) ? null : key).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// One delayed chance at the auto-joins the server rejected as registered-only (+R)
    /// in this connection generation, for channels not joined by then.
    /// </summary>
    private void ScheduleRestrictedAutoJoinRetry()
    {
        // Only channels collected in this connection generation are retried; a list left from an
        // earlier connection is ignored.
        if (_restrictedAutoJoinRetryGeneration != _connectionGeneration
            || _restrictedAutoJoinRetry.Count == 0
            || State != ConnectionState.Connected)
        {
            return;
        }

        // Copied, then cleared, so a second trigger in the same generation finds nothing and does
        // not join twice.
        string[] channels = _restrictedAutoJoinRetry.ToArray();
        _restrictedAutoJoinRetry.Clear();
        int myGeneration = _connectionGeneration;
        CancellationToken sessionToken = CurrentSessionToken;
        ObserveBackgroundAsync(RetryRestrictedAutoJoinsAsync(channels, myGeneration, sessionToken));
    }

    private async Task RetryRestrictedAutoJoinsAsync(string[] channels, int generation, CancellationToken token)
    {
        try
        {
            await Task.Delay(500, token).ConfigureAwait(false);
            foreach (string channel in channels)
            {
                if (token.IsCancellationRequested || generation != _connectionGeneration || State != ConnectionState.Connected)
                {
                    return;
                }
                // A channel joined some other way in the meantime is skipped rather than joined
                // again.
                if (IsOnChannel(channel))
                {
                    continue;
                }

                Profile.AutoJoinChannelKeys.TryGetValue(channel, out string? key);
                ServerInfoLine?.Invoke("*** NickServ login confirmed; retrying " + channel + " (previously rejected by +R).");
                await JoinAsync(channel, string.IsNullOrEmpty(key) ? null : key).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            Error?.Invoke(new ClientErrorEventArgs
            {
                Message = "Could not retry restricted auto-join: " + ex.GetType().Name + ".",
            });
        }
    }

    private void SetState(ConnectionState state)
    {
        // This runs before the same-state check, so repeated Disconnected calls still reset
        // per-connection state.
        if (state == ConnectionState.Disconnected)
        {
            SetCurrentServerName(null);
            _userModes.Clear();
            _ownUserModesVerified = false;
            // Wakes the auto-oper wait at once instead of leaving it to its 2.5 s timeout.
            _pendingOwnUserModeSnapshot?.TrySetCanceled();
            _pendingOwnUserModeSnapshot = null;
            _openBatches.Clear();
            _bufferedBatchLineCount = 0;
            _discardedBatchRefs.Clear();
            _batchDiscardOverflowFailClosed = false;
            _explicitZncPlaybackWindows.Clear();
        }

        // No StateChanged event fires when the state has not changed.
        if (State == state)
        {
            return;
        }

        State = state;
        StateChanged?.Invoke(state);

        // Reaching Connected or Disconnected ends a connect attempt; any other state
        // leaves the in-progress flag as it is.
        if (state is ConnectionState.Disconnected or ConnectionState.Connected)
        {
            _connectInProgress = false;
        }
    }

    public async ValueTask DisposeAsync()
    {
        _manualDisconnectRequested = true;
        // The generation is bumped before anything is torn down, so in-flight flows comparing
        // against it stop at their next IsCycleSessionCurrent check.
        _connectionGeneration++;
        CancelSessionLifetime();
        _reconnectCts?.Cancel();
        await _connection.DisposeAsync();
        // This runs after the connection is disposed and applies the Disconnected cleanup.
        SetState(ConnectionState.Disconnected);
        // Disposed last, after it has been cancelled, so cancellation is never requested on a
        // disposed source.
        _sessionLifetimeCts.Dispose();
    }
}
