/*
 * Lists, edits and manually runs scheduled IRC commands. Rows come from ScheduledCommandService
 * snapshots and go into an ObservableCollection bound to the grid. Selecting a row copies it into
 * the editor fields, and Save validates those fields and upserts a new ScheduledCommandItem keyed
 * by _editingId. Unsaved edits are found by comparing a joined string of every editor field
 * against a baseline taken after each load, save or new. Service and network-list events are
 * queued onto the dispatcher and refresh the window without overwriting unsaved typing. Run Now
 * sends a detached copy of the selected row and writes the result back only if the saved command
 * still matches what was sent.
 */
namespace TorreTia.App.Views;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;

public partial class ScheduledCommandsWindow : Window
{
    /// <summary>
    /// Bound to the grid and rebuilt by Reload from a fresh service snapshot each time.
    /// </summary>
    private readonly ObservableCollection<ScheduledCommandItem> _rows = new();
    /// <summary>
    /// Supplies the network list, the network add/remove events and the actual command execution.
    /// </summary>
    private readonly MainViewModel _vm;
    /// <summary>
    /// Set once the user agrees to discard edits in OnClosing, so any later Closing event skips the
    /// prompt.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// While true, CommandsGrid_SelectionChanged returns at once, so selection changes made by code
    /// neither reload the editor nor change the button states.
    /// </summary>
    private bool _suppressEditorLoad;
    /// <summary>
    /// Set by the Closed handler and checked by queued dispatcher callbacks and the Run Now
    /// continuation, which can run after the window has gone.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Blocks a second Run Now while the first one is still awaiting.
    /// </summary>
    private bool _runNowInProgress;
    // Stable identity for the open editor. Selection changes alone cannot tell the
    // difference between the selected row being refreshed and a different row being
    // opened while this editor still contains unsaved edits.
    private Guid _editingId = Guid.NewGuid();
    /// <summary>
    /// The CaptureEditorState string from the last load, save, new or refresh, which
    /// HasUnsavedEditorChanges compares against.
    /// </summary>
    private string _editorBaseline = string.Empty;

    /// <summary>
    /// The order matters: the recurrence default and the network list are set before Reload, and
    /// ResetEditorBaseline runs last so the starting defaults do not count as unsaved edits.
    /// </summary>
    public ScheduledCommandsWindow(MainViewModel vm)
    {
        InitializeComponent();
        Services.WindowPlacementService.Attach(this, "ScheduledCommands");
        _vm = vm;
        CommandsGrid.ItemsSource = _rows;
        RecurrenceBox.ItemsSource = Enum.GetValues<ScheduledCommandRecurrence>();
        RecurrenceBox.SelectedItem = ScheduledCommandRecurrence.Once;
        UpdateRecurrenceFields();
        RefreshNetworkChoices();
        // Default one-time run five minutes ahead, in local time and in the same format that Save
        // parses back.
        OnceTimeBox.Text = DateTimeOffset.Now.AddMinutes(5).ToString("yyyy-MM-dd HH:mm");
        ScheduledCommandService.Instance.Changed += OnChanged;
        _vm.NetworkAdded += OnNetworkListChanged;
        _vm.NetworkRemoving += OnNetworkListChanged;
        // Unsubscribes everything subscribed above, so the service and the view model stop calling
        // into this window once it closes.
        Closed += (_, _) =>
        {
            _closed = true;
            ScheduledCommandService.Instance.Changed -= OnChanged;
            _vm.NetworkAdded -= OnNetworkListChanged;
            _vm.NetworkRemoving -= OnNetworkListChanged;
        };
        Closing += OnClosing;
        Reload();
        ResetEditorBaseline();
    }

    /// <summary>
    /// The network argument is ignored because the whole name list is rebuilt. _closed is checked
    /// again inside the callback because the window may close before the queued call runs.
    /// </summary>
    private void OnNetworkListChanged(NetworkViewModel _)
    {
        if (_closed) return;
        Dispatcher.BeginInvoke(() =>
        {
            if (_closed) return;
            // Keep a friendly choice, but never save from a list copied when the window
            // opened. Someone may have removed or renamed the network meanwhile.
            RefreshNetworkChoices();
        });
    }

    private void OnChanged()
    {
        if (_closed) return;
        // Never flush the user's in-progress editor mid-typing — but keep refreshing the
        // rest of the window so a catch-up or daily run updates run status, next run and
        // the network list while they edit.
        Dispatcher.BeginInvoke(() =>
        {
            if (_closed) return;
            // When the editor matches its baseline, the selection events raised during Reload load
            // the refreshed row back into the editor, so fields such as the one-time box pick up
            // the service's new next run.
            Reload(preserveEditor: HasUnsavedEditorChanges());
        });
    }

    /// <summary>
    /// Remembers the selected row and rebuilds the list, then selects the row with the same Id
    /// again. If that Id no longer exists, the selection ends up null.
    /// </summary>
    private void Reload(bool preserveEditor = false)
    {
        RefreshNetworkChoices();
        var selected = CommandsGrid.SelectedItem as ScheduledCommandItem;
        // This refresh may be triggered by a schedule/catch-up event even when the user
        // only selected a row. Replacing the row collection raises SelectionChanged;
        // leaving _suppressEditorLoad false would make SelectionChanged reload the row
        // already open in the editor and throw away unsaved typing.
        _suppressEditorLoad = preserveEditor;
        // Clearing raises SelectionChanged with no item. Unless suppressed, that disables Delete
        // and Run Now until the row is selected again.
        _rows.Clear();
        foreach (var row in ScheduledCommandService.Instance.Snapshot()) _rows.Add(row);
        // Matched by Id, not by reference, against the freshly added rows.
        if (selected != null) CommandsGrid.SelectedItem = _rows.FirstOrDefault(x => x.Id == selected.Id);
        // Suppression covers only the rebuild and re-select. Later user clicks behave normally.
        _suppressEditorLoad = false;
    }

    private void RefreshNetworkChoices()
    {
        var selected = NetworkBox.SelectedItem as string;
        // Only networks that are not retired, one entry per name ignoring case, sorted ignoring
        // case. For example, "Libera" and "libera" collapse into whichever comes first.
        var names = _vm.NetworkGroups.SelectMany(g => g.Networks)
            .Where(n => !n.IsRetired)
            .Select(n => n.Profile.Name)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        NetworkBox.ItemsSource = names;
        // Preserve the user's chosen network when it is still configured. Otherwise do
        // not leave ComboBox.Text/SelectedItem stale: the next Save would silently target
        // a network the list no longer shows.
        if (!string.IsNullOrWhiteSpace(selected) &&
            names.Any(name => string.Equals(name, selected, StringComparison.OrdinalIgnoreCase)))
        {
            // Selects the list's own spelling. An editor value "libera" becomes the entry
            // "Libera".
            NetworkBox.SelectedItem = names.First(name =>
                string.Equals(name, selected, StringComparison.OrdinalIgnoreCase));
        }
        else
        {
            // Falls back to the first network, or to no selection when the list is empty, which
            // Save then rejects with "Choose a network first."
            NetworkBox.SelectedIndex = names.Count > 0 ? 0 : -1;
        }
    }

    /// <summary>
    /// A fresh Guid makes the next Save insert a new item instead of replacing the previous one.
    /// Delete_Click also reuses this method to clear the editor after a delete.
    /// </summary>
    private void New_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmDiscardUnsaved("create a new scheduled command"))
            return;
        CommandsGrid.SelectedItem = null;
        DeleteButton.IsEnabled = false;
        RunNowButton.IsEnabled = false;
        _editingId = Guid.NewGuid();
        NameBox.Text = "Scheduled command";
        EnabledBox.IsChecked = true;
        ConnectedOnlyBox.IsChecked = true;
        TargetBox.Text = "";
        CommandBox.Text = "";
        RecurrenceBox.SelectedItem = ScheduledCommandRecurrence.Once;
        IntervalBox.Text = "30";
        DailyTimeBox.Text = "09:00";
        OnceTimeBox.Text = DateTimeOffset.Now.AddMinutes(5).ToString("yyyy-MM-dd HH:mm");
        CurrentItemText.Text = "New command";
        CommandBox.Focus();
        // Reset after the defaults are filled in, so a blank new command is not reported as
        // unsaved.
        ResetEditorBaseline();
    }

    private void CommandsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressEditorLoad)
            return;
        var hasSelection = CommandsGrid.SelectedItem is ScheduledCommandItem;
        DeleteButton.IsEnabled = hasSelection;
        RunNowButton.IsEnabled = hasSelection;
        if (CommandsGrid.SelectedItem is not ScheduledCommandItem item)
            return;
        // Prompts only when a different row from the one being edited is picked. Re-selecting the
        // same Id, as Reload does, loads it without asking.
        if (item.Id != _editingId && HasUnsavedEditorChanges() &&
            MessageBox.Show(this,
                "The current scheduled command has unsaved changes. Discard them and open the selected command?",
                "Scheduled IRC Commands", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            // Puts the selection back on the row being edited, or clears it when that row is a
            // new, unsaved command not in _rows. Suppression stops this assignment from
            // re-entering the handler.
            _suppressEditorLoad = true;
            CommandsGrid.SelectedItem = _rows.FirstOrDefault(row => row.Id == _editingId);
            _suppressEditorLoad = false;
            return;
        }

        _editingId = item.Id;
        NameBox.Text = item.Name;
        EnabledBox.IsChecked = item.Enabled;
        NetworkBox.SelectedItem = item.NetworkName;
        TargetBox.Text = item.Target;
        CommandBox.Text = item.Command;
        RecurrenceBox.SelectedItem = item.Recurrence;
        IntervalBox.Text = item.IntervalMinutes.ToString();
        DailyTimeBox.Text = item.DailyTime;
        ConnectedOnlyBox.IsChecked = item.OnlyWhenConnected;
        // For recurring rows this shows the service's calculated next run, converted to local
        // time.
        OnceTimeBox.Text = item.NextRunUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        // The first 8 of the 32 hex digits of the Guid in "N" format, which has no hyphens.
        CurrentItemText.Text = item.Id.ToString("N")[..8];
        UpdateRecurrenceFields();
        // The freshly loaded row becomes the clean state that later edits are compared against.
        ResetEditorBaseline();
    }

    /// <summary>
    /// Each failed check shows a message and returns, leaving the editor and its baseline
    /// untouched, so the edits still count as unsaved.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var network = NetworkBox.SelectedItem as string ?? "";
        if (network.Length == 0) { MessageBox.Show(this, "Choose a network first.", "Scheduled IRC Commands", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        // Checked against the live network list, because the dropdown may still show a network
        // that was removed or retired after the last refresh.
        if (!_vm.NetworkGroups.SelectMany(g => g.Networks).Any(n => !n.IsRetired && string.Equals(n.Profile.Name, network, StringComparison.OrdinalIgnoreCase)))
        {
            RefreshNetworkChoices();
            MessageBox.Show(this, "That network is no longer configured. Choose another network before saving.", "Scheduled IRC Commands", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var command = CommandBox.Text.Trim();
        if (command.Length == 0) { MessageBox.Show(this, "Enter a command or message to schedule.", "Scheduled IRC Commands", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        var recurrence = RecurrenceBox.SelectedItem is ScheduledCommandRecurrence r ? r : ScheduledCommandRecurrence.Once;
        int interval = 30;
        if (recurrence == ScheduledCommandRecurrence.EveryMinutes)
        {
            // This is the one setting that changes how often IRC traffic is generated.
            // Silently substituting 30 for "5sec" or "0" would make the grid claim a
            // schedule the editor never accepted.
            if (!int.TryParse(IntervalBox.Text.Trim(), out interval) || interval < 1) { MessageBox.Show(this, "Interval minutes must be 1 or more.", "Scheduled IRC Commands", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        }
        else if (int.TryParse(IntervalBox.Text.Trim(), out var storedInterval) && storedInterval >= 1)
        {
            interval = storedInterval;
        }
        if (recurrence == ScheduledCommandRecurrence.Daily && !TimeOnly.TryParse(DailyTimeBox.Text.Trim(), out _)) { MessageBox.Show(this, "Daily time must look like 09:00 or 21:30.", "Scheduled IRC Commands", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        var next = DateTimeOffset.Now.AddMinutes(5).ToUniversalTime();
        if (recurrence == ScheduledCommandRecurrence.Once)
        {
            // A value with no offset is read in the local time zone and then converted to UTC.
            if (!DateTimeOffset.TryParse(OnceTimeBox.Text.Trim(), out var parsedOnce)) { MessageBox.Show(this, "The one-time date/time could not be understood. Use a local value such as 2026-08-19 14:30.", "Scheduled IRC Commands", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            next = parsedOnce.ToUniversalTime();
        }
        if (LooksSensitiveOrPowerful(command) && MessageBox.Show(this,
            "This looks like a moderation, raw, or IRC operator command. If enabled, TorreTia may run it automatically without asking again at execution time.\n\nSave this scheduled command?",
            "Confirm Automatic IRC Command", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // The Id is either an existing row's Id or the fresh Guid from New_Click, which decides
        // whether Upsert replaces or adds.
        var item = new ScheduledCommandItem
        {
            Id = _editingId,
            Name = string.IsNullOrWhiteSpace(NameBox.Text) ? "Scheduled command" : NameBox.Text.Trim(),
            Enabled = EnabledBox.IsChecked == true,
            NetworkName = network,
            Target = TargetBox.Text.Trim(),
            Command = command,
            Recurrence = recurrence,
            IntervalMinutes = interval,
            DailyTime = DailyTimeBox.Text.Trim(),
            OnlyWhenConnected = ConnectedOnlyBox.IsChecked == true,
            // Save a real schedule immediately. Periodic/daily work is recalculated
            // from now below.
            NextRunUtc = next
        };
        if (recurrence != ScheduledCommandRecurrence.Once)
            item.NextRunUtc = ScheduledCommandService.CalculateInitialNextRun(item, DateTimeOffset.UtcNow);
        // Preserve run history while editing.
        var existing = ScheduledCommandService.Instance.Snapshot().FirstOrDefault(x => x.Id == _editingId);
        if (existing != null)
        {
            item.LastRunUtc = existing.LastRunUtc;
            item.LastResult = existing.LastResult;
        }
        // On failure, the baseline is not reset, so the edits stay marked as unsaved.
        if (!ScheduledCommandService.Instance.Upsert(item))
        {
            StatusText.Text = "TorreTia could not save this scheduled command. Your editor changes are still here so you can try Save command again.";
            return;
        }
        // Reload runs without preserving the editor, so reselecting the saved row reloads the
        // editor from what was stored, and only then is the baseline taken.
        Reload();
        CommandsGrid.SelectedItem = _rows.FirstOrDefault(x => x.Id == item.Id);
        ResetEditorBaseline();
        StatusText.Text = $"Saved '{item.Name}'.";
    }

    /// <summary>
    /// Only network, target and command count as the same command, so editing just the name,
    /// schedule or Enabled still lets a run's result be recorded. The separator keeps "a"+"bc"
    /// distinct from "ab"+"c".
    /// </summary>
    private static string BuildExecutionFingerprint(ScheduledCommandItem item)
        => string.Join("\u001F", item.NetworkName, item.Target, item.Command);

    /// <summary>
    /// An async void event handler, so every failure is caught here instead of escaping to the
    /// dispatcher.
    /// </summary>
    private async void RunNow_Click(object sender, RoutedEventArgs e)
    {
        if (_closed || _runNowInProgress)
            return;
        if (CommandsGrid.SelectedItem is not ScheduledCommandItem item)
        {
            MessageBox.Show(this, "Select a saved command first.", "Scheduled IRC Commands", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Treat a manual run as an in-flight operation. Sending a live command can
        // take a while; do not let the same row be double-clicked through that window.
        _runNowInProgress = true;
        RunNowButton.IsEnabled = false;

        var runId = item.Id;
        var runFingerprint = BuildExecutionFingerprint(item);
        // Capture only immutable execution inputs before awaiting. The user may keep
        // using the grid/editor while the network command runs; writing back through
        // the mutable UI object can update another row or a different command entirely.
        var executionSnapshot = new ScheduledCommandItem
        {
            Id = item.Id,
            NetworkName = item.NetworkName,
            Target = item.Target,
            Command = item.Command
        };
        try
        {
            var result = await ExecuteItemAsync(executionSnapshot);
            var current = ScheduledCommandService.Instance.Snapshot().FirstOrDefault(x => x.Id == runId);
            // Delete, edit, or replacement while the command was running is not the
            // same saved schedule. Report the result, but do not write that stale
            // result onto a deleted or changed item.
            var stillTheOriginalCommand = current != null &&
                string.Equals(BuildExecutionFingerprint(current), runFingerprint, StringComparison.Ordinal);
            // When the command changed, this is true, so no "could not save" note is added.
            // Otherwise it reflects whether RecordManualRun succeeded.
            var savedRunResult = !stillTheOriginalCommand ||
                ScheduledCommandService.Instance.RecordManualRun(runId, result, DateTimeOffset.UtcNow);
            // The result may already be recorded even though the window closed during the await.
            // Only the UI work is skipped.
            if (_closed)
                return;
            var message = stillTheOriginalCommand
                ? $"{result}{(savedRunResult ? "" : "\n\nThe command ran, but TorreTia could not save its latest run result.")}"
                : current == null
                    ? $"{result}\n\nThe saved command was deleted while this run was in progress, so this result was not written back to it."
                    : $"{result}\n\nThe saved command was edited while this run was in progress, so this result belongs to the earlier command and was not written onto the edited one.";
            // Uses the information icon only for results beginning with "Sent", such as "Sent
            // successfully."
            MessageBox.Show(this, message,
                "Scheduled IRC Commands",
                MessageBoxButton.OK,
                result.StartsWith("Sent", StringComparison.OrdinalIgnoreCase) ? MessageBoxImage.Information : MessageBoxImage.Warning);
            Reload(preserveEditor: HasUnsavedEditorChanges());
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Scheduled Commands run now", ex);
            if (!_closed)
            {
                StatusText.Text = "The scheduled command could not be run.";
                MessageBox.Show(this, $"TorreTia couldn't run that scheduled command.\n\n{ex.Message}",
                    "Scheduled IRC Commands", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        finally
        {
            // Re-enabled only if a row is still selected, since the selection may have changed
            // during the run.
            _runNowInProgress = false;
            if (!_closed)
                RunNowButton.IsEnabled = CommandsGrid.SelectedItem is ScheduledCommandItem;
        }
    }

    /// <summary>
    /// Expected failures come back as status text rather than exceptions. The network is the first
    /// one whose name matches, ignoring case. The live-session generation is checked before sending
    /// and again afterwards.
    /// </summary>
    private async Task<string> ExecuteItemAsync(ScheduledCommandItem item)
    {
        var net = _vm.NetworkGroups.SelectMany(g => g.Networks)
            .FirstOrDefault(n => string.Equals(n.Profile.Name, item.NetworkName, StringComparison.OrdinalIgnoreCase));
        if (net == null)
            return "Network is no longer configured.";
        if (net.State != TorreTia.Core.ConnectionState.Connected)
            return "Network is not connected.";

        // Manual runs use a session-generation guard. Without this the editor could
        // still send after a reconnect had swapped its IRC connection or a disconnect
        // had invalidated the capture.
        var generation = net.CaptureLiveSessionGeneration();
        if (!net.IsLiveSessionCurrent(generation))
            return "Network connection is changing. Try again when it is stable.";
        try
        {
            await _vm.ExecuteScheduledInputAsync(net, item.Target, item.Command);
            return net.IsLiveSessionCurrent(generation)
                ? "Sent successfully."
                : "IRC connection changed while the command was running.";
        }
        catch (Exception ex)
        {
            // Send errors become "Failed: …" text, so RunNow_Click's catch only sees errors from
            // outside the send.
            return $"Failed: {ex.Message}";
        }
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (CommandsGrid.SelectedItem is not ScheduledCommandItem item)
            return;
        if (!ConfirmDiscardUnsaved("delete the selected scheduled command"))
            return;
        if (MessageBox.Show(this, $"Delete '{item.Name}'?", "Scheduled IRC Commands", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        var deleted = ScheduledCommandService.Instance.Delete(item.Id);
        // Reloads and reselects the kept row so the grid matches what the service still holds.
        if (!deleted)
        {
            StatusText.Text = "TorreTia could not delete the scheduled command, so it was kept.";
            Reload();
            CommandsGrid.SelectedItem = _rows.FirstOrDefault(x => x.Id == item.Id);
            return;
        }
        // Clears the editor to a blank new command after the row is gone.
        New_Click(sender, e);
        StatusText.Text = $"Deleted '{item.Name}'.";
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmDiscardUnsaved("reload the saved command list"))
            return;
        Reload();
        // The editor reloaded from the refreshed row becomes the new clean state.
        ResetEditorBaseline();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Joins the edited Id with every editor field using a U+001F separator. Any difference counts
    /// as a change, including a single trailing space added to the name.
    /// </summary>
    private string CaptureEditorState()
        => string.Join("\u001F",
            _editingId,
            NameBox.Text,
            EnabledBox.IsChecked,
            NetworkBox.SelectedItem as string ?? "",
            TargetBox.Text,
            CommandBox.Text,
            RecurrenceBox.SelectedItem?.ToString() ?? "",
            IntervalBox.Text,
            DailyTimeBox.Text,
            ConnectedOnlyBox.IsChecked,
            OnceTimeBox.Text);

    private void ResetEditorBaseline()
        => _editorBaseline = CaptureEditorState();

    private bool HasUnsavedEditorChanges()
        => !string.Equals(CaptureEditorState(), _editorBaseline, StringComparison.Ordinal);

    /// <summary>
    /// Returns true without asking when nothing changed. The action text completes the question,
    /// for example "Discard them and reload the saved command list?"
    /// </summary>
    private bool ConfirmDiscardUnsaved(string action)
    {
        if (!HasUnsavedEditorChanges())
            return true;
        return MessageBox.Show(this,
            $"This scheduled command has unsaved changes. Discard them and {action}?",
            "Scheduled IRC Commands",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Setting e.Cancel keeps the window open with the edits intact.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_allowClose || !HasUnsavedEditorChanges())
            return;
        if (MessageBox.Show(this,
            "This scheduled command has unsaved changes. Close without saving them?",
            "Scheduled IRC Commands",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            e.Cancel = true;
            return;
        }
        _allowClose = true;
    }

    private void RecurrenceBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateRecurrenceFields();
    }

    /// <summary>
    /// RecurrenceBox_SelectionChanged calls this on every selection change. If any of the named
    /// fields is still unassigned, it does nothing.
    /// </summary>
    private void UpdateRecurrenceFields()
    {
        if (RecurrenceBox == null || IntervalBox == null || DailyTimeBox == null || OnceTimeBox == null)
            return;

        var recurrence = RecurrenceBox.SelectedItem is ScheduledCommandRecurrence r ? r : ScheduledCommandRecurrence.Once;
        // Only the field for the chosen recurrence is enabled. The disabled fields keep their
        // text, and Save still stores it.
        IntervalBox.IsEnabled = recurrence == ScheduledCommandRecurrence.EveryMinutes;
        DailyTimeBox.IsEnabled = recurrence == ScheduledCommandRecurrence.Daily;
        OnceTimeBox.IsEnabled = recurrence == ScheduledCommandRecurrence.Once;
    }

    /// <summary>
    /// A prefix test on the lowercased text with leading spaces removed. For example, "  /KICK
    /// #chan nick" becomes "/kick #chan nick" and matches, while "/rehash" matches even with
    /// nothing after it.
    /// </summary>
    private static bool LooksSensitiveOrPowerful(string command)
    {
        var trimmed = command.TrimStart().ToLowerInvariant();
        return new[] { "/kick ", "/ban ", "/mode ", "/raw ", "/kill ", "/oper ", "/rehash", "/die", "/restart", "/wallops ", "/gline ", "/kline ", "/zline " }
            .Any(prefix => trimmed.StartsWith(prefix, StringComparison.Ordinal));
    }
}
