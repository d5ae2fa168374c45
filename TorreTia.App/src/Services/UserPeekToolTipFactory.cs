/*
 * Builds the nick card used both as a hover tooltip and as a pinned card. The two Create overloads
 * wrap CreateCard in a ToolTip. The NickEntry overload unpacks the entry's fields into the full
 * CreateCard, which lays out a bold header and then optional lines in a fixed order: user@host,
 * account, marks, note, local time and network. A line is skipped whenever its value is blank, so
 * a card can show only the nick.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TorreTia.App.ViewModels;

namespace TorreTia.App.Services;

/// <summary>
/// The small "who is this" card shown on hover over a nick (a tooltip) or pinned by a click (with
/// a close button): nick and rank, user@host, account, away/watched marks, and the saved note and
/// local time from User Notes.
/// </summary>
public static class UserPeekToolTipFactory
{
    /// <summary>
    /// Hover path: the card is never pinned and has no close action, so it never gets a close
    /// button.
    /// </summary>
    public static ToolTip Create(string? networkName, string? networkHost, string nick, string? ident, string? host,
        string? account, char? rankSymbol = null, bool isAway = false, bool isWatched = false)
        => new() { Content = CreateCard(networkName, networkHost, nick, ident, host, account, rankSymbol, isAway, isWatched, false, null) };

    /// <summary>
    /// With no close action passed, even a pinned card built here gets no button, because
    /// CreateCard needs both.
    /// </summary>
    public static ToolTip Create(string? networkName, string? networkHost, NickEntry entry, bool pinned)
        => new() { Content = CreateCard(networkName, networkHost, entry, pinned, null) };

    public static FrameworkElement CreateCard(string? networkName, string? networkHost, NickEntry entry, bool pinned, Action? close)
        => CreateCard(networkName, networkHost, entry.Nick, entry.Ident, entry.Host, entry.Account, entry.PrefixSymbol, entry.IsAway, entry.IsWatched, pinned, close);

    public static FrameworkElement CreateCard(string? networkName, string? networkHost, string nick, string? ident, string? host,
        string? account, char? rankSymbol, bool isAway, bool isWatched, bool pinned, Action? close)
    {
        var panel = new StackPanel { MinWidth = 180, MaxWidth = 340 };
        var header = new DockPanel();
        // The button is added before the nick text so that it docks right, and the last child, the
        // nick, fills the remaining width.
        if (pinned && close != null)
        {
            var closeButton = new Button { Content = "✕", Padding = new Thickness(4, 0, 4, 0), ToolTip = "Close" };
            closeButton.Click += (_, _) => close();
            DockPanel.SetDock(closeButton, Dock.Right);
            header.Children.Add(closeButton);
        }
        // A rank symbol is prefixed directly, so "@" and "Alex" give "@Alex"; with no symbol, only
        // the nick shows.
        header.Children.Add(new TextBlock { Text = (rankSymbol?.ToString() ?? "") + nick, FontWeight = FontWeights.Bold, FontSize = 14 });
        panel.Children.Add(header);

        void Line(string text, bool muted = false)
        {
            var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
            // A muted line takes the MutedForeground brush only when that resource exists and is a
            // Brush; otherwise it keeps the default foreground.
            if (muted && Application.Current?.TryFindResource("MutedForeground") is Brush brush) block.Foreground = brush;
            panel.Children.Add(block);
        }

        // A missing half shows as "*", so a host "example.net" with no ident gives
        // "*@example.net"; with neither, the line is omitted.
        if (!string.IsNullOrWhiteSpace(ident) || !string.IsNullOrWhiteSpace(host))
            Line($"{(string.IsNullOrWhiteSpace(ident) ? "*" : ident)}@{(string.IsNullOrWhiteSpace(host) ? "*" : host)}", muted: true);
        if (!string.IsNullOrWhiteSpace(account)) Line("Account: " + account);
        var marks = new List<string>();
        if (isAway) marks.Add("Away");
        if (isWatched) marks.Add("Watched");
        if (marks.Count > 0) Line(string.Join(" · ", marks));
        // The User Notes lookups are keyed by network host, so without one no note or local time
        // line appears.
        if (!string.IsNullOrWhiteSpace(networkHost))
        {
            var notes = UserNotesService.Instance;
            if (notes.GetNoteTextResolved(networkHost, nick, ident, host, account) is { Length: > 0 } note) Line("Note: " + note);
            if (notes.GetLocalTimeDisplay(networkHost, nick) is { Length: > 0 } localTime) Line("Local time: " + localTime);
        }
        if (!string.IsNullOrWhiteSpace(networkName)) Line(networkName, muted: true);
        return new Border { Child = panel, Padding = new Thickness(6) };
    }
}
