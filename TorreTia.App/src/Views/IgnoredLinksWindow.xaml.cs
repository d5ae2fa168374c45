/*
 * Shows the link library's ignore rules in a list, lets the user remove a selected rule after a
 * Yes/No confirmation, and reports each outcome in the status line. Each rule is wrapped in a
 * RuleRow, which supplies its display type and scope. Every load and every successful removal
 * rereads the whole list from LinkLibraryService. Load and remove failures are logged to
 * ErrorLogService and shown as a status message, so the window stays open.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

public partial class IgnoredLinksWindow : Window
{
    public IgnoredLinksWindow()
    {
        InitializeComponent();
        WindowPlacementService.Attach(this, "IgnoredLinks");
        RefreshRows();
    }

    private void RefreshRows()
    {
        try
        {
            var rows = LinkLibraryService.ReadIgnores()
                .Select(rule => new RuleRow { Rule = rule })
                .ToList();
            RulesList.ItemsSource = rows;
            // N0 adds group separators, so 1 gives "1 ignored-link rule." and 1200 gives "1,200
            // ignored-link rules."
            StatusText.Text = $"{rows.Count:N0} ignored-link rule{(rows.Count == 1 ? "" : "s")}.";
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Ignored Links refresh", ex);
            StatusText.Text = "TorreTia could not load the ignored-link list.";
        }
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
        => RefreshRows();

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (RulesList.SelectedItem is not RuleRow row)
        {
            StatusText.Text = "Select an ignored-link rule first.";
            return;
        }

        // No is the default result, and any answer except Yes leaves the rule in place.
        var answer = MessageBox.Show(
            this,
            $"Stop ignoring this rule?\n\n{row.TypeText}: {row.Value}\n\nFuture matching links can appear in Link Library again. Links that were already removed are not restored.",
            "Ignored Links",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No);
        if (answer != MessageBoxResult.Yes)
            return;

        try
        {
            // A false return skips the reload, so the list still shows the rule.
            if (!LinkLibraryService.RemoveIgnore(row.Rule.Id))
            {
                StatusText.Text = "TorreTia could not remove that ignored-link rule.";
                return;
            }
            // The reload writes the rule count first, and the next line then replaces it with the
            // removal message.
            RefreshRows();
            StatusText.Text = "Ignored-link rule removed.";
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Ignored Links remove", ex);
            StatusText.Text = "TorreTia could not remove that ignored-link rule.";
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
        => Close();

    private sealed class RuleRow
    {
        public required LinkLibraryIgnoreRule Rule { get; init; }
        /// <summary>
        /// Unknown kinds show their raw kind string.
        /// </summary>
        public string TypeText => Rule.Kind switch
        {
            "ExactUrl" => "Exact URL",
            "Domain" => "Domain",
            "Nick" => "Nick",
            "ChannelUrl" => "URL in channel",
            _ => Rule.Kind
        };
        public string Value => Rule.Value;
        /// <summary>
        /// A Nick rule with a blank host applies to all networks, and a ChannelUrl rule shows its
        /// host and buffer joined by " / ".
        /// </summary>
        public string Scope => Rule.Kind switch
        {
            "Nick" => string.IsNullOrWhiteSpace(Rule.NetworkHost) ? "All networks" : Rule.NetworkHost,
            "ChannelUrl" => Rule.NetworkHost + " / " + Rule.BufferName,
            _ => "Everywhere"
        };
    }
}
