/*
 * Builds the argument string for an RWHO command from three parts: match flags, output flags with
 * an optional cookie, and free-form extra arguments. Two static flag tables fill two grids.
 * Selecting a row shows its help text, and the add buttons append that row's flag to the matching
 * text box. Every edit rebuilds the "/rwho" preview without validating. Run validates the same
 * inputs, stores the result in RwhoArguments, sets DialogResult to true and closes, so a caller
 * opening this with ShowDialog reads RwhoArguments only after a true result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

public partial class RwhoHelperWindow : Window
{
    /// <summary>
    /// Rows for the match-flag grid. AddSelectedMatchFlag appends each Flag after a '+' or '-'
    /// sign, and a row marked PositiveOnly makes the minus button show a message instead of
    /// appending. The list is static and read-only, so every window instance binds the same rows.
    /// </summary>
    private static readonly IReadOnlyList<RwhoFlagHelp> MatchFlags = new[]
    {
        new RwhoFlagHelp { Flag = "a", Description = "Away state", Example = "+a / -a", Detail = "+a finds users who are away. -a finds users who are not away." },
        new RwhoFlagHelp { Flag = "c", Description = "User is on a channel", Example = "+c #help", Detail = "Find users who are currently on the specified channel. Bahamut documents this as a positive-only channel match.", PositiveOnly = true },
        new RwhoFlagHelp { Flag = "d", Description = "Clone count per host/IP", Example = "+d 3", Detail = "+d 3 finds hosts with 3 or more users. -d 3 matches hosts below that threshold." },
        new RwhoFlagHelp { Flag = "D", Description = "Matching users per host/IP", Example = "+D 3", Detail = "Like clone count, but counts users that also match the other RWHO conditions." },
        new RwhoFlagHelp { Flag = "h", Description = "Hostname wildcard", Example = "+h *.example.net", Detail = "Match the user's host against an IRC wildcard mask. Use -h to exclude matching hosts." },
        new RwhoFlagHelp { Flag = "i", Description = "IP address / CIDR range", Example = "+i 203.0.113.0/24", Detail = "Match an IP address or CIDR network. IRC operators can use this for real IP searches when Bahamut exposes the address." },
        new RwhoFlagHelp { Flag = "j", Description = "Number of joined channels", Example = "+j 10", Detail = "+j 10 finds users in 10 or more channels. -j 10 finds users in fewer than 10 channels." },
        new RwhoFlagHelp { Flag = "m", Description = "User modes", Example = "+m o", Detail = "Match users who have the specified user modes. For example +m o finds IRC operators. -m o excludes users with that mode." },
        new RwhoFlagHelp { Flag = "p", Description = "Nick/User/GCOS probability", Example = "+p N70", Detail = "Probability search. N checks nick, U checks username and G checks GCOS/real name, followed by the probability threshold." },
        new RwhoFlagHelp { Flag = "P", Description = "Probability character sets", Example = "+P latin", Detail = "Select custom character sets used by Bahamut's probability search. Positive-only.", PositiveOnly = true },
        new RwhoFlagHelp { Flag = "s", Description = "Connected server", Example = "+s lair.nl.eu.dal.net", Detail = "Match users connected to a particular IRC server. Use -s to exclude a server." },
        new RwhoFlagHelp { Flag = "t", Description = "How long the nick has been in use", Example = "+t 3600", Detail = "+t 3600 finds nicks that have been in use for at least 3600 seconds. This is nick age, not away duration." },
        new RwhoFlagHelp { Flag = "T", Description = "Services-assigned user type", Example = "+T helper", Detail = "Match the user type set by Services, when the network uses this field." },
        new RwhoFlagHelp { Flag = "C", Description = "WHO compatibility flag", Example = "+C", Detail = "Compatibility flag provided by Bahamut for WHO-style searches." },
        new RwhoFlagHelp { Flag = "I", Description = "WHO compatibility flag", Example = "+I", Detail = "Compatibility flag provided by Bahamut for WHO-style searches." },
        new RwhoFlagHelp { Flag = "A", Description = "Away reason regular expression", Example = "+A Auto-away", Detail = "Match the away message using a regular expression. This implies +a and is positive-only.", PositiveOnly = true },
        new RwhoFlagHelp { Flag = "g", Description = "Real name / GCOS regular expression", Example = "+g .*bot.*", Detail = "Match the user's real name (GCOS) with a regular expression. Regex match flags are positive-only.", PositiveOnly = true },
        new RwhoFlagHelp { Flag = "n", Description = "Nickname regular expression", Example = "+n ^Harborlight.*", Detail = "Match nicknames with a regular expression. Regex match flags are positive-only.", PositiveOnly = true },
        new RwhoFlagHelp { Flag = "u", Description = "Username / ident regular expression", Example = "+u ^uid.*", Detail = "Match username/ident with a regular expression. Regex match flags are positive-only.", PositiveOnly = true }
    };

    /// <summary>
    /// Rows for the output-flag grid, appended without a sign. "L#" is a placeholder that
    /// AddOutputFlag_Click never inserts. "D" occurs twice with different descriptions, and both
    /// rows insert the same letter.
    /// </summary>
    private static readonly IReadOnlyList<RwhoFlagHelp> OutputFlags = new[]
    {
        new RwhoFlagHelp { Flag = "n", Description = "Nickname", Example = "Seafarer`", Detail = "Return the user's nickname." },
        new RwhoFlagHelp { Flag = "u", Description = "Username / ident", Example = "uid123456", Detail = "Return the username/ident portion of nick!user@host." },
        new RwhoFlagHelp { Flag = "h", Description = "Current host", Example = "cloak.example", Detail = "Return the user's current host as Bahamut sees it for this connection." },
        new RwhoFlagHelp { Flag = "H", Description = "Masked / cloaked host", Example = "masked.example", Detail = "Return the user's masked or cloaked host." },
        new RwhoFlagHelp { Flag = "R", Description = "Real / unmasked host", Example = "customer.isp.example", Detail = "Return the real/unmasked hostname when your IRC operator privileges allow Bahamut to expose it." },
        new RwhoFlagHelp { Flag = "i", Description = "IP address", Example = "203.0.113.25", Detail = "Return the user's IP address when your privileges allow it." },
        new RwhoFlagHelp { Flag = "s", Description = "Server", Example = "lair.nl.eu.dal.net", Detail = "Return the IRC server the user is connected to." },
        new RwhoFlagHelp { Flag = "f", Description = "Standard WHO flags", Example = "G*@", Detail = "Return WHO-style state flags such as away/here, IRC operator and channel status." },
        new RwhoFlagHelp { Flag = "c", Description = "Most recently joined channel", Example = "#help", Detail = "Return the user's most recently joined channel." },
        new RwhoFlagHelp { Flag = "j", Description = "Joined-channel count", Example = "12", Detail = "Return the number of channels the user is joined to." },
        new RwhoFlagHelp { Flag = "d", Description = "Clone count on user's IP", Example = "3", Detail = "Return how many users are using the same IP/host clone grouping." },
        new RwhoFlagHelp { Flag = "D", Description = "Matching-user count on IP", Example = "2", Detail = "Return how many users on the IP also satisfy the current RWHO match." },
        new RwhoFlagHelp { Flag = "t", Description = "Nick start timestamp", Example = "1694700000", Detail = "Return the timestamp for when this nickname came into use. It does not tell you when the user went away." },
        new RwhoFlagHelp { Flag = "T", Description = "Services user type", Example = "helper", Detail = "Return the user type assigned by Services, if present." },
        new RwhoFlagHelp { Flag = "m", Description = "User modes", Example = "oiw", Detail = "Return the user's current user modes." },
        new RwhoFlagHelp { Flag = "p", Description = "Probability set", Example = "N82", Detail = "Return Bahamut's probability-search data." },
        new RwhoFlagHelp { Flag = "g", Description = "GCOS / real name", Example = "John Smith", Detail = "Return the user's real name/GCOS. Bahamut says this is mutually exclusive with output flag a." },
        new RwhoFlagHelp { Flag = "a", Description = "Away reason", Example = "Auto-away", Detail = "Return the user's current away message. Bahamut says this is mutually exclusive with output flag g." },
        new RwhoFlagHelp { Flag = "L#", Description = "Limit results", Example = "L50", Detail = "Limit the RWHO output to a maximum number of results. Replace # with a number, for example L50." },
        new RwhoFlagHelp { Flag = "C", Description = "Count only", Example = "C", Detail = "Return no individual rows; give only the total match count in the end-of-WHO reply." },
        new RwhoFlagHelp { Flag = "D", Description = "One result per host", Example = "D", Detail = "Summarise results by host, returning only one matching row per host." },
        new RwhoFlagHelp { Flag = "$", Description = "Search timing", Example = "$", Detail = "Include the amount of time Bahamut took to perform the search." }
    };

    /// <summary>
    /// Stays empty unless Run_Click succeeds, where it is set just before DialogResult becomes
    /// true.
    /// </summary>
    public string RwhoArguments { get; private set; } = "";

    public RwhoHelperWindow()
    {
        // The named controls used below exist only after this call, so the grid bindings must
        // follow it.
        InitializeComponent();
        WindowPlacementService.Attach(this, "RwhoHelper");
        MatchFlagsGrid.ItemsSource = MatchFlags;
        OutputFlagsGrid.ItemsSource = OutputFlags;
        // Builds the first preview and puts the caret at the end of the match box once the window
        // has loaded, so typing continues after any existing text.
        Loaded += (_, _) =>
        {
            UpdatePreview();
            MatchFlagsBox.Focus();
            MatchFlagsBox.CaretIndex = MatchFlagsBox.Text.Length;
        };
    }

    /// <summary>
    /// Routes text edits straight to UpdatePreview, which returns early while any named box is
    /// still null.
    /// </summary>
    private void Input_Changed(object sender, TextChangedEventArgs e) => UpdatePreview();

    /// <summary>
    /// Shows the selected row as "flag — description", then the detail, then "Example: …". For the
    /// "j" row the example line is "Example: +j 10". When the selection is cleared, the previous
    /// text stays.
    /// </summary>
    private void MatchFlagsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (MatchFlagsGrid.SelectedItem is RwhoFlagHelp flag)
            MatchFlagDetails.Text = $"{flag.Flag} — {flag.Description}\n{flag.Detail}\nExample: {flag.Example}";
    }

    private void OutputFlagsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (OutputFlagsGrid.SelectedItem is RwhoFlagHelp flag)
            OutputFlagDetails.Text = $"{flag.Flag} — {flag.Description}\n{flag.Detail}\nExample: {flag.Example}";
    }

    private void AddPositiveMatchFlag_Click(object sender, RoutedEventArgs e) => AddSelectedMatchFlag('+');

    /// <summary>
    /// The positive-only check runs first. With no row selected, the call still reaches
    /// AddSelectedMatchFlag, which then does nothing.
    /// </summary>
    private void AddNegativeMatchFlag_Click(object sender, RoutedEventArgs e)
    {
        if (MatchFlagsGrid.SelectedItem is RwhoFlagHelp flag && flag.PositiveOnly)
        {
            MessageBox.Show(this, $"The {flag.Flag} match flag is positive-only in Bahamut RWHO.", "Bahamut RWHO", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        AddSelectedMatchFlag('-');
    }

    /// <summary>
    /// Appends the selected flag with its own sign after stripping any trailing signs. For example,
    /// "+c" plus flag "A" with '+' gives "+c+A", "+c-" with '+' and "A" also gives "+c+A", and an
    /// empty box with '-' and "a" gives "-a". Repeated flags are not filtered out, so adding the
    /// same row twice appends it twice.
    /// </summary>
    private void AddSelectedMatchFlag(char sign)
    {
        if (MatchFlagsGrid.SelectedItem is not RwhoFlagHelp flag) return;
        var text = MatchFlagsBox.Text.Trim();
        text = text.TrimEnd('+', '-');
        text += sign;
        text += flag.Flag;
        MatchFlagsBox.Text = text;
        MatchFlagsBox.CaretIndex = MatchFlagsBox.Text.Length;
        UpdatePreview();
    }

    /// <summary>
    /// Appends a signless output flag unless its text already occurs anywhere in the box. The check
    /// is an ordinal substring test, so with "nuh" present, adding "s" gives "nuhs" while adding
    /// "h" changes nothing. A letter typed by hand also counts as present. The box is rewritten,
    /// and so trimmed, only when something is added, but the caret always moves to the end.
    /// </summary>
    private void AddOutputFlag_Click(object sender, RoutedEventArgs e)
    {
        if (OutputFlagsGrid.SelectedItem is not RwhoFlagHelp flag) return;

        // The limit needs a number that the grid row cannot supply, so the user is told the format
        // and focus moves to the output box instead.
        if (flag.Flag == "L#")
        {
            MessageBox.Show(this, "For the result limit, type L followed by the maximum number of results, for example L50.", "Bahamut RWHO", MessageBoxButton.OK, MessageBoxImage.Information);
            OutputFlagsBox.Focus();
            return;
        }

        var toAdd = flag.Flag;
        var existing = OutputFlagsBox.Text.Trim();
        if (!existing.Contains(toAdd, System.StringComparison.Ordinal))
            OutputFlagsBox.Text = existing + toAdd;
        OutputFlagsBox.CaretIndex = OutputFlagsBox.Text.Length;
        UpdatePreview();
    }

    /// <summary>
    /// Builds the preview with validation off, so BuildArguments never shows a message box here.
    /// Empty arguments give a bare "/rwho".
    /// </summary>
    private void UpdatePreview()
    {
        if (PreviewBox == null || MatchFlagsBox == null || OutputFlagsBox == null || CookieBox == null || ArgumentsBox == null) return;
        var args = BuildArguments(false);
        PreviewBox.Text = string.IsNullOrWhiteSpace(args) ? "/rwho" : "/rwho " + args;
    }

    /// <summary>
    /// Joins the parts as match, then "/" and output, then ":" and cookie, then a space and extra.
    /// For example, match "+m", output "nuh", cookie "42" and extra "o" give "+m/nuh:42 o". With
    /// validate true, a failed check shows a message, focuses the offending box and returns "".
    /// Callers treat "" as "stop".
    /// </summary>
    private string BuildArguments(bool validate)
    {
        var match = MatchFlagsBox.Text.Trim();
        var output = OutputFlagsBox.Text.Trim();
        var cookie = CookieBox.Text.Trim();
        var extra = ArgumentsBox.Text.Trim();

        // A lone "+" or "-" counts as empty, because it names no flag. This check applies only
        // when validating, so the preview still shows partial input.
        if (validate && (string.IsNullOrWhiteSpace(match) || match == "+" || match == "-"))
        {
            MessageBox.Show(this, "Enter at least one RWHO match flag, such as +cA, +m, +i or +n.", "Bahamut RWHO", MessageBoxButton.OK, MessageBoxImage.Information);
            MatchFlagsBox.Focus();
            return "";
        }

        // With no output flags, the cookie is left out: the preview drops it silently, and
        // validation rejects it below.
        var result = match;
        if (!string.IsNullOrWhiteSpace(output))
        {
            result += "/" + output;
            if (!string.IsNullOrWhiteSpace(cookie))
                result += ":" + cookie;
        }
        else if (!string.IsNullOrWhiteSpace(cookie) && validate)
        {
            MessageBox.Show(this, "A cookie is attached to the output-flags section. Enter output flags before specifying a cookie.", "Bahamut RWHO", MessageBoxButton.OK, MessageBoxImage.Information);
            OutputFlagsBox.Focus();
            return "";
        }

        if (!string.IsNullOrWhiteSpace(extra))
            result += " " + extra;
        // The final trim matters when the match is empty, where the extra part would otherwise
        // start with the joining space.
        return result.Trim();
    }

    /// <summary>
    /// Empty arguments mean validation failed and its message was already shown, so the dialog
    /// stays open for correction. Assigning DialogResult requires the window to have been opened
    /// with ShowDialog.
    /// </summary>
    private void Run_Click(object sender, RoutedEventArgs e)
    {
        var args = BuildArguments(true);
        if (string.IsNullOrWhiteSpace(args)) return;
        RwhoArguments = args;
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Immutable row shown in both grids through its properties. PositiveOnly is read only by the
    /// minus-button handler.
    /// </summary>
    private sealed class RwhoFlagHelp
    {
        public string Flag { get; init; } = "";
        public string Description { get; init; } = "";
        public string Example { get; init; } = "";
        public string Detail { get; init; } = "";
        public bool PositiveOnly { get; init; }
    }
}
