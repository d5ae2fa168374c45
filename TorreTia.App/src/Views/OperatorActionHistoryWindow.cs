/*
 * Refresh and every change to the filter box go through Reload, which rereads the whole journal
 * from OperatorActionHistoryService.ReadAll and rebinds the list. Selecting a row fills the
 * details box from Describe, which shows every field of the entry, not just the six columns.
 * Backup hands the chosen path to the service and reports the path it returns. Read and backup
 * failures of the IO or access kind go to the status line instead of being thrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

/// <summary>
/// The journal of IRC operator actions TorreTia has sent (kills, K-lines, G-lines and the like),
/// newest first, with a filter and the full record of the selected action. Back up copies the
/// journal file.
/// </summary>
public sealed class OperatorActionHistoryWindow : Window
{
    private readonly ListView _list = new();
    private readonly TextBox _filter = new() { Margin = new Thickness(0, 0, 0, 8) };
    private readonly TextBox _details = new() { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Height = 150, Margin = new Thickness(0, 8, 0, 0), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly TextBlock _status = new() { Margin = new Thickness(0, 8, 0, 0) };

    public OperatorActionHistoryWindow()
    {
        CodeBuiltWindow.Frame(this, "Operator Action History", 980, 620, 600, 380);

        // Columns bind by property name, so renaming an Entry property needs no change here.
        _list.View = CodeBuiltWindow.Columns(
            ("When", nameof(OperatorActionHistoryService.Entry.When), 150.0),
            ("Network", nameof(OperatorActionHistoryService.Entry.Network), 120.0),
            ("Action", nameof(OperatorActionHistoryService.Entry.Action), 90.0),
            ("Target", nameof(OperatorActionHistoryService.Entry.Target), 200.0),
            ("Reason", nameof(OperatorActionHistoryService.Entry.Reason), 240.0),
            ("Result", nameof(OperatorActionHistoryService.Entry.Result), 150.0));

        var refresh = CodeBuiltWindow.RowButton("Refresh");
        refresh.Click += (_, _) => Reload();
        var backup = CodeBuiltWindow.RowButton("Back up...");
        backup.Click += (_, _) => Backup();
        var bar = CodeBuiltWindow.ButtonRow(8, refresh, backup, CodeBuiltWindow.CloseButton(this));
        Content = CodeBuiltWindow.Docked(new UIElement[] { _filter }, new UIElement[] { bar, _status, _details }, _list);

        _filter.TextChanged += (_, _) => Reload();
        // When a Reload replaces ItemsSource and the selection is lost, the details box is
        // emptied.
        _list.SelectionChanged += (_, _) => _details.Text = _list.SelectedItem is OperatorActionHistoryService.Entry e ? Describe(e) : "";
        WindowPlacementService.Attach(this, "OperatorActionHistory");
        // Filling the list in the constructor means the window opens with the journal already
        // shown.
        Reload();
    }

    /// <summary>
    /// When is shown in local time in the long "F" format. The duration part appears only for a
    /// non-blank DurationMinutes, e.g. Action kill, Target bob and "30" give "kill bob for 30 min".
    /// </summary>
    private static string Describe(OperatorActionHistoryService.Entry e)
        => $"{e.When.ToLocalTime():F} on {e.Network} as {e.Operator}\n" +
           $"{e.Action} {e.Target}{(string.IsNullOrWhiteSpace(e.DurationMinutes) ? "" : " for " + e.DurationMinutes + " min")}\n" +
           $"Nicknames: {e.Nicknames}\nUser: {e.User}  Visible host: {e.VisibleHost}\n" +
           $"Real IP/host: {e.RealIpOrHost} ({e.RealHostEvidence})\nChannels: {e.Channels}\nServer: {e.Server}\n" +
           $"Reason: {e.Reason}\nCommand: {e.Command}\nResult: {e.Result}";

    private void Reload()
    {
        // An entry is kept when the joined text of its listed fields meets every filter word.
        // Result, Command, Server, User and RealHostEvidence are not searched.
        var terms = CodeBuiltWindow.FilterWords(_filter);
        try
        {
            // Nothing is sorted here: the rows keep the order ReadAll returns.
            var rows = OperatorActionHistoryService.ReadAll()
                .Where(e => CodeBuiltWindow.HasAllWords($"{e.Network} {e.Operator} {e.Action} {e.Target} {e.Nicknames} {e.VisibleHost} {e.RealIpOrHost} {e.Channels} {e.Reason}", terms))
                .ToList();
            _list.ItemsSource = rows;
            // E.g. one match gives "1 action", three give "3 actions".
            _status.Text = $"{rows.Count} action{(rows.Count == 1 ? "" : "s")}, newest first";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // On a read error the list keeps the rows from the previous Reload.
            _status.Text = "Could not read the operator action journal: " + ex.Message;
        }
    }

    private void Backup()
    {
        var dialog = new SaveFileDialog { FileName = "operator-actions.jsonl", Filter = "JSON lines (*.jsonl)|*.jsonl|All files (*.*)|*.*" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // The service performs the copy, and the path it returns is what gets reported.
            _status.Text = "Backed up to " + OperatorActionHistoryService.Backup(dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _status.Text = "Could not back up the journal: " + ex.Message;
        }
    }
}
