using System.Text.RegularExpressions;
using System.Windows;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

/// <summary>
/// The prompts of the X and Q channel menus that change a channel's registration: access entries,
/// features, flags, enforced modes, bans and recovery. Each Run* asks for its fields, builds the
/// service command line and hands it to the menu's send callback. The prompts are
/// <see cref="ChannelModeDialog"/>'s labelled fields.
/// </summary>
public static class ChannelMetadataWindow
{
    private static string[]? Ask(Window owner, string title, string prompt, params (string, string)[] fields)
    {
        var window = new ChannelModeDialog(title, prompt, "OK", fields) { Owner = owner };
        return window.ShowDialog() == true ? window.Values : null;
    }

    /// <summary>Joins the non-empty parts with single spaces.</summary>
    private static string Line(params string[] parts) => string.Join(" ", parts.Where(p => p.Length > 0));

    /// <summary>X: adds an account to the access list at a level.</summary>
    public static void RunChannelUserAdd(Window owner, string channel, Action<string> send)
    {
        var v = Ask(owner, "Add User", "Add an account to " + channel + "'s access list:", ("Account", ""), ("Access level (1-499)", "100"));
        if (v == null || v[1].Length == 0) return;
        send(XCommands.AddUser(channel, v[0], v[1]));
    }

    /// <summary>X: sets a channel feature.</summary>
    public static void RunChannelSet(Window owner, string channel, Action<string> send)
    {
        var v = Ask(owner, "Set Channel Feature", "Change a feature of " + channel + ":", ("Feature (e.g. AUTOTOPIC, DESCRIPTION, URL, FLOODPRO)", ""), ("Value", ""));
        if (v == null) return;
        send(XCommands.SetChannelFeature(channel, Line(v[0].ToUpperInvariant(), v[1])));
    }

    /// <summary>Q: adds up to 18 accounts, with optional CHANLEV flags.</summary>
    public static void RunQChannelUserAdd(Window owner, string channel, Action<string> send)
    {
        var v = Ask(owner, "Add User", "Add accounts to " + channel + "'s CHANLEV:", ("Accounts (up to 18, separated by spaces)", ""), ("Flags (optional, e.g. +aot)", ""));
        if (v == null) return;
        string[] accounts = v[0].Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
        if (accounts.Length > 18)
        {
            MessageBox.Show(owner, "Q adds at most 18 accounts at once.", "Add User", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        send(QCommands.AddUser(channel, Line(v[1], string.Join(" ", accounts))));
    }

    /// <summary>Q: changes one account's CHANLEV flags.</summary>
    public static void RunAccessModify(Window owner, string title, string channel, string serviceName, string target, Action<string> send)
    {
        var v = Ask(owner, title, channel + " (" + serviceName + ", " + target + "):", ("Account", ""), ("Flag changes (e.g. +o-v)", ""));
        if (v == null || v[1].Length == 0) return;
        send(QCommands.ChanLevEdit(channel, v[0], v[1]));
    }

    /// <summary>Q: changes the channel flags.</summary>
    public static void RunSetChanflags(Window owner, string channel, Action<string> send)
    {
        var v = Ask(owner, "Set Channel Flags", "CHANFLAGS changes for " + channel + ":", ("Flag changes (e.g. +bw-c)", ""));
        if (v == null) return;
        send(QCommands.ChanFlagsEdit(channel, v[0]));
    }

    /// <summary>Q: replaces the enforced modes.</summary>
    public static void RunSetMode(Window owner, string channel, Action<string> send)
    {
        var v = Ask(owner, "Set Enforced Modes", "Modes Q enforces on " + channel + " (replaces the whole list):", ("Modes (e.g. +nt-k)", ""));
        if (v == null) return;
        send(QCommands.ChanModeSet(channel, v[0]));
    }

    /// <summary>Q: bans a hostmask, for good or for a time.</summary>
    public static void RunSetBan(Window owner, string title, string channel, string serviceName, string target, bool permanent, Action<string> send)
    {
        var v = permanent
            ? Ask(owner, title, channel + " (" + serviceName + ", " + target + "):", ("Hostmask (e.g. *!*@bad.host)", ""), ("Reason", ""))
            : Ask(owner, title, channel + " (" + serviceName + ", " + target + "):", ("Hostmask (e.g. *!*@bad.host)", ""), ("Duration (e.g. 1h, 2d)", "1h"), ("Reason", ""));
        if (v == null) return;
        if (permanent) send(QCommands.PermBan(channel, v[0], v[1]));
        else if (v[1].Length > 0) send(QCommands.TempBan(channel, v[0], v[1], v[2]));
    }

    /// <summary>Q: how long channel bans last.</summary>
    public static void RunBanTime(Window owner, string channel, Action<string> send)
    {
        var v = Ask(owner, "Set Ban Timer", "How long bans on " + channel + " last:", ("Ban timer (e.g. 1h, or 0 for never)", ""));
        if (v == null) return;
        send(QCommands.BanTimerSet(channel, v[0]));
    }

    /// <summary>Q: the auto-limit threshold.</summary>
    public static void RunAutoLimit(Window owner, string channel, Action<string> send)
    {
        var v = Ask(owner, "Set Auto-Limit", "Auto-limit for " + channel + " (needs CHANFLAGS +c):", ("Free slots above the user count", "10"));
        if (v == null || !int.TryParse(v[0], out _)) return;
        send(QCommands.AutoLimitSet(channel, v[0]));
    }

    private static void Confirmed(Window owner, string title, string question, Action<string> send, string line)
    {
        if (MessageBox.Show(owner, question, title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes)
            send(line);
    }

    /// <summary>Q: reclaims a taken-over channel, after a confirmation.</summary>
    public static void RunRecover(Window owner, string channel, Action<string> send)
        => Confirmed(owner, "Recover Channel", "Deop everyone unprotected, clear the bans and the lockout modes on " + channel + "?", send, QCommands.Recover(channel));

    /// <summary>Q: clears every mode Q does not enforce, after a confirmation.</summary>
    public static void RunClearModes(Window owner, string channel, Action<string> send)
        => Confirmed(owner, "Clear All Modes", "Clear every mode on " + channel + " that Q is not enforcing?", send, QCommands.ClearChan(channel));

    /// <summary>Q: deops everyone without the protect flag, after a confirmation.</summary>
    public static void RunDeopAll(Window owner, string channel, Action<string> send)
        => Confirmed(owner, "Deop Everyone", "Remove operator status from everyone on " + channel + " except the protected?", send, QCommands.DeopAll(channel));

    /// <summary>Q: gives ownership to a master; the second step repeats it with Q's code.</summary>
    public static void RunGiveOwner(Window owner, string channel, Action<string> send)
    {
        var v = Ask(owner, "Give Owner", "Give complete control of " + channel + " to (they must already be a master):", ("Account", ""), ("Confirmation code from Q (blank for the first step)", ""));
        if (v == null) return;
        send(QCommands.GiveOwner(channel, v[0], v[1].Length == 0 ? null : v[1]));
    }

    /// <summary>Turns a duration such as "1y 2mo 3d 4h 5m 6s" into its parts.</summary>
    public static class SuspendFormHelper
    {
        /// <summary>
        /// Returns six counts as text: years, months, days, hours, minutes, seconds ("0" where
        /// absent). "mo" is months and a bare "m" minutes; a bare number counts as days.
        /// </summary>
        public static string[] Convert(string durationText)
        {
            string[] parts = { "0", "0", "0", "0", "0", "0" };
            foreach (Match m in Regex.Matches(durationText.ToLowerInvariant(), @"(\d+)\s*(y|mo|mi|d|h|m|s)?"))
            {
                int index = m.Groups[2].Value switch
                {
                    "y" => 0,
                    "mo" => 1,
                    "h" => 3,
                    "m" or "mi" => 4,
                    "s" => 5,
                    _ => 2
                };
                parts[index] = (long.Parse(parts[index]) + long.Parse(m.Groups[1].Value)).ToString();
            }
            return parts;
        }
    }
}
