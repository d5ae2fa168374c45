/*
 * Builds two groups of channel menu items: a quick-action list that opens channel windows, copies
 * the topic, and hops, rejoins or leaves; and a "_Services" submenu that sends ChanServ commands
 * as private messages. Each Services command picks its syntax by the detected services family.
 * DALnet is checked first, then Anope, then Atheme, with plain generic text as the last fallback
 * for some commands. Which Services items exist depends on the user's recorded access level,
 * compared by its position in the supplied levels array, and this is fixed when the menu is built.
 * Leave and rejoin are bracketed by TryBeginChannelAction/EndChannelAction. They also capture a
 * live-session generation, so that work started under one IRC session is dropped or reported once
 * the session has changed.
 */
using System.Windows;
using System.Windows.Controls;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;

namespace TorreTia.App.Views;

// Channel quick actions and the ChanServ menu for Anope/Atheme/DALnet.
public partial class MainWindow
{
    /// <summary>
    /// Appends items straight into the given context menu in a fixed order: windows, a separator,
    /// Copy Topic, a separator, then the membership actions. The local functions close over buf,
    /// net, channel and topicText as they were when the menu was built.
    /// </summary>
    private void AddChannelQuickActions(
        ContextMenu menu,
        BufferViewModel buf,
        NetworkViewModel net, string channel,
        string topicText,
        Style? itemStyle)
    {
        // Creates an item, applies itemStyle only when one was given, wires its click to the
        // action and adds it to the menu. A disabled item stays visible but cannot be clicked.
        MenuItem Add(string header, Action action, bool enabled = true, string? tooltip = null)
        {
            var item = new MenuItem { Header = header, IsEnabled = enabled, ToolTip = tooltip };
            if (itemStyle != null) item.Style = itemStyle;
            item.Click += (_, _) => action();
            menu.Items.Add(item);
            return item;
        }
        void AddSeparator()
        {
            var sep = new Separator();
            // Takes the separator style from the application resources by key; if that key is
            // missing or holds something that is not a Style, the separator keeps its default
            // look.
            if (Application.Current.Resources["MossSeparatorStyle"] is Style separatorStyle) sep.Style = separatorStyle;
            menu.Items.Add(sep);
        }

        // Info, Settings, Protection and Evidence open as modal dialogs owned by this window. My
        // History and Activity Timeline use Show, so they stay open alongside the main window.
        void OpenChannelInfo() => new ChannelInfoWindow(buf) { Owner = this }.ShowDialog();
        void OpenMyHistory() => new UserHistoryWindow(net, net.Client.CurrentNick) { Owner = this }.Show();
        void OpenChannelSettings() => new ChannelSettingsWindow(net, channel) { Owner = this }.ShowDialog();
        void OpenProtection() => new ChannelProtectionWindow(channel) { Owner = this }.ShowDialog();
        void OpenProtectionEvidence() => new ProtectionEvidenceWindow(channel) { Owner = this }.ShowDialog();
        void OpenActivityTimeline() => new ActivityTimelineWindow(buf) { Owner = this }.Show();
        void CopyTopic()
        {
            // An empty topic copies nothing; the Copy Topic item is also disabled for this same
            // case.
            if (topicText.Length == 0) return;
            TrySetClipboard(topicText, "channel topic");
        }

        // Flow: claim the channel action slot, capture the session generation, ask for
        // confirmation, recheck that the context is still live, then send PART through the
        // session-aware sender.
        async Task PartChannelAsync()
        {
            // If another action already holds this channel, return before the try block;
            // EndChannelAction must not run for a slot that was never taken.
            if (!TryBeginChannelAction(net, channel)) return;
            // The generation is captured before the confirmation dialog, so a reconnect while the
            // dialog is open is still detected by the later checks.
            long sessionGeneration = net.CaptureLiveSessionGeneration();
            try
            {
                if (MessageBox.Show(this, "Leave " + channel + "?", "Leave Channel",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
                // A second check after the dialog, because the user may answer long after the
                // click and the channel or session may be gone by then.
                if (!IsLiveChannelActionContext(net, channel, sessionGeneration, buf)) return;
                // A false result means the send was not made for this generation; the user is told
                // in the server buffer instead of by a dialog.
                if (!await net.TryRunLiveSessionSendAsync(sessionGeneration, () => net.Client.PartAsync(channel)))
                {
                    net.ServerBuffer.AddLine(MessageKind.System, "",
                        "*** Leave request for " + channel + " was cancelled because the IRC session changed.");
                    return;
                }
            }
            catch (Exception ex)
            {
                // A failure is shown only if the session is still the one the action started in;
                // errors from an old session are dropped silently.
                if (net.IsLiveSessionCurrent(sessionGeneration))
                    MessageBox.Show(this, "Could not leave " + channel + ".\n\n" + ex.Message, "Leave Channel",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // Runs on every path, including a "No" answer and the early returns inside try, so
                // the channel is never left locked against later actions.
                EndChannelAction(net, channel);
            }
        }
        // Rejoin has no confirmation step. Otherwise it uses the same claim, generation and
        // finally-release pattern as the leave action.
        async Task RejoinChannelAsync()
        {
            if (!TryBeginChannelAction(net, channel)) return;
            long sessionGeneration = net.CaptureLiveSessionGeneration();
            try
            {
                // JoinKnownChannelAsync returning false ends the action quietly, with no message
                // added here.
                if (!await net.JoinKnownChannelAsync(channel, sessionGeneration)) return;
                // The join has already been awaited; if the session changed meanwhile, a note says
                // the rejoin belonged to the previous session.
                if (!net.IsLiveSessionCurrent(sessionGeneration))
                    net.ServerBuffer.AddLine(MessageKind.System, "",
                        "*** Rejoin for " + channel + " belonged to the previous IRC session and was discarded.");
            }
            catch (Exception ex)
            {
                // Errors go to the server buffer as an Error line, and only while the starting
                // session is still current.
                if (net.IsLiveSessionCurrent(sessionGeneration))
                    net.ServerBuffer.AddLine(MessageKind.Error, "",
                        "*** Could not rejoin " + channel + ": " + ex.Message);
            }
            finally
            {
                EndChannelAction(net, channel);
            }
        }

        // Click handlers cannot await, so each async action is passed to TaskReliability.Observe
        // with a label instead of being dropped. Hop uses HopChannelAsync with the same network
        // and channel.
        void Hop() => TaskReliability.Observe(HopChannelAsync(net, channel), "Channel quick-action hop");
        void Part() => TaskReliability.Observe(PartChannelAsync(), "Channel quick-action part");
        void Rejoin() => TaskReliability.Observe(RejoinChannelAsync(), "Channel quick-action rejoin");

        // Item order here is the order shown in the context menu.
        Add("Channel Info", OpenChannelInfo, tooltip: "Shows this channel's topic, modes and members.");
        Add("Channel Settings...", OpenChannelSettings);
        Add("Channel Protection...", OpenProtection);
        Add("Protection Evidence...", OpenProtectionEvidence);
        Add("Activity Timeline", OpenActivityTimeline);
        Add("My History Here", OpenMyHistory);
        AddSeparator();
        // Disabled rather than hidden when the channel has no topic, so the menu layout stays the
        // same.
        Add("Copy Topic", CopyTopic, enabled: topicText.Length > 0);
        AddSeparator();
        Add("Hop (Leave and Rejoin)", Hop);
        Add("Rejoin", Rejoin);
        Add("Leave Channel...", Part);
    }

    /// <summary>
    /// currentIndex is the user's recorded level as an index into levels. target is the recipient
    /// of every services message. displayBuffer receives local error lines about saving profiles.
    /// </summary>
    private void AddAnopeChanServMenu(
        System.Windows.Controls.Menu menu,
        NetworkViewModel net, string channel,
        Style? itemStyle,
        int currentIndex, string[] levels,
        BufferViewModel displayBuffer, string target)
    {
        // The top item falls back to MossIcons.MenuItem() when no style is given, but child items
        // only get itemStyle when it is non-null.
        var chanServMenu = new MenuItem { Header = "_Services", Style = itemStyle ?? MossIcons.MenuItem() };
        Style? separatorStyle = MossIcons.MenuSeparator();
        // Taken once at build time; every Send from this menu passes this same value, not one
        // captured at click time.
        long menuSessionGeneration = net.CaptureLiveSessionGeneration();

        // These flags are read once. In the per-command choices DALnet is tested first, then
        // Anope, then Atheme, so if more than one were true the earlier family's syntax is used.
        bool isDalnet = IsDalnet(net);
        bool isAnope = IsAnope(net);
        bool isAtheme = AthemeIdentify.IsAtheme(net, channel);

        // When visible is false nothing is added at all, so gated commands are absent from the
        // menu rather than greyed out.
        void Add(ItemsControl parent, string header, Action click, bool visible = true, string? tooltip = null)
        {
            if (!visible) return;
            var item = new MenuItem { Header = header };
            if (itemStyle != null) item.Style = itemStyle;
            if (tooltip != null) item.ToolTip = tooltip;
            item.Click += (_, _) => click();
            parent.Items.Add(item);
        }
        // Creates a submenu header without a click handler; callers add children to the returned
        // item.
        MenuItem AddParent(ItemsControl parent, string header)
        {
            var item = new MenuItem { Header = header };
            if (itemStyle != null) item.Style = itemStyle;
            parent.Items.Add(item);
            return item;
        }
        // Compares positions in levels. For example, with levels None, AOP, SOP, Founder and
        // currentIndex 2, HasLevel("AOP") is 2 >= 1, true, and HasLevel("Founder") is 2 >= 3,
        // false. A name missing from levels gives -1, which passes for any currentIndex of -1 or
        // more.
        bool HasLevel(string need) => currentIndex >= Array.IndexOf(levels, need);

        // Gives friendly wording for the four known level names; any other name is shown exactly
        // as stored.
        string Describe(string lvl) => lvl switch
        {
            "None" => "I have no access in " + channel,
            "AOP" => "I am an AOP",
            "SOP" => "I am a SOP",
            "Founder" => "I am the Founder",
            _ => lvl
        };
        void ChanServSeparator()
        {
            var sep = new Separator();
            if (separatorStyle != null) sep.Style = separatorStyle;
            chanServMenu.Items.Add(sep);
        }

        // Every command here goes to target as a private message through SendObservedPrivmsg with
        // the build-time generation.
        void Send(string svc, string cmd) => SendObservedPrivmsg(
            net, menuSessionGeneration, svc, cmd);
        // Uses the family's builder, or falls back to plain text; for example, on an unknown
        // network for #foo it sends "INFO #foo".
        void Info() => Send(target,
            isDalnet ? DalnetCommands.ChannelInfo(channel) :
            isAnope ? AnopeCommands.ChannelInfo(channel) :
            isAtheme ? AthemeCommands.ChannelInfo(channel) :
            "INFO " + channel);
        // This has no Anope branch: Anope and unknown networks both get the generic "ACCESS
        // <channel> LIST" text.
        void Access() => Send(target,
            isDalnet ? DalnetCommands.AccessList(channel) :
            isAtheme ? AthemeCommands.AccessList(channel) :
            "ACCESS " + channel + " LIST");
        // Asks for a description; cancelling or leaving it empty sends nothing.
        void RegisterAnope()
        {
            var picker = new RenameGroupWindow("Register Channel", "Channel description", "", false, "Save")
            { Owner = this };
            if (picker.ShowDialog() != true || picker.ResultName.Length == 0) return;

            Send(target, AnopeCommands.RegisterChannel(channel, picker.ResultName));
            // Founder is recorded locally right after sending, without waiting for any services
            // reply.
            net.SetMyAccessLevel(channel, "Founder");
            // If saving fails the level still stays set in memory; only the saved profile lacks
            // it, and the user is warned in the buffer.
            if (!ViewModel.TrySaveProfiles())
                displayBuffer.AddLine(MessageKind.Error, "",
                    "*** The registration command was sent, but TorreTia could not remember My Access = Founder. Set My Access manually if needed after restarting.");
        }
        // Asks for the password first, then the description; cancelling or leaving either one
        // empty aborts before anything is sent.
        void RegisterDalnet()
        {
            var passPicker = new RenameGroupWindow("Register Channel", "Channel password", "", false, "Save")
            { Owner = this };
            if (passPicker.ShowDialog() != true || passPicker.ResultName.Length == 0) return;
            var descPicker = new RenameGroupWindow("Register Channel", "Channel description", "", false, "Save")
            { Owner = this };
            if (descPicker.ShowDialog() != true || descPicker.ResultName.Length == 0) return;

            Send(target, DalnetCommands.RegisterChannel(channel, passPicker.ResultName, descPicker.ResultName));
            net.SetMyAccessLevel(channel, "Founder");
            if (!ViewModel.TrySaveProfiles())
                displayBuffer.AddLine(MessageKind.Error, "",
                    "*** The registration command was sent, but TorreTia could not remember My Access = Founder. Set My Access manually if needed after restarting.");
        }
        // Also serves networks with no detected family, since its item is shown whenever neither
        // DALnet nor Anope was found; isAtheme then picks Atheme syntax or bare "REGISTER
        // <channel>".
        void RegisterAtheme()
        {
            Send(target, isAtheme ? AthemeCommands.RegisterChannel(channel) : "REGISTER " + channel);
            net.SetMyAccessLevel(channel, "Founder");
            if (!ViewModel.TrySaveProfiles())
                displayBuffer.AddLine(MessageKind.Error, "",
                    "*** The registration command was sent, but TorreTia could not remember My Access = Founder. Set My Access manually if needed after restarting.");
        }
        // Same DALnet, Anope, Atheme, generic fallback order as Info.
        void Invite() => Send(target,
            isDalnet ? DalnetCommands.Invite(channel) :
            isAnope ? AnopeCommands.Invite(channel) :
            isAtheme ? AthemeCommands.Invite(channel) :
            "INVITE " + channel);
        // Only cancelling aborts; an empty result is still sent as a topic. DALnet has no branch
        // here and gets the generic TOPIC text.
        void Topic()
        {
            var topicPicker = new RenameGroupWindow("Set Topic", "New topic", "", false, "Save")
            { Owner = this };
            if (topicPicker.ShowDialog() != true) return;
            Send(target,
                isAnope ? AnopeCommands.Topic(channel, topicPicker.ResultName) :
                isAtheme ? AthemeCommands.Topic(channel, topicPicker.ResultName) :
                "TOPIC " + channel + " " + topicPicker.ResultName);
        }
        // There is no generic fallback: anything not DALnet or Anope gets Atheme syntax. The HOP
        // submenu is only built when one of the three families was detected.
        void ListHop()
        {
            Send(target,
                isDalnet ? DalnetCommands.ListHop(channel) :
                isAnope ? AnopeCommands.ListHop(channel) :
                AthemeCommands.ListHop(channel));
        }
        // The nick is required; cancel or empty input sends nothing. Family selection matches
        // ListHop.
        void AddHop()
        {
            var p = new RenameGroupWindow("HOP Add", "Nick to add as HalfOp", "", false, "Save")
            { Owner = this };
            if (p.ShowDialog() != true || p.ResultName.Length == 0) return;
            Send(target,
                isDalnet ? DalnetCommands.AddHop(channel, p.ResultName) :
                isAnope ? AnopeCommands.AddHop(channel, p.ResultName) :
                AthemeCommands.AddHop(channel, p.ResultName));
        }
        void DelHop()
        {
            var p = new RenameGroupWindow("HOP Del", "Nick to remove", "", false, "Save")
            { Owner = this };
            if (p.ShowDialog() != true || p.ResultName.Length == 0) return;
            Send(target,
                isDalnet ? DalnetCommands.RemoveHop(channel, p.ResultName) :
                isAnope ? AnopeCommands.RemoveHop(channel, p.ResultName) :
                AthemeCommands.RemoveHop(channel, p.ResultName));
        }
        // The Manager and XFlags helpers below always use DALnet syntax; their items exist only
        // inside the DALnet block.
        void ManagerList()
        {
            Send(target, DalnetCommands.ManagerList(channel));
        }
        void ManagerXList()
        {
            Send(target, DalnetCommands.ManagerXList(channel));
        }
        // The nick is required. The reason may be left empty, but cancelling the reason dialog
        // still aborts the whole add.
        void ManagerAdd()
        {
            var nickP = new RenameGroupWindow("Manager Add", "Nick to add as Manager", "", false, "Save")
            { Owner = this };
            if (nickP.ShowDialog() != true || nickP.ResultName.Length == 0) return;
            var reasonP = new RenameGroupWindow("Manager Add", "Reason (optional)", "", true, "Save")
            { Owner = this };
            if (reasonP.ShowDialog() != true) return;
            Send(target, DalnetCommands.ManagerAdd(channel, nickP.ResultName, reasonP.ResultName));
        }
        void ManagerDel()
        {
            var p = new RenameGroupWindow("Manager Remove", "Nick to remove", "", false, "Save")
            { Owner = this };
            if (p.ShowDialog() != true || p.ResultName.Length == 0) return;
            Send(target, DalnetCommands.ManagerDel(channel, p.ResultName));
        }
        // Sent only after an explicit Yes in the warning dialog; No or closing the box sends
        // nothing.
        void ManagerWipe()
        {
            var confirm = MessageBox.Show(this,
                "This clears the ENTIRE Manager list for " + channel + " - everyone on it loses Manager access at once.\n\n" +
                "Continue?", "Wipe Manager List", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;
            Send(target, DalnetCommands.ManagerWipe(channel));
        }
        void XFlagView() => Send(target, DalnetCommands.XFlagView(channel));
        void XFlagDefault() => Send(target, DalnetCommands.XFlagDefault(channel));
        void XFlagRecommended() => Send(target, DalnetCommands.XFlagRecommended(channel));
        // The typed OPTION:VALUE text is passed to the builder as typed, with no local checking.
        void XFlagSet()
        {
            var p = new RenameGroupWindow("Set XFlags", "One or more OPTION:VALUE pairs, space-separated (e.g. NO_NOTICE:ON TALK_JOIN_TIME:30) - see /msg ChanServ HELP XFLAG for the full list", "", false, "Save")
            { Owner = this };
            if (p.ShowDialog() != true || p.ResultName.Length == 0) return;
            Send(target, DalnetCommands.XFlagSet(channel, p.ResultName));
        }
        // Confirmation works the same way as the wipe: anything but Yes sends nothing.
        void MassDeop()
        {
            var confirm = MessageBox.Show(this,
                "This removes operator status from EVERYONE currently opped in " + channel + ", all at once.\n\n" +
                "Continue?", "Mass Deop", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;
            Send(target, DalnetCommands.MassDeop(channel));
        }

        // Same DALnet, Anope, Atheme, generic fallback order as Info, ending in "AKICK <channel>
        // LIST".
        void AkickListFn() => Send(target,
            isDalnet ? DalnetCommands.AkickList(channel) :
            isAnope ? AnopeCommands.AkickList(channel) :
            isAtheme ? AthemeCommands.AkickList(channel) :
            "AKICK " + channel + " LIST");
        void AkickAdd()
        {
            var p = new RenameGroupWindow("AKick Add", "Nick or hostmask", "", false, "Save")
            { Owner = this };
            if (p.ShowDialog() != true || p.ResultName.Length == 0) return;
            Send(target,
                isDalnet ? DalnetCommands.AkickAdd(channel, p.ResultName) :
                isAnope ? AnopeCommands.AkickAdd(channel, p.ResultName) :
                isAtheme ? AthemeCommands.AkickAdd(channel, p.ResultName) :
                "AKICK " + channel + " ADD " + p.ResultName);
        }
        void AkickDel()
        {
            var p = new RenameGroupWindow("AKick Del", "Nick or hostmask to remove", "", false, "Save")
            { Owner = this };
            if (p.ShowDialog() != true || p.ResultName.Length == 0) return;
            Send(target,
                isDalnet ? DalnetCommands.AkickDel(channel, p.ResultName) :
                isAnope ? AnopeCommands.AkickDel(channel, p.ResultName) :
                isAtheme ? AthemeCommands.AkickDel(channel, p.ResultName) :
                "AKICK " + channel + " DEL " + p.ResultName);
        }
        // The search text is appended after the Atheme builder's output with one space between
        // them.
        void BanSearch()
        {
            var p = new RenameGroupWindow("Ban Search", "Nick or hostmask to search bans for", "", false, "Save")
            { Owner = this };
            if (p.ShowDialog() != true || p.ResultName.Length == 0) return;
            Send(target, AthemeCommands.BanSearch(channel) + " " + p.ResultName);
        }
        void BanClear()
        {
            var confirm = MessageBox.Show(this, "Remove every ban currently set on " + channel + "?",
                "Clear Bans", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;
            Send(target, AthemeCommands.ClearBans(channel));
        }
        // Count, Get Key, Channel Status and Sync have no generic text; anything other than the
        // named family falls through to Atheme syntax. Their items are shown only for matching
        // families.
        void Count() => Send(target,
            isDalnet ? DalnetCommands.Count(channel) :
            AthemeCommands.Count(channel));
        void GetKey() => Send(target,
            isAnope ? AnopeCommands.GetKey(channel) :
            AthemeCommands.GetKey(channel));
        // Anope's status builder is given null as its second argument; Atheme's takes only the
        // channel.
        void Suspend() => Send(target,
            isAnope ? AnopeCommands.Status(channel, null) :
            AthemeCommands.Status(channel));
        void Sync() => Send(target,
            isAnope ? AnopeCommands.Sync(channel) :
            AthemeCommands.Sync(channel));
        // Shown only on DALnet, and sent only after Yes in the emergency warning.
        void MassKick()
        {
            var confirm = MessageBox.Show(this,
                "This is an emergency-only command. It kicks EVERYONE out of " + channel + ", bans everyone (*!*@*), and locks the channel (invite-only, limit 1).\n\n" +
                "This cannot be undone through ChanServ afterward - reversing it requires an IRCop's help. Meant only for taking a channel back during an active takeover.\n\n" +
                "Are you certain you want to do this?",
                "Mass Kick - Emergency Only", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;
            Send(target, DalnetCommands.MassKick(channel));
        }
        // The description is required; cancel or empty input sends nothing.
        void SetDescription()
        {
            var p = new RenameGroupWindow("Set Description", "Channel description", "", false, "Save")
            { Owner = this };
            if (p.ShowDialog() != true || p.ResultName.Length == 0) return;
            Send(target, AnopeCommands.SetDescription(channel, p.ResultName));
        }
        void SetModeLock()
        {
            var p = new RenameGroupWindow("Set Mode Lock", "Modes to lock (e.g. +nt-l)", "", false, "Save")
            { Owner = this };
            if (p.ShowDialog() != true || p.ResultName.Length == 0) return;
            Send(target, AnopeCommands.ModeLock(channel, p.ResultName));
        }
        // URL and Email accept empty input, because only cancelling aborts; an empty value is
        // passed to the builder as is.
        void SetUrl()
        {
            var p = new RenameGroupWindow("Set URL", "Channel URL", "", true, "Save")
            { Owner = this };
            if (p.ShowDialog() != true) return;
            Send(target, AnopeCommands.SetUrl(channel, p.ResultName));
        }
        void SetEmail()
        {
            var p = new RenameGroupWindow("Set Email", "Channel contact email", "", true, "Save")
            { Owner = this };
            if (p.ShowDialog() != true) return;
            Send(target, AnopeCommands.SetEmail(channel, p.ResultName));
        }

        // Adds one "<label> (ON/OFF)..." item whose click asks for a value. The value is
        // uppercased before the builder is called, so "on" becomes "ON"; other text is not
        // rejected and is sent uppercased too.
        void AnopeSetToggle(ItemsControl setMenu, string label, Func<string, string, string> build, string tooltip)
        {
            Add(setMenu, label + " (ON/OFF)...", () =>
            {
                var p = new RenameGroupWindow("Set " + label, "Type ON or OFF", "", false, "Save")
                { Owner = this };
                if (p.ShowDialog() != true || p.ResultName.Length == 0) return;
                Send(target, build(channel, p.ResultName.ToUpperInvariant()));
            }, true, tooltip);
        }

        void AnopeEntryMsg()
        {
            Send(target, AnopeCommands.EntryMsgList(channel));
        }
        void AnopeEntryMsgAdd()
        {
            var p = new RenameGroupWindow("Add Entry Message", "Message shown to people when they join", "", false, "Save")
            { Owner = this };
            if (p.ShowDialog() != true || p.ResultName.Length == 0) return;
            Send(target, AnopeCommands.EntryMsgAdd(channel, p.ResultName));
        }
        // The entry number is passed as typed, with no numeric check here.
        void AnopeEntryMsgDel()
        {
            var p = new RenameGroupWindow("Delete Entry Message", "Entry number to delete (see List)", "", false, "Save")
            { Owner = this };
            if (p.ShowDialog() != true || p.ResultName.Length == 0) return;
            Send(target, AnopeCommands.EntryMsgDel(channel, p.ResultName));
        }

        // My Access records this user's level on the channel, saved with the network profiles;
        // the items below are shown by that level and by the detected services.
        var myAccessMenu = AddParent(chanServMenu, "My Access");
        // One item per level, each setting that level for this channel. Picking one does not
        // rebuild this menu, so the gated items below keep reflecting currentIndex as it was at
        // build time.
        foreach (var lvl in levels)
        {
            Add(myAccessMenu, Describe(lvl), () =>
            {
                net.SetMyAccessLevel(channel, lvl);
                if (!ViewModel.TrySaveProfiles())
                    displayBuffer.AddLine(MessageKind.Error, "",
                        "*** My Access was set for this session, but TorreTia could not save it. Try again before restarting.");
            });
        }
        ChanServSeparator();
        Add(chanServMenu, "Info", Info);
        Add(chanServMenu, "Access List", Access);
        // Exactly one registration item is shown: Anope; DALnet without Anope; or, when neither
        // was found, the Atheme/generic variant.
        Add(chanServMenu, "Register Channel...", RegisterAnope, visible: isAnope);
        Add(chanServMenu, "Register Channel...", RegisterDalnet, visible: isDalnet && !isAnope);
        Add(chanServMenu, "Register Channel", RegisterAtheme, visible: !isDalnet && !isAnope);
        // Invite Me and Set Topic require at least AOP.
        Add(chanServMenu, "Invite Me", Invite, visible: HasLevel("AOP"));
        Add(chanServMenu, "Set Topic...", Topic, visible: HasLevel("AOP"));
        // HOP management needs AOP and a detected family, because its builders have no generic
        // fallback.
        if (HasLevel("AOP") && (isDalnet || isAnope || isAtheme))
        {
            var hopMenu = AddParent(chanServMenu, "HOP List");
            Add(hopMenu, "List", ListHop);
            Add(hopMenu, "Add...", AddHop);
            Add(hopMenu, "Del...", DelHop);
        }
        // DALnet-only tools at AOP or higher. Listing is open to AOP, while changes to the Manager
        // list and XFlags also need Founder.
        if (isDalnet && HasLevel("AOP"))
        {
            var managerMenu = AddParent(chanServMenu, "Manager List");
            Add(managerMenu, "List", ManagerList);
            Add(managerMenu, "List (detailed)", ManagerXList);
            Add(managerMenu, "Add...", ManagerAdd, visible: HasLevel("Founder"));
            Add(managerMenu, "Remove...", ManagerDel, visible: HasLevel("Founder"));
            Add(managerMenu, "Wipe Entire List...", ManagerWipe, visible: HasLevel("Founder"));
            var xflagsMenu = AddParent(chanServMenu, "XFlags");
            Add(xflagsMenu, "View Current Settings", XFlagView);
            Add(xflagsMenu, "Reset to Default", XFlagDefault, visible: HasLevel("Founder"));
            Add(xflagsMenu, "Set to Recommended (anti-flood)", XFlagRecommended, visible: HasLevel("Founder"));
            Add(xflagsMenu, "Set Custom...", XFlagSet, visible: HasLevel("Founder"));
            // Mass Deop sits directly under Services rather than in a submenu, and needs only the
            // AOP level of this block.
            Add(chanServMenu, "Mass Deop Channel...", MassDeop);
        }
        // From SOP up: AKick, plus family-specific extras. Each extra's visible flag picks the
        // families whose syntax it supports.
        if (HasLevel("SOP"))
        {
            var akickMenu = AddParent(chanServMenu, "AKick");
            Add(akickMenu, "List", AkickListFn);
            Add(akickMenu, "Add...", AkickAdd);
            Add(akickMenu, "Del...", AkickDel);
            // The Bans submenu exists only for Atheme, since its commands use Atheme builders
            // alone.
            if (isAtheme)
            {
                var bansMenu = AddParent(chanServMenu, "Bans");
                Add(bansMenu, "Search...", BanSearch);
                Add(bansMenu, "Clear All...", BanClear);
            }
            Add(chanServMenu, "Count", Count, visible: isDalnet || isAtheme);
            Add(chanServMenu, "Get Key", GetKey, visible: isAtheme || isAnope);
            Add(chanServMenu, "Channel Status", Suspend, visible: isAtheme || isAnope);
            Add(chanServMenu, "Sync Channel", Sync, visible: isAtheme || isAnope);
            Add(chanServMenu, "Mass Kick (evacuate channel)...", MassKick, visible: isDalnet);
        }
        // Anope Founders get the Set submenu, made of text settings and ON/OFF toggles, and Entry
        // Message management.
        if (HasLevel("Founder") && isAnope)
        {
            var setMenu = AddParent(chanServMenu, "Set");
            Add(setMenu, "Description...", SetDescription);
            Add(setMenu, "Mode Lock...", SetModeLock);
            Add(setMenu, "URL...", SetUrl);
            Add(setMenu, "Email...", SetEmail);
            AnopeSetToggle(setMenu, "Keep Topic", AnopeCommands.SetKeepTopic, "When on, the topic is remembered and restored even if the channel empties out completely.");
            AnopeSetToggle(setMenu, "Private", AnopeCommands.SetPrivate, "When on, hides this channel from the LIST command.");
            AnopeSetToggle(setMenu, "Restricted", AnopeCommands.SetRestricted, "When on, only people with access can join this channel at all.");
            AnopeSetToggle(setMenu, "Secure", AnopeCommands.SetSecure, "When on, only hostmasks on the access list can gain status.");
            AnopeSetToggle(setMenu, "Secure Ops", AnopeCommands.SetSecureOps, "When on, only people with real access can be opped.");
            AnopeSetToggle(setMenu, "Peace", AnopeCommands.SetPeace, "When on, users can't use ChanServ commands against others who outrank them.");
            AnopeSetToggle(setMenu, "Persist", AnopeCommands.SetPersist, "When on, the channel stays alive even when completely empty.");
            var entryMenu = AddParent(chanServMenu, "Entry Message");
            Add(entryMenu, "List", AnopeEntryMsg);
            Add(entryMenu, "Add...", AnopeEntryMsgAdd);
            Add(entryMenu, "Delete...", AnopeEntryMsgDel);
        }
        // The Services menu is attached only after all its items are added.
        menu.Items.Add(chanServMenu);
    }
}
