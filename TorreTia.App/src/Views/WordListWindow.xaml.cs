/*
 * The caller's list is copied into a working list when the window opens, and a signature of its
 * starting content is recorded. Add and Remove change only that copy, and OK writes the copy back
 * into the caller's own list instance. Whether anything is unsaved is decided by comparing the
 * current signature with the starting one. The _allowClose flag lets OK and an accepted Cancel
 * close without the Closing handler asking a second time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using TorreTia.App.Services;

namespace TorreTia.App.Views
{
    /// <summary>
    /// Simple editor for a user-defined word list: a small set of literal
    /// words or regex patterns. "Add" and "Remove" act on a working copy;
    /// only OK changes the original (DialogResult = true), and cancelling or
    /// closing with any unsaved change asks first.
    /// </summary>
    public partial class WordListWindow : Window
    {
        private readonly List<string> _target;
        private readonly List<string> _working;
        private readonly string _initialSignature;
        private bool _allowClose;

        public WordListWindow(string title, string prompt, List<string> target)
        {
            InitializeComponent();
            WindowPlacementService.Attach(this, "WordList");
            Title = title;
            PromptText.Text = prompt;
            _target = target;
            _working = new List<string>(target);
            _initialSignature = Signature(_working);
            RefreshList();
        }

        private static string Signature(IEnumerable<string> values)
            => string.Join("\u001F", values.Select(v => v.Trim()).OrderBy(v => v, StringComparer.OrdinalIgnoreCase));

        /// <summary>
        /// The comparison is ordinal, so changing only the letter case of an entry does count as
        /// unsaved.
        /// </summary>
        private bool HasUnsavedChanges => !string.Equals(_initialSignature, Signature(_working), StringComparison.Ordinal);

        private void RefreshList()
        {
            // List<string> raises no change notifications, and assigning the same instance again
            // would not count as a change, so clearing first forces the list to rebind.
            EntriesList.ItemsSource = null;
            EntriesList.ItemsSource = _working;
        }

        private void Add_Click(object sender, RoutedEventArgs e) => AddEntry();

        private void NewEntryBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                AddEntry();
                // Marking Enter as handled stops it from travelling further along the event route.
                e.Handled = true;
            }
        }

        private void AddEntry()
        {
            var value = NewEntryBox.Text.Trim();
            if (value.Length == 0)
            {
                MessageBox.Show(this, "Enter a word or pattern to add.", "Word list", MessageBoxButton.OK, MessageBoxImage.Information);
                NewEntryBox.Focus();
                return;
            }

            // The duplicate check ignores case, so "Cat" is rejected when "cat" is already in the
            // list.
            if (_working.Contains(value, StringComparer.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, $"'{value}' is already in this list.", "Word list", MessageBoxButton.OK, MessageBoxImage.Information);
                NewEntryBox.Focus();
                NewEntryBox.SelectAll();
                return;
            }

            _working.Add(value);
            RefreshList();
            NewEntryBox.Text = "";
            NewEntryBox.Focus();
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            if (EntriesList.SelectedItem is not string selected)
            {
                MessageBox.Show(this, "Select a word or pattern to remove.", "Word list", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The selected string comes from the working list itself, and entries are unique
            // ignoring case, so only that one entry is removed.
            _working.Remove(selected);
            RefreshList();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // The caller's list is cleared and refilled rather than replaced, so every reference
            // to it sees the new entries in working order.
            _target.Clear();
            _target.AddRange(_working);
            // The flag is set before Close so that Window_Closing returns at once without
            // prompting.
            _allowClose = true;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            if (!ConfirmDiscard())
                return;
            _allowClose = true;
            DialogResult = false;
            Close();
        }

        private bool ConfirmDiscard()
        {
            if (!HasUnsavedChanges)
                return true;
            return MessageBox.Show(this, "Discard the changes you made to this word list?", "Unsaved word-list changes", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // This handles closes that bypass OK and Cancel, such as the title-bar close button.
            if (_allowClose || !HasUnsavedChanges)
                return;
            if (!ConfirmDiscard())
                e.Cancel = true;
        }
    }
}
