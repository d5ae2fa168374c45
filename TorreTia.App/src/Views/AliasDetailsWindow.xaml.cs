/*
 * Window listing the distinct nicknames known for one host, with a count line and a title taken
 * from the first name in sorted order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace TorreTia.App.Views;

public partial class AliasDetailsWindow : Window
{
    public AliasDetailsWindow(string host, IEnumerable<string> aliases)
    {
        InitializeComponent();
        Services.WindowPlacementService.Attach(this, "AliasDetails");
        // Blank entries are dropped, case-insensitive duplicates collapse to the first spelling
        // seen, and the rest are sorted case-insensitively; for example "Bob", "bob", " ", "al"
        // becomes "al", "Bob".
        List<string> item = aliases.Where((@alias) => !string.IsNullOrWhiteSpace(@alias)).Distinct<string>(StringComparer.OrdinalIgnoreCase).OrderBy((@alias) => @alias, StringComparer.OrdinalIgnoreCase).ToList<string>();
        HostBox.Text = host;
        AliasList.ItemsSource = item;
        TextBlock countText = CountText;
        // Singular only at exactly one: "1 known nick", "0 known nicks".
        countText.Text = $"{item.Count} known nick{((item.Count == 1) ? "" : "s")}";
        base.Title = ((item.Count > 0) ? ("Alias Details — " + item[0]) : "Alias Details");
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
