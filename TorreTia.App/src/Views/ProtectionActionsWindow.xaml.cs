/*
 * Edits one rule's protection action chain, or the shared global default chain, in a dialog
 * window. The constructor fills a working list with Clone results of the chain's actions, and
 * every add, edit, delete and reorder acts only on that list and then re-binds the list control.
 * The chain itself is rewritten only by Ok_Click or by a Yes answer when closing with unsaved
 * changes. Actions created or edited here are also offered to the shared Action Library in
 * AppSettings, which is saved on its own, separately from the chain.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using TorreTia.App.Models;
using TorreTia.App.Services;

namespace TorreTia.App.Views
{
    public partial class ProtectionActionsWindow : Window
    {
        /// <summary>
        /// Chain supplied by the caller; its contents and flag are written only by Ok_Click or by a
        /// Yes answer in OnClosing.
        /// </summary>
        private readonly ProtectionActionChain _chain;
        /// <summary>
        /// Position matters here: the list order becomes the chain's order on save, and
        /// HasUnsavedChanges compares the two lists by index.
        /// </summary>
        private readonly List<ProtectionAction> _workingActions;
        /// <summary>
        /// Message passed to the edit dialog for actions created through Add; empty unless the
        /// caller supplies one.
        /// </summary>
        private readonly string _defaultMessage;
        /// <summary>
        /// When true, the Use global default checkbox is hidden and UpdateEnabledState never
        /// disables the editing controls.
        /// </summary>
        private readonly bool _editingGlobalDefaults;

        public ProtectionActionsWindow(ProtectionActionChain chain, string defaultMessage = "", bool editingGlobalDefaults = false)
        {
            InitializeComponent();
            WindowPlacementService.Attach(this, "ProtectionActions");
            _chain = chain;
            _editingGlobalDefaults = editingGlobalDefaults;
            Title = editingGlobalDefaults ? "Global Default Protection Actions" : "Protection Actions";
            UseGlobalDefaultBox.Visibility = editingGlobalDefaults ? Visibility.Collapsed : Visibility.Visible;
            ActionHeading.Text = editingGlobalDefaults
                ? "Global default punishment sequence"
                : "Actions used in order for repeat violations:";
            ActionExplanation.Text = editingGlobalDefaults
                ? "These are the shared actions used by every protection rule with Use global default actions enabled. Add actions in the order they should run. No punishments are created automatically."
                : "Configure the actions for this rule. Check Use global default actions to inherit the shared punishment sequence.";
            _defaultMessage = defaultMessage;
            // Edits and reorders work on these Clone results; the chain's own list keeps its
            // contents until Ok_Click or a Yes on close replaces them.
            _workingActions = chain.Actions.Select(a => a.Clone()).ToList();
            UseGlobalDefaultBox.IsChecked = chain.UseGlobalDefaultActions;
            RefreshList();
            UpdateEnabledState();
        }

        private void RefreshList()
        {
            // List<T> raises no change notifications, so the source is cleared and reassigned to
            // make the control re-read the items after in-place edits, adds and swaps.
            ActionsList.ItemsSource = null;
            ActionsList.ItemsSource = _workingActions;
            EmptyActionsNotice.Visibility = _workingActions.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            EmptyActionsNotice.Text = _editingGlobalDefaults
                ? "No global default actions configured. Click Add to create the first action."
                : "No individual actions configured for this rule.";
        }

        private void UpdateEnabledState()
        {
            // IsChecked is a bool?, so comparing with true treats an unset checkbox as unchecked;
            // while global defaults are being edited the controls stay enabled whatever the
            // checkbox holds.
            bool enabled = _editingGlobalDefaults || UseGlobalDefaultBox.IsChecked != true;
            ActionsList.IsEnabled = enabled;
            EditButton.IsEnabled = enabled;
            AddButton.IsEnabled = enabled;
            FromLibraryButton.IsEnabled = enabled;
            DelButton.IsEnabled = enabled;
            UpButton.IsEnabled = enabled;
            DownButton.IsEnabled = enabled;
        }

        private void UseGlobalDefault_Changed(object sender, RoutedEventArgs e)
        {
            UpdateEnabledState();
        }

        private bool SaveToLibrary(ProtectionAction action)
        {
            var library = AppSettings.Instance.SavedActionLibrary;
            // An entry with identical settings already exists, so nothing is added or saved, and
            // the call still reports success.
            if (library.Any(a => a.HasSameSettings(action)))
            {
                return true;
            }

            var copy = action.Clone();
            library.Add(copy);
            if (AppSettings.Instance.TrySave())
            {
                return true;
            }

            // Saving failed, so the copy is taken back out and the in-memory library holds no
            // entry that could not be saved; the working list is not affected.
            library.Remove(copy);
            MessageBox.Show(this,
                "The protection action was changed for this rule, but TorreTia could not save a reusable copy to the Action Library. The rule edit itself is still available in this window.",
                "Protection Actions", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            if (ActionsList.SelectedItem is not ProtectionAction a) return;
            var dlg = new ProtectionActionEditWindow(a) { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                RefreshList();
                // Nothing replaces the item in the list, so the refresh shows whatever the dialog
                // changed on this same object, which is then offered to the library.
                SaveToLibrary(a);
            }
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new ProtectionActionEditWindow(null, _defaultMessage) { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                // The new action is appended as the last step, selected after the refresh, and
                // then offered to the library.
                _workingActions.Add(dlg.Result);
                RefreshList();
                ActionsList.SelectedIndex = _workingActions.Count - 1;
                SaveToLibrary(dlg.Result);
            }
        }

        private void FromLibrary_Click(object sender, RoutedEventArgs e)
        {
            var picker = new ActionLibraryPickerWindow { Owner = this };
            if (picker.ShowDialog() == true && picker.Result != null)
            {
                // Unlike Add, a picked action is not passed to SaveToLibrary.
                _workingActions.Add(picker.Result);
                RefreshList();
                ActionsList.SelectedIndex = _workingActions.Count - 1;
            }
        }

        private void Del_Click(object sender, RoutedEventArgs e)
        {
            if (ActionsList.SelectedItem is not ProtectionAction a) return;
            _workingActions.Remove(a);
            RefreshList();
        }

        private void Up_Click(object sender, RoutedEventArgs e)
        {
            int i = ActionsList.SelectedIndex;
            // Returns both when nothing is selected (-1) and when the first item is selected.
            // Example: with i = 2, items 1 and 2 swap and the selection moves to 1.
            if (i <= 0) return;
            (_workingActions[i - 1], _workingActions[i]) = (_workingActions[i], _workingActions[i - 1]);
            RefreshList();
            // Re-binding in RefreshList drops the selection, so it is set again to follow the
            // moved item.
            ActionsList.SelectedIndex = i - 1;
        }

        private void Down_Click(object sender, RoutedEventArgs e)
        {
            int i = ActionsList.SelectedIndex;
            // Returns when nothing is selected and when the last item is selected: with 3 actions,
            // i = 2 is already at the bottom.
            if (i < 0 || i >= _workingActions.Count - 1) return;
            (_workingActions[i + 1], _workingActions[i]) = (_workingActions[i], _workingActions[i + 1]);
            RefreshList();
            ActionsList.SelectedIndex = i + 1;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // The existing list is cleared and refilled rather than replaced, so any code holding
            // _chain.Actions sees the new sequence.
            _chain.Actions.Clear();
            _chain.Actions.AddRange(_workingActions);
            _chain.UseGlobalDefaultActions = UseGlobalDefaultBox.IsChecked == true;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // DialogResult is still null only when the window is closed without Ok_Click or
            // Cancel_Click, for example from the title bar.
            if (DialogResult is null && HasUnsavedChanges())
            {
                var answer = MessageBox.Show(this, "Save changes to this action chain before closing?",
                    "Unsaved changes", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (answer == MessageBoxResult.Cancel)
                {
                    e.Cancel = true;
                    return;
                }
                // Yes applies the same steps as Ok_Click; No falls through and closes without
                // touching the chain.
                if (answer == MessageBoxResult.Yes)
                {
                    _chain.Actions.Clear();
                    _chain.Actions.AddRange(_workingActions);
                    _chain.UseGlobalDefaultActions = UseGlobalDefaultBox.IsChecked == true;
                    DialogResult = true;
                }
            }
            base.OnClosing(e);
        }

        private bool HasUnsavedChanges()
        {
            // A different checkbox state counts as a change even when the actions are identical.
            if (UseGlobalDefaultBox.IsChecked != _chain.UseGlobalDefaultActions)
            {
                return true;
            }
            if (_workingActions.Count != _chain.Actions.Count)
            {
                return true;
            }
            // Compares position by position, so swapping two different actions also counts as a
            // change.
            for (int i = 0; i < _workingActions.Count; i++)
            {
                if (!_workingActions[i].HasSameSettings(_chain.Actions[i]))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
