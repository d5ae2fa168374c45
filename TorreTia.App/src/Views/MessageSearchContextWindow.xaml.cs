/*
 * Lists the local history lines around a search hit and marks the hit. The caller supplies the
 * rows. The constructor binds them to the list and, once the window has loaded, selects and
 * scrolls to the first matching row. Both copy actions format rows through one helper, so copying
 * one line and copying all lines give the same layout. Copy failures are logged and shown in the
 * status text and in a warning box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

public partial class MessageSearchContextWindow : Window
{
    /// <summary>
    /// The caller's list is kept as given. It serves as the list's ItemsSource, as the source for
    /// Copy All, and as the source of the line count.
    /// </summary>
    private readonly IReadOnlyList<ContextRow> _rows;

    public sealed record ContextRow(string Time, string Type, string Nick, string Text, string Source, bool IsMatch)
    {
        /// <summary>
        /// Gives the text for the marker column: "MATCH" for the hit and blank for every other row.
        /// </summary>
        public string Marker => IsMatch ? "MATCH" : string.Empty;
    }

    public MessageSearchContextWindow(string network, string buffer, IReadOnlyList<ContextRow> rows)
    {
        _rows = rows;
        InitializeComponent();
        WindowPlacementService.Attach(this, "MessageSearchContext");
        ContextHeading.Text = $"{network} · {buffer} — surrounding local history. The matching result is marked MATCH.";
        ContextList.ItemsSource = _rows;
        Loaded += (_, _) =>
        {
            // Only the first row with IsMatch is selected. If no row matches, nothing is selected,
            // but the line count is still shown.
            var matching = _rows.FirstOrDefault(r => r.IsMatch);
            if (matching is not null)
            {
                ContextList.SelectedItem = matching;
                ContextList.ScrollIntoView(matching);
            }
            StatusText.Text = $"{_rows.Count:N0} lines shown";
        };
    }

    /// <summary>
    /// Time "12:00", Type "Message", Nick "bob" and Text "hi" give "[12:00] Message &lt;bob&gt;
    /// hi". A blank nick drops the whole " &lt;…&gt;" part.
    /// </summary>
    private static string FormatRow(ContextRow row)
    {
        var nick = string.IsNullOrWhiteSpace(row.Nick) ? string.Empty : $" <{row.Nick}>";
        return $"[{row.Time}] {row.Type}{nick} {row.Text}";
    }

    private void CopySelected_Click(object sender, RoutedEventArgs e)
    {
        if (ContextList.SelectedItem is not ContextRow row)
        {
            StatusText.Text = "Select a context line to copy.";
            return;
        }

        try
        {
            ClipboardReliability.SetText(FormatRow(row));
            StatusText.Text = "Selected line copied";
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Message Search context copy line", ex);
            StatusText.Text = "Could not copy the selected line.";
            MessageBox.Show(this, "TorreTia couldn't copy that context line.\n\n" + ex.Message,
                "Message Context", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void CopyAll_Click(object sender, RoutedEventArgs e)
    {
        // With no rows, this returns before touching the clipboard, so an empty string is never
        // copied.
        if (_rows.Count == 0)
        {
            StatusText.Text = "There are no context lines to copy.";
            return;
        }

        var builder = new StringBuilder();
        foreach (var row in _rows)
            builder.AppendLine(FormatRow(row));

        try
        {
            // TrimEnd removes the newline that AppendLine adds after the last row, along with any
            // trailing whitespace in that row's text.
            ClipboardReliability.SetText(builder.ToString().TrimEnd());
            StatusText.Text = $"Copied {_rows.Count:N0} context lines";
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Message Search context copy all", ex);
            StatusText.Text = "Could not copy message context.";
            MessageBox.Show(this, "TorreTia couldn't copy the message context.\n\n" + ex.Message,
                "Message Context", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
