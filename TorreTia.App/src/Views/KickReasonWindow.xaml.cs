/*
 * Shows a modal prompt for a kick reason and keeps a shared list of reusable preset reasons in the
 * app settings. Picking a preset copies it into the text box. Add, Update and Remove edit the
 * settings list in place, try to save it to disk and then rebind the list control. Preset matching
 * ignores case. Accepting stores the trimmed text in ResultReason and closes with DialogResult
 * true, while Cancel closes with false.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

public partial class KickReasonWindow : Window
{
    private readonly AppSettings _settings = AppSettings.Instance;

    /// <summary>
    /// Stays empty unless the dialog is accepted, and then holds the box text with surrounding
    /// whitespace trimmed.
    /// </summary>
    public string ResultReason { get; private set; } = "";

    public KickReasonWindow(string title, string heading, string initialValue = "")
    {
        InitializeComponent();
        WindowPlacementService.Attach(this, "KickReason");
        Title = title; HeadingText.Text = heading; ReasonBox.Text = initialValue ?? "";
        RefreshPresets();
        // Focus waits for Loaded, and prefilled text is selected so that typing replaces it.
        Loaded += (_, _) => { ReasonBox.Focus(); if (ReasonBox.Text.Length > 0) ReasonBox.SelectAll(); };
    }

    private void RefreshPresets(string? select = null)
    {
        // Clearing the source first makes the list re-read the settings collection after in-place
        // edits, since assigning the same instance again would not count as a change.
        PresetList.ItemsSource = null;
        PresetList.ItemsSource = _settings.KickReasonPresets;
        if (!string.IsNullOrWhiteSpace(select))
        {
            var match = _settings.KickReasonPresets.FirstOrDefault(x =>
                x.Equals(select, StringComparison.OrdinalIgnoreCase));
            // Setting the selection raises SelectionChanged, which copies the stored text back
            // into the box; after a duplicate Add of 'SPAM', the box shows the stored 'spam'.
            if (match is not null) PresetList.SelectedItem = match;
        }
    }

    private bool SavePresets()
    {
        var saved = _settings.TrySave();
        // On failure the in-memory list keeps the edit, so the change lasts only for this session.
        SaveStatusText.Text = saved ? "Saved." : "The list changed for this session, but TorreTia could not save it to disk.";
        SaveStatusText.Visibility = Visibility.Visible;
        return saved;
    }

    private void PresetList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (PresetList.SelectedItem is not string reason) return;
        ReasonBox.Text = reason;
        ReasonBox.Focus();
        ReasonBox.CaretIndex = ReasonBox.Text.Length;
    }

    private void PresetList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicking a preset accepts it at once, because selecting it has already copied it
        // into the box.
        if (PresetList.SelectedItem is string) Ok_Click(sender, e);
    }

    private void AddPreset_Click(object sender, RoutedEventArgs e)
    {
        var reason = ReasonBox.Text.Trim();
        if (reason.Length == 0)
        {
            MessageBox.Show(this, "Type a kick reason first.", "TorreTia", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (_settings.KickReasonPresets.Any(x => x.Equals(reason, StringComparison.OrdinalIgnoreCase)))
        {
            RefreshPresets(reason);
            SaveStatusText.Text = "That reason is already saved.";
            SaveStatusText.Visibility = Visibility.Visible;
            return;
        }

        _settings.KickReasonPresets.Add(reason);
        SavePresets();
        RefreshPresets(reason);
    }

    private void UpdatePreset_Click(object sender, RoutedEventArgs e)
    {
        if (PresetList.SelectedItem is not string selected)
        {
            MessageBox.Show(this, "Select a saved kick reason to update.", "TorreTia", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var replacement = ReasonBox.Text.Trim();
        if (replacement.Length == 0)
        {
            MessageBox.Show(this, "The replacement reason can't be empty.", "TorreTia", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var index = _settings.KickReasonPresets.FindIndex(x =>
            x.Equals(selected, StringComparison.OrdinalIgnoreCase));
        if (index < 0) return;
        // The preset's own index is skipped so a case-only change passes: renaming 'spam' to
        // 'Spam' is allowed, but renaming it to another existing entry is refused.
        if (_settings.KickReasonPresets.Where((_, i) => i != index).Any(x =>
            x.Equals(replacement, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this, "That reason is already in the list.", "TorreTia", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        _settings.KickReasonPresets[index] = replacement;
        SavePresets();
        RefreshPresets(replacement);
    }

    private void RemovePreset_Click(object sender, RoutedEventArgs e)
    {
        if (PresetList.SelectedItem is not string selected) return;
        var index = _settings.KickReasonPresets.FindIndex(x => x.Equals(selected, StringComparison.OrdinalIgnoreCase));
        if (index < 0) return;
        _settings.KickReasonPresets.RemoveAt(index);
        SavePresets();
        // No selection is restored, and clearing the selection leaves the box holding the removed
        // text.
        RefreshPresets();
    }

    private void Ok_Click(object sender, RoutedEventArgs e) { ResultReason = ReasonBox.Text.Trim(); DialogResult = true; Close(); }
    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
    /// <summary>
    /// Enter is marked handled so the key is not processed further before the dialog closes.
    /// </summary>
    private void ReasonBox_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) { e.Handled = true; Ok_Click(sender, e); } }
}
