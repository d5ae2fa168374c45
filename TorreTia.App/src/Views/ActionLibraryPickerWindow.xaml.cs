/*
 * Lets the user pick one saved protection action from the shared library in app settings, or
 * delete one from it. The list shows the library with IRC operator actions filtered out whenever
 * those cannot be offered. Choosing an action hands back a clone through Result with a true dialog
 * result. Deleting edits the shared settings list in place and saves it, and if the save fails it
 * puts the item back at its old position so memory and disk agree.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TorreTia.App.Models;
using TorreTia.App.Services;

namespace TorreTia.App.Views
{
    /// <summary>
    /// Small chooser over the shared reusable action library.
    /// </summary>
    public partial class ActionLibraryPickerWindow : Window
    {
        /// <summary>
        /// This is the same list instance that AppSettings holds, so a removal here changes what
        /// TrySave writes.
        /// </summary>
        private readonly System.Collections.Generic.List<ProtectionAction> _library
            = AppSettings.Instance.SavedActionLibrary;

        /// <summary>
        /// The selected template. Null means the user cancelled.
        /// </summary>
        public ProtectionAction? Result { get; private set; }

        public ActionLibraryPickerWindow()
        {
            InitializeComponent();
            WindowPlacementService.Attach(this, "ProtectionActionLibrary");
            RefreshList();
            UpdateButtonState();
        }

        private void RefreshList()
        {
            LibraryList.ItemsSource = null;
            bool canUseOperActions = ProtectionActionEditWindow.CanOfferIrcOperActions();
            // A fresh filtered list is bound, so the display is a snapshot and must be rebuilt
            // after _library changes.
            LibraryList.ItemsSource = _library
                .Where(a => !ProtectionActionEditWindow.IsIrcOperAction(a.Type) || canUseOperActions)
                .ToList();
        }

        private void UpdateButtonState()
        {
            // Add and Delete depend only on whether a ProtectionAction is selected, so with no
            // selection both are disabled.
            bool selected = LibraryList.SelectedItem is ProtectionAction;
            AddButton.IsEnabled = selected;
            DeleteButton.IsEnabled = selected;
        }

        private void LibraryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateButtonState();
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            if (LibraryList.SelectedItem is not ProtectionAction selected)
                return;

            // The caller receives the clone, not the entry held in the shared library.
            Result = selected.Clone();
            DialogResult = true;
            Close();
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (LibraryList.SelectedItem is not ProtectionAction selected)
            {
                StatusText.Text = "Select a saved action first.";
                return;
            }

            string description = selected.ToString();
            var confirm = MessageBox.Show(
                this,
                $"Delete this saved protection action from the reusable library?\n\n{description}",
                "Delete Library Action",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes)
                return;

            // The index is recorded before removal so a failed save can reinsert at the same spot.
            // For example, removing index 2 of 5 leaves 4 items, and inserting at 2 restores the
            // order; an index of -1 appends instead.
            int oldIndex = _library.IndexOf(selected);
            _library.Remove(selected);
            if (!AppSettings.Instance.TrySave())
            {
                // Keep memory and disk consistent when saving fails.  Restore
                // the deleted template rather than presenting a library removal
                // that will vanish on relaunch.
                if (oldIndex < 0 || oldIndex > _library.Count)
                    _library.Add(selected);
                else
                    _library.Insert(oldIndex, selected);
                RefreshList();
                // Reselecting the restored item lets the user retry the delete at once.
                LibraryList.SelectedItem = selected;
                UpdateButtonState();
                StatusText.Text = "TorreTia could not save that deletion. The library action was kept; try again.";
                return;
            }
            RefreshList();
            // The deleted item is no longer listed, so the buttons are refreshed to match the
            // current selection.
            UpdateButtonState();
            StatusText.Text = "Deleted the saved library action. Existing protection rules that already use a copy are unchanged.";
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Result is left null here, which is how the caller tells a cancel apart from a
            // choice.
            DialogResult = false;
            Close();
        }
    }
}
