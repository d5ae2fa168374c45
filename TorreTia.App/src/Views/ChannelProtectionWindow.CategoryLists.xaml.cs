/*
 * Holds static lookup data and a parse helper for the channel protection window: a fixed list of
 * category labels, a table pairing exception-scope labels with scope keys, and an integer parse
 * that keeps the old value when input is bad.
 */
using System.Windows;
using System.Windows.Controls;

namespace TorreTia.App.Views;

public partial class ChannelProtectionWindow : Window
{
    /// <summary>
    /// Fourteen category labels in display order; two of them, the trusted-users and options
    /// entries, have no row in ExceptionScopes.
    /// </summary>
    private static readonly string[] Categories =
    {
        "Nickname protection",
        "Host / ident / account protection",
        "Mass-highlight / mention spam",
        "CTCP abuse protection",
        "Link / channel advertising",
        "Bad phrase / regex protection",
        "Trusted users / exceptions",
        "Censor protection",
        "Join flood protection",
        "Clone protection",
        "Takeover protection",
        "Text protection 1",
        "Text protection 2",
        "Options / kick counter"
    };

    /// <summary>
    /// Maps each display label to its scope key, which can differ from the label, such as
    /// advertising to "Invite Spam"; "*" stands for every category.
    /// </summary>
    private static readonly (string Label, string Scope)[] ExceptionScopes =
    {
        ("All protection categories", "*"),
        ("Nickname protection", "Nickname Protection"),
        ("Host / ident / account protection", "User Identity Protection"),
        ("Mass-highlight / mention spam", "Mention Spam"),
        ("CTCP abuse protection", "CTCP Abuse"),
        ("Link / channel advertising", "Invite Spam"),
        ("Bad phrase / regex protection", "Phrase Protection"),
        ("Censor protection", "Censor"),
        ("Join flood protection", "Join Flood"),
        ("Clone protection", "Clone Protection"),
        ("Takeover protection", "Takeover"),
        ("Text protection 1", "Text Protection 1"),
        ("Text protection 2", "Text Protection 2"),
        ("Nick flood", "Nick Flood")
    };

    /// <summary>
    /// Bounds are inclusive: with minimum 1 and maximum 60, "60" gives 60, while "0", "abc" or text
    /// too large for an int gives back previous.
    /// </summary>
    internal static int ParseIntInRange(TextBox box, int previous, int minimum, int maximum)
        => int.TryParse(box.Text, out var value) && value >= minimum && value <= maximum ? value : previous;
}
