/*
 * Lists the smart highlight rules held by the shared service and lets the user add, edit, enable
 * or disable, duplicate and delete them, saving after each change. Every change edits the
 * service's live list first and then calls Save; if the save reports failure, the handler puts
 * back the earlier state from a copy or an Id lookup, so the list in memory matches what was last
 * saved. Refresh then rebinds the grid to a fresh sorted snapshot, and the handlers reselect rules
 * by Id because the rebind clears the selection. SetSaveStatus reports either the success text or
 * a single rollback message.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TorreTia.App.Services;

namespace TorreTia.App.Views
{
    public partial class SmartHighlightRulesWindow : Window
    {
        private readonly SmartHighlightService _service = SmartHighlightService.Instance;

        public SmartHighlightRulesWindow()
        {
            InitializeComponent();
            WindowPlacementService.Attach(this, "SmartHighlightRules");
            Refresh();
        }

        private void Refresh()
        {
            // Clearing the source first makes the grid drop its old rows and selection before it
            // binds the new list, which is sorted by name ignoring case.
            RulesGrid.ItemsSource = null;
            RulesGrid.ItemsSource = _service.Rules.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            var rule = new SmartHighlightRule();
            // The editor works on a new rule that is not yet in the service list, so cancelling
            // leaves nothing to undo.
            var editor = new SmartHighlightRuleEditorWindow(rule) { Owner = this };
            if (editor.ShowDialog() != true) return;
            _service.Rules.Add(rule);
            bool saved = _service.Save();
            if (!saved)
            {
                // The rollback removes by Id, so only the rule just added is removed.
                _service.Rules.RemoveAll(r => r.Id == rule.Id);
            }
            Refresh();
            SetSaveStatus(saved, $"Saved rule '{rule.Name}'.");
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            if (!(RulesGrid.SelectedItem is SmartHighlightRule selected)) return;
            // Edits go to a copy so that cancelling the editor leaves the live rule unchanged.
            var workingCopy = Clone(selected);
            var editor = new SmartHighlightRuleEditorWindow(workingCopy) { Owner = this };
            if (editor.ShowDialog() != true) return;

            // The lookup is by Id, not by reference, because the grid holds a snapshot list.
            int index = _service.Rules.FindIndex(r => r.Id == selected.Id);
            if (index < 0) return;
            // A snapshot of the stored entry, taken before the working copy replaces it, so a
            // failed save can restore it.
            var previous = Clone(_service.Rules[index]);
            _service.Rules[index] = workingCopy;
            bool saved = _service.Save();
            if (!saved)
            {
                _service.Rules[index] = previous;
            }
            Refresh();
            // The list entry is now the working copy, not the object that was selected, so the
            // selection is looked up by Id again.
            RulesGrid.SelectedItem = _service.Rules.FirstOrDefault(r => r.Id == selected.Id);
            SetSaveStatus(saved, $"Saved changes to '{workingCopy.Name}'.");
        }

        private void Toggle_Click(object sender, RoutedEventArgs e)
        {
            if (!(RulesGrid.SelectedItem is SmartHighlightRule rule)) return;
            bool previous = rule.Enabled;
            // Toggle changes the live rule in place, with no editor; the old value is kept only
            // for rollback.
            rule.Enabled = !rule.Enabled;
            // The requested new state, used in the success message.
            bool isEnabled = rule.Enabled;
            bool saved = _service.Save();
            if (!saved) rule.Enabled = previous;
            Refresh();
            RulesGrid.SelectedItem = _service.Rules.FirstOrDefault(r => r.Id == rule.Id);
            SetSaveStatus(saved, $"'{rule.Name}' is now {(isEnabled ? "enabled" : "disabled")}.");
        }

        private void Duplicate_Click(object sender, RoutedEventArgs e)
        {
            if (!(RulesGrid.SelectedItem is SmartHighlightRule source)) return;
            var copy = Clone(source);
            // A new Id keeps the copy apart from its source, so a rollback by Id removes only the
            // copy. For example, "Nick alerts" becomes "Copy of Nick alerts", and a blank name
            // becomes "Copy of rule".
            copy.Id = Guid.NewGuid();
            copy.Name = string.IsNullOrWhiteSpace(source.Name) ? "Copy of rule" : $"Copy of {source.Name}";
            var editor = new SmartHighlightRuleEditorWindow(copy) { Owner = this };
            if (editor.ShowDialog() != true) return;
            _service.Rules.Add(copy);
            bool saved = _service.Save();
            if (!saved)
            {
                _service.Rules.RemoveAll(r => r.Id == copy.Id);
            }
            Refresh();
            // After a failed save the copy is gone, so the selection falls back to the source
            // rule.
            RulesGrid.SelectedItem = saved
                ? _service.Rules.FirstOrDefault(r => r.Id == copy.Id)
                : _service.Rules.FirstOrDefault(r => r.Id == source.Id);
            SetSaveStatus(saved, $"Saved duplicate rule '{copy.Name}'.");
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (!(RulesGrid.SelectedItem is SmartHighlightRule selected)) return;
            var answer = MessageBox.Show(this, $"Delete smart highlight rule '{selected.Name}'?", "Delete Rule", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (answer != MessageBoxResult.Yes) return;

            int removedIndex = _service.Rules.FindIndex(r => r.Id == selected.Id);
            if (removedIndex < 0) return;
            // A copy and the old position are kept so a failed save can put the rule back in
            // place.
            var removed = Clone(_service.Rules[removedIndex]);
            _service.Rules.RemoveAt(removedIndex);
            bool saved = _service.Save();
            if (!saved)
            {
                // The position is clamped to the list length so Insert stays within range;
                // removing index 2 from three rules leaves Count 2, and the rule is appended at 2.
                _service.Rules.Insert(Math.Min(removedIndex, _service.Rules.Count), removed);
            }
            Refresh();
            if (!saved)
            {
                RulesGrid.SelectedItem = _service.Rules.FirstOrDefault(r => r.Id == removed.Id);
            }
            SetSaveStatus(saved, $"Deleted rule '{selected.Name}'.");
        }

        private void SetSaveStatus(bool saved, string successMessage)
        {
            StatusText.Text = saved
                ? successMessage
                : "TorreTia could not save the Smart Highlight change, so the previous rule list was restored.";
        }

        private void RulesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The four buttons that need a rule are enabled only while a rule is selected.
            bool hasSelection = RulesGrid.SelectedItem is SmartHighlightRule;
            EditButton.IsEnabled = hasSelection;
            ToggleButton.IsEnabled = hasSelection;
            DuplicateButton.IsEnabled = hasSelection;
            DeleteButton.IsEnabled = hasSelection;
        }

        private void RulesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double click on a row runs the same path as the Edit button.
            if (RulesGrid.SelectedItem is SmartHighlightRule) Edit_Click(sender, e);
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private static SmartHighlightRule Clone(SmartHighlightRule r)
        {
            // Copies each listed property into a separate object, giving the editors a working
            // copy and the rollbacks a snapshot.
            return new SmartHighlightRule
            {
                Id = r.Id,
                Name = r.Name,
                Enabled = r.Enabled,
                Network = r.Network,
                Channel = r.Channel,
                Nick = r.Nick,
                Hostmask = r.Hostmask,
                Account = r.Account,
                MessageText = r.MessageText,
                UseRegex = r.UseRegex,
                MessageType = r.MessageType,
                RequireMention = r.RequireMention,
                HighlightColorHex = r.HighlightColorHex,
                HighlightMessage = r.HighlightMessage,
                PlaySound = r.PlaySound,
                DesktopNotification = r.DesktopNotification,
                TextToSpeech = r.TextToSpeech,
                FlashTaskbar = r.FlashTaskbar,
                MarkUnread = r.MarkUnread,
                ActionCooldownSeconds = r.ActionCooldownSeconds
            };
        }
    }
}
