/*
 * Manages saved channel workspaces: it lists them, edits each workspace's saved network/channel
 * targets and its activation settings, and opens a workspace asynchronously with an option to
 * cancel. The constructor loads `_workspaces` once. Handlers change that list in place and then
 * call `TryPersistWorkspaceChanges`, which reloads the list from storage if saving fails. The
 * views refresh in a fixed chain: `RefreshWorkspaces` feeds `RefreshTargets`, which feeds
 * `RefreshWorkspaceSettings`, and `_loadingSettings` mutes the settings handlers while controls
 * are repopulated. Each activation uses a token source linked to `_lifetimeCts` and counted, so
 * the parent source is disposed only after the window has closed and no activation still holds it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;

namespace TorreTia.App.Views
{
    public partial class WorkspaceManagerWindow : Window
    {
        /// <summary>
        /// Parent source for the token of each activation. `TryDisposeLifetime` disposes it only
        /// after close, once the counter below is zero.
        /// </summary>
        private readonly CancellationTokenSource _lifetimeCts = new();
        /// <summary>
        /// Set by the Closed handler. Continuations after an await check it before touching
        /// controls.
        /// </summary>
        private bool _isClosed;
        /// <summary>
        /// Number of linked sources handed out by `BeginLifetimeOperation` and not yet ended. It is
        /// changed only through Interlocked.
        /// </summary>
        private int _activeLifetimeOperations;
        /// <summary>
        /// Keeps `_lifetimeCts` from being disposed twice.
        /// </summary>
        private bool _lifetimeDisposed;
        private readonly MainViewModel _vm;
        /// <summary>
        /// Handlers edit these objects in place. The whole list is replaced from storage only when
        /// a save fails.
        /// </summary>
        private readonly List<WorkspaceDefinition> _workspaces;
        /// <summary>
        /// True while `RefreshWorkspaceSettings` sets controls in code. The combo and checkbox
        /// handlers then return early, so refilling the controls does not write back or save.
        /// </summary>
        private bool _loadingSettings;
        /// <summary>
        /// Set from the start of an activation until its finally block. While it is set, a further
        /// click cancels instead of starting a second activation.
        /// </summary>
        private bool _activationInProgress;
        /// <summary>
        /// Source of the activation in flight, or null. The cancel branch of `Activate_Click` reads
        /// it.
        /// </summary>
        private CancellationTokenSource? _activationCts;

        public WorkspaceManagerWindow(MainViewModel vm)
        {
            InitializeComponent();
            // Whichever comes last, the close or the final `EndLifetimeOperation`, performs the
            // disposal of `_lifetimeCts`.
            Closed += (_, _) =>
            {
                _isClosed = true;
                TryDisposeLifetime();
            };
            WindowPlacementService.Attach(this, "WorkspaceManager");
            _vm = vm;
            _workspaces = WorkspaceService.Load();
            // "Keep current" is a sentinel for no profile change. It maps to an empty
            // `StatusProfileName` in both directions.
            StatusProfileCombo.ItemsSource = new[] { "Keep current" }
                .Concat(StatusProfileService.All.Select(p => p.Name))
                .ToList();
            RefreshWorkspaces();
        }

        /// <summary>
        /// The count is raised before the linked source is created, so a `TryDisposeLifetime` that
        /// runs meanwhile sees a nonzero count and leaves the parent alone. If creation throws, for
        /// example because the parent is already disposed, the increment is undone and disposal is
        /// retried before the exception is rethrown.
        /// </summary>
        private CancellationTokenSource BeginLifetimeOperation()
        {
            Interlocked.Increment(ref _activeLifetimeOperations);
            try
            {
                return CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token);
            }
            catch
            {
                if (Interlocked.Decrement(ref _activeLifetimeOperations) == 0)
                    TryDisposeLifetime();
                throw;
            }
        }

        /// <summary>
        /// The operation's own source is disposed first, then its count is released. The release
        /// that reaches zero after close also disposes the parent.
        /// </summary>
        private void EndLifetimeOperation(CancellationTokenSource operationCts)
        {
            operationCts.Dispose();
            if (Interlocked.Decrement(ref _activeLifetimeOperations) == 0)
                TryDisposeLifetime();
        }

        /// <summary>
        /// Disposal needs all three conditions: the window has closed, no operation is outstanding,
        /// and the parent has not been disposed yet.
        /// </summary>
        private void TryDisposeLifetime()
        {
            if (!_isClosed || Volatile.Read(ref _activeLifetimeOperations) != 0 || _lifetimeDisposed)
                return;

            _lifetimeDisposed = true;
            _lifetimeCts.Dispose();
        }

        private WorkspaceDefinition? SelectedWorkspace => WorkspaceList.SelectedItem as WorkspaceDefinition;
        private WorkspaceTarget? SelectedTarget => TargetList.SelectedItem as WorkspaceTarget;

        /// <summary>
        /// Each call rebinds to a new copy sorted case-insensitively by name. Renames change items
        /// in place, so a new copy is what puts them back in order.
        /// </summary>
        private void RefreshWorkspaces(WorkspaceDefinition? select = null)
        {
            WorkspaceList.ItemsSource = null;
            WorkspaceList.ItemsSource = _workspaces
                .OrderBy(w => w.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // An explicit selection wins. Resetting ItemsSource clears the selection, so with no
            // argument the first workspace in sorted order is selected whenever the list is not
            // empty.
            if (select != null)
                WorkspaceList.SelectedItem = select;
            else if (WorkspaceList.Items.Count > 0 && WorkspaceList.SelectedIndex < 0)
                WorkspaceList.SelectedIndex = 0;

            RefreshTargets();
        }

        private void RefreshTargets()
        {
            var ws = SelectedWorkspace;
            WorkspaceTitle.Text = ws?.Name ?? "Select a workspace";
            TargetList.ItemsSource = null;
            // Targets are sorted by network, then by channel, matching the order in the
            // preferred-target combo. With no workspace the list binds to null and shows nothing.
            TargetList.ItemsSource = ws?.Targets
                .OrderBy(t => t.NetworkName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(t => t.Channel, StringComparer.OrdinalIgnoreCase)
                .ToList();
            RefreshWorkspaceSettings();
        }

        /// <summary>
        /// Item type for the preferred-target combo. A null `Target` means keep the current tab,
        /// and `ToString` supplies the displayed text.
        /// </summary>
        private sealed class PreferredTargetChoice
        {
            public WorkspaceTarget? Target { get; init; }
            public string Label { get; init; } = "Keep current tab";
            public override string ToString() => Label;
        }

        private void RefreshWorkspaceSettings()
        {
            // The finally block clears the flag even on the early return for no workspace.
            _loadingSettings = true;
            try
            {
                var ws = SelectedWorkspace;
                WorkspaceSettingsPanel.IsEnabled = ws != null;
                if (ws == null)
                {
                    // With no workspace the panel is disabled and each control is reset to its
                    // sentinel or unchecked state.
                    StatusProfileCombo.SelectedIndex = 0;
                    PreferredTargetCombo.ItemsSource = new[] { new PreferredTargetChoice() };
                    PreferredTargetCombo.SelectedIndex = 0;
                    StartupWorkspaceCheck.IsChecked = false;
                    return;
                }

                // A stored profile name that matches no current profile (compared
                // case-insensitively) is shown as "Keep current". The stored value itself is left
                // untouched until the user picks another entry.
                var status = string.IsNullOrWhiteSpace(ws.StatusProfileName) ? "Keep current" : ws.StatusProfileName;
                StatusProfileCombo.SelectedItem = StatusProfileService.All.Any(p => string.Equals(p.Name, status, StringComparison.OrdinalIgnoreCase))
                    ? status : "Keep current";

                var targetChoices = new List<PreferredTargetChoice>
                {
                    new() { Target = null, Label = "Keep current tab" }
                };
                // A target with an empty channel gets a Status label, so NetworkName "NetA" with
                // no channel shows as "NetA · Status".
                targetChoices.AddRange(ws.Targets
                    .OrderBy(t => t.NetworkName, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(t => t.Channel, StringComparer.OrdinalIgnoreCase)
                    .Select(t => new PreferredTargetChoice
                    {
                        Target = t,
                        Label = string.IsNullOrWhiteSpace(t.Channel) ? $"{t.NetworkName} · Status" : $"{t.NetworkName} · {t.Channel}"
                    }));
                PreferredTargetCombo.ItemsSource = targetChoices;
                // Selects the first choice that `WorkspaceService` reports as preferred. If none
                // matches, the "Keep current tab" entry is selected.
                PreferredTargetCombo.SelectedItem = targetChoices.FirstOrDefault(c => c.Target != null && WorkspaceService.IsPreferredTarget(ws, c.Target))
                    ?? targetChoices[0];
                StartupWorkspaceCheck.IsChecked = ws.StartOnStartup;
            }
            finally
            {
                _loadingSettings = false;
            }
        }

        /// <summary>
        /// Saves all workspaces. If the save fails, every in-memory edit is thrown away by
        /// reloading from storage, so the window again shows what was last saved. It returns false
        /// so callers skip their own refresh and status text.
        /// </summary>
        private bool TryPersistWorkspaceChanges(string? preferredWorkspaceId = null)
        {
            if (WorkspaceService.TrySave(_workspaces))
                return true;

            // The reload creates new objects, so the workspace to reselect is found by Id rather
            // than by reference. After a failed delete, the passed Id reselects the restored
            // workspace.
            var restoreId = preferredWorkspaceId ?? SelectedWorkspace?.Id;
            _workspaces.Clear();
            _workspaces.AddRange(WorkspaceService.Load());
            var restored = string.IsNullOrWhiteSpace(restoreId)
                ? null
                : _workspaces.FirstOrDefault(w => string.Equals(w.Id, restoreId, StringComparison.OrdinalIgnoreCase));
            RefreshWorkspaces(restored);
            StatusText.Text = "Workspace change could not be saved. The last saved workspace state was restored.";
            System.Windows.MessageBox.Show(this,
                "TorreTia could not save the workspace change. Your last saved workspace data has been restored.\n\n" +
                "Check that the TorreTia data folder is writable and that another program is not holding the workspace file open.",
                "Channel Workspaces",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }

        private void WorkspaceList_SelectionChanged(object sender, SelectionChangedEventArgs e) => RefreshTargets();

        private void NewCurrent_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new RenameGroupWindow("Save Current Channels as Workspace", "Name this saved set of IRC channels", "Friends")
            {
                Owner = this
            };
            // Cancelling the dialog or entering a blank name abandons the action before anything
            // is captured or saved.
            if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.ResultName)) return;

            var ws = WorkspaceService.CaptureCurrent(_vm, dlg.ResultName);
            _workspaces.Add(ws);
            if (!TryPersistWorkspaceChanges(ws.Id))
                return;
            RefreshWorkspaces(ws);
            StatusText.Text = ws.Targets.Count == 0
                ? "Workspace saved. Select a channel in TorreTia and use Add current channel if you want to add one."
                : $"Saved {ws.Targets.Count} network/channel item(s). Open Workspace will connect/join them later.";
        }

        private void UpdateCurrent_Click(object sender, RoutedEventArgs e)
        {
            var ws = SelectedWorkspace;
            if (ws == null) return;
            // Replacing targets needs a Yes. Only the targets change; status and startup settings
            // stay.
            if (System.Windows.MessageBox.Show(this, $"Replace all saved network/channel items in '{ws.Name}' with the channels currently open in TorreTia?\n\nWorkspace status and startup options are kept.",
                    "Replace Workspace Channels", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            WorkspaceService.UpdateFromCurrent(_vm, ws);
            if (!TryPersistWorkspaceChanges(ws.Id))
                return;
            RefreshTargets();
            StatusText.Text = $"{ws.Name} now matches the channels currently open in TorreTia.";
        }

        private void Rename_Click(object sender, RoutedEventArgs e)
        {
            var ws = SelectedWorkspace;
            if (ws == null) return;
            var dlg = new RenameGroupWindow("Rename Workspace", "Workspace name", ws.Name)
            {
                Owner = this
            };
            if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.ResultName)) return;
            // Blank names were already rejected above, and the stored name is trimmed.
            ws.Name = dlg.ResultName.Trim();
            if (!TryPersistWorkspaceChanges(ws.Id))
                return;
            RefreshWorkspaces(ws);
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            var ws = SelectedWorkspace;
            if (ws == null) return;
            if (System.Windows.MessageBox.Show(this, $"Delete workspace '{ws.Name}'?\n\nThis does not disconnect networks or part channels.",
                    "Delete Workspace", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // The Id is taken before removal so that a failed save can reselect the workspace once
            // the reload restores it.
            var deletedId = ws.Id;
            _workspaces.Remove(ws);
            if (!TryPersistWorkspaceChanges(deletedId))
                return;
            // Called without a selection, so the first remaining workspace is selected.
            RefreshWorkspaces();
        }

        private void AddCurrentChannel_Click(object sender, RoutedEventArgs e)
        {
            var ws = SelectedWorkspace;
            if (ws == null)
            {
                System.Windows.MessageBox.Show(this, "Select or create a workspace first.", "Channel Workspaces",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var buffer = _vm.ActiveBuffer;
            // Only a channel buffer can be added. Other kinds of buffer are refused with a
            // message.
            if (buffer == null || buffer.Kind != BufferKind.Channel)
            {
                System.Windows.MessageBox.Show(this, "Select a channel in the main TorreTia window first.", "Channel Workspaces",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var target = WorkspaceService.TargetFor(buffer.Network, buffer.Name);
            // Duplicates are checked on the built target, matching network and channel
            // case-insensitively, so "#Chat" and "#chat" on the same network count as one.
            if (ws.Targets.Any(t => string.Equals(t.NetworkName, target.NetworkName, StringComparison.OrdinalIgnoreCase)
                                 && string.Equals(t.Channel, target.Channel, StringComparison.OrdinalIgnoreCase)))
            {
                StatusText.Text = "That channel is already in this workspace.";
                return;
            }

            ws.Targets.Add(target);
            if (!TryPersistWorkspaceChanges(ws.Id))
                return;
            RefreshTargets();
            StatusText.Text = $"Added {buffer.Network.Profile.Name} / {buffer.Name}.";
        }

        private void RemoveTarget_Click(object sender, RoutedEventArgs e)
        {
            var ws = SelectedWorkspace;
            var target = SelectedTarget;
            if (ws == null || target == null) return;
            if (System.Windows.MessageBox.Show(this, $"Remove {target.NetworkName} / {target.Channel} from workspace '{ws.Name}'?\n\nThis only changes the saved workspace; it does not part the channel or disconnect anything.",
                    "Remove Workspace Channel", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // The preferred check must run before removal. If the removed target was preferred,
            // the preference is reset to none.
            var wasPreferred = WorkspaceService.IsPreferredTarget(ws, target);
            ws.Targets.Remove(target);
            if (wasPreferred)
                WorkspaceService.SetPreferredTarget(ws, null);
            if (!TryPersistWorkspaceChanges(ws.Id))
                return;
            RefreshTargets();
        }

        private void StatusProfileCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores changes made while loading, changes made with no workspace selected, and
            // selections that are not strings.
            if (_loadingSettings || SelectedWorkspace is not { } ws || StatusProfileCombo.SelectedItem is not string selected)
                return;

            ws.StatusProfileName = string.Equals(selected, "Keep current", StringComparison.OrdinalIgnoreCase)
                ? "" : selected;
            if (!TryPersistWorkspaceChanges(ws.Id))
                return;
            StatusText.Text = string.IsNullOrWhiteSpace(ws.StatusProfileName)
                ? $"{ws.Name} will keep the current Status Profile."
                : $"{ws.Name} will switch to {ws.StatusProfileName} when activated.";
        }

        private void PreferredTargetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loadingSettings || SelectedWorkspace is not { } ws || PreferredTargetCombo.SelectedItem is not PreferredTargetChoice choice)
                return;

            WorkspaceService.SetPreferredTarget(ws, choice.Target);
            if (!TryPersistWorkspaceChanges(ws.Id))
                return;
            StatusText.Text = choice.Target == null
                ? $"{ws.Name} will keep the current tab after activation."
                : $"{ws.Name} will focus {choice.Label} after activation.";
        }

        /// <summary>
        /// Checking makes this the only startup workspace. With three workspaces and the second
        /// checked, the flags become false, true, false. Unchecking clears only this workspace.
        /// </summary>
        private void StartupWorkspaceCheck_Changed(object sender, RoutedEventArgs e)
        {
            if (_loadingSettings || SelectedWorkspace is not { } ws)
                return;
            var shouldStart = StartupWorkspaceCheck.IsChecked == true;

            // The loop compares by reference, so it clears the flag on every other workspace
            // object in the list.
            if (shouldStart)
            {
                foreach (var workspace in _workspaces)
                    workspace.StartOnStartup = ReferenceEquals(workspace, ws);
            }
            else
            {
                ws.StartOnStartup = false;
            }

            if (!TryPersistWorkspaceChanges(ws.Id))
                return;
            StatusText.Text = shouldStart
                ? $"{ws.Name} will activate automatically when TorreTia starts."
                : $"{ws.Name} will not activate automatically on startup.";
        }

        /// <summary>
        /// The same button starts an activation and cancels it. The cancel branch fires once and
        /// disables the button until the finally block re-enables it.
        /// </summary>
        private async void Activate_Click(object sender, RoutedEventArgs e)
        {
            if (_activationInProgress)
            {
                if (_activationCts is { IsCancellationRequested: false })
                {
                    StatusText.Text = "Cancelling workspace opening...";
                    ActivateButton.IsEnabled = false;
                    _activationCts.Cancel();
                }
                return;
            }
            var ws = SelectedWorkspace;
            if (ws == null) return;
            _activationInProgress = true;
            ActivateButton.Content = "Cancel Opening";
            ActivateButton.IsEnabled = true;
            StatusText.Text = $"Opening {ws.Name}...";
            // Counting this operation keeps `_lifetimeCts` from being disposed while the
            // activation still uses its linked token.
            var operationCts = BeginLifetimeOperation();
            _activationCts = operationCts;
            // The Progress instance is created on the UI thread, so its callbacks run there. After
            // close or cancel, messages are dropped so they don't overwrite the cancelling text.
            var progress = new Progress<string>(message =>
            {
                if (!_isClosed && !operationCts.IsCancellationRequested)
                    StatusText.Text = message;
            });
            try
            {
                var result = await WorkspaceService.ActivateAsync(_vm, ws, operationCts.Token, progress);
                // This check is repeated after each await, before touching controls or applying
                // the status profile.
                if (_isClosed || operationCts.IsCancellationRequested)
                    return;
                // The status profile is applied only when one is set and the owner is a
                // `MainWindow`.
                if (!string.IsNullOrWhiteSpace(ws.StatusProfileName) && Owner is MainWindow main)
                    main.ApplyWorkspaceStatusProfile(ws.StatusProfileName);
                StatusText.Text = "Selecting preferred workspace tab...";
                var selectedPreferred = await WorkspaceService.FocusPreferredAsync(
                    _vm,
                    ws,
                    operationCts.Token);
                if (_isClosed || operationCts.IsCancellationRequested)
                    return;
                StatusText.Text = $"{ws.Name}: connected {result.Connected}, joined {result.Joined}, missing {result.Missing}" +
                                  (selectedPreferred ? ", preferred tab selected." : ".");
            }
            catch (OperationCanceledException) when (operationCts.IsCancellationRequested)
            {
                // This runs only when this activation's own token was cancelled. An
                // `OperationCanceledException` from any other source goes to the general handler
                // below.
                if (!_isClosed)
                    StatusText.Text = $"Opening {ws.Name} was cancelled.";
            }
            catch (Exception ex)
            {
                // The error is logged even after close. The status text and message box appear
                // only while the window is open.
                ErrorLogService.Write("Workspace activation", ex);
                if (_isClosed)
                    return;
                StatusText.Text = "Workspace could not be opened.";
                System.Windows.MessageBox.Show(this, ex.Message, "Channel Workspaces", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // The field is cleared only if it still refers to this operation's source.
                if (ReferenceEquals(_activationCts, operationCts))
                    _activationCts = null;
                // Releasing the count here may dispose `_lifetimeCts` if the window has already
                // closed.
                EndLifetimeOperation(operationCts);
                _activationInProgress = false;
                if (!_isClosed)
                {
                    ActivateButton.Content = "Open Workspace";
                    // The button is restored only while the window is open. It is enabled only
                    // when a workspace is selected.
                    ActivateButton.IsEnabled = SelectedWorkspace != null;
                }
            }
        }
    }
}
