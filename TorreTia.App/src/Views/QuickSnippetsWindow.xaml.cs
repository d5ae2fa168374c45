/*
 * A WPF window for browsing, filtering, editing and inserting quick reply snippets kept by
 * QuickSnippetService. The grid shows a filtered copy of the service snapshot, rebuilt by Reload
 * when the search text or category filter changes or the service raises Changed, and selecting a
 * row loads it into the name, category and text editors. Unsaved edits are found by comparing a
 * joined string of the editor state with a baseline taken after each load, new or save. Save, pin
 * and delete run the service call on a worker thread with the UI locked, and a generation counter
 * makes results that land after close or after a newer mutation skip their UI work.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

public partial class QuickSnippetsWindow : Window
{
    /// <summary>
    /// Receives the chosen snippet text in Insert_Click just before the window closes.
    /// </summary>
    private readonly Action<string> _insert;
    /// <summary>
    /// Bound to the grid and refilled by Reload, so it holds only snippets passing the current
    /// filters.
    /// </summary>
    private readonly ObservableCollection<QuickSnippetItem> _rows = new();
    private bool _allowClose;
    /// <summary>
    /// While true, selection changes made by code do not load the selected row into the editor.
    /// </summary>
    private bool _suppressEditorLoad;
    private bool _closed;
    private bool _mutationInProgress;
    /// <summary>
    /// Incremented by each mutation and by closing; an awaited mutation compares its own number
    /// with the current one to tell whether its result is still wanted.
    /// </summary>
    private long _mutationGeneration;
    /// <summary>
    /// Id the editor saves under; a fresh Guid means Save adds a new snippet instead of replacing
    /// one.
    /// </summary>
    private Guid _editingId = Guid.NewGuid();
    /// <summary>
    /// Editor state at the last load, new or save; HasUnsavedEditorChanges compares against it.
    /// </summary>
    private string _editorBaseline = string.Empty;
    public QuickSnippetsWindow(Action<string> insert)
    {
        InitializeComponent();
        WindowPlacementService.Attach(this, "QuickSnippets");
        _insert = insert;
        SnippetsGrid.ItemsSource = _rows;
        QuickSnippetService.Instance.Changed += OnChanged;
        Closed += (_, _) =>
        {
            _closed = true;
            // Bumping the generation here makes any Save, Pin or Delete still awaiting its task
            // skip its UI updates and EndMutation.
            Interlocked.Increment(ref _mutationGeneration);
            QuickSnippetService.Instance.Changed -= OnChanged;
        };
        Closing += OnClosing;
        // Categories are filled first because Reload reads the filter's selected item; the
        // baseline comes last so the starting empty editor counts as clean.
        ReloadCategories();
        Reload();
        ResetEditorBaseline();
    }
    private void OnChanged()
    {
        if (_closed || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
        // The reload is queued on the window's dispatcher so it runs on the UI thread; _closed is
        // checked again inside because the window can close before the queued work runs.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_closed) return;
            ReloadCategories();
            Reload(HasUnsavedEditorChanges());
        }));
    }
    private void ReloadCategories()
    {
        // Items is cleared below, so the selection is kept as text and matched back ignoring case;
        // a category that no longer exists falls back to All categories.
        var selected = CategoryFilter.SelectedItem as string ?? "All categories";
        // Trimmed, non-empty names, distinct and sorted ignoring case: " Work", "work" and "" give
        // the single entry "Work".
        var categories = QuickSnippetService.Instance.Snapshot().Select(x => x.Category?.Trim() ?? "").Where(x => x.Length > 0).Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToList();
        CategoryFilter.Items.Clear();
        CategoryFilter.Items.Add("All categories");
        CategoryFilter.Items.Add("Uncategorised");
        foreach (var category in categories) CategoryFilter.Items.Add(category);
        CategoryFilter.SelectedItem = CategoryFilter.Items.Cast<string>().FirstOrDefault(x => string.Equals(x, selected, StringComparison.CurrentCultureIgnoreCase)) ?? "All categories";
    }
    private void Reload(bool preserveEditor = false)
    {
        // Clearing the rows drops the selection, so its Id is kept to reselect afterwards.
        var selectedId = (SnippetsGrid.SelectedItem as QuickSnippetItem)?.Id;
        var query = SearchBox.Text.Trim();
        var category = CategoryFilter.SelectedItem as string ?? "All categories";
        // With preserveEditor true, the clear and reselect below do not overwrite the editor.
        _suppressEditorLoad = preserveEditor;
        _rows.Clear();
        foreach (var item in QuickSnippetService.Instance.Snapshot())
        {
            // An empty query keeps every item; otherwise the text must occur in the name, category
            // or body, ignoring case.
            if (query.Length > 0 && !item.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase) && !item.Category.Contains(query, StringComparison.CurrentCultureIgnoreCase) && !item.Text.Contains(query, StringComparison.CurrentCultureIgnoreCase)) continue;
            // Uncategorised keeps only blank categories; any other named filter needs an equal
            // category ignoring case.
            if (category == "Uncategorised" && !string.IsNullOrWhiteSpace(item.Category)) continue;
            if (category != "All categories" && category != "Uncategorised" && !string.Equals(item.Category, category, StringComparison.CurrentCultureIgnoreCase)) continue;
            _rows.Add(item);
        }
        // If the row was filtered out, FirstOrDefault gives null and the grid ends with no
        // selection.
        if (selectedId is not null) SnippetsGrid.SelectedItem = _rows.FirstOrDefault(x => x.Id == selectedId);
        _suppressEditorLoad = false;
    }
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => Reload(HasUnsavedEditorChanges());
    private void CategoryFilter_SelectionChanged(object sender, SelectionChangedEventArgs e) => Reload(HasUnsavedEditorChanges());
    private void SnippetsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips selections set by code and any made while a service call is running.
        if (_suppressEditorLoad || _mutationInProgress) return;
        var item = SnippetsGrid.SelectedItem as QuickSnippetItem;
        if (item is null) { PinButton.IsEnabled = false; DeleteButton.IsEnabled = false; return; }
        PinButton.IsEnabled = true;
        DeleteButton.IsEnabled = true;
        // On No, selection returns to the row being edited, or to none if that row isn't listed,
        // such as a new unsaved snippet, with loading suppressed so the typed text stays.
        if (item.Id != _editingId && HasUnsavedEditorChanges())
        {
            var discard = MessageBox.Show(this, "The current snippet has unsaved changes. Discard them and open the selected snippet?", "Quick Reply Snippets", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (discard != MessageBoxResult.Yes)
            {
                _suppressEditorLoad = true;
                SnippetsGrid.SelectedItem = _rows.FirstOrDefault(x => x.Id == _editingId);
                _suppressEditorLoad = false;
                return;
            }
        }
        _editingId = item.Id;
        NameBox.Text = item.Name;
        CategoryBox.Text = item.Category;
        TextBox.Text = item.Text;
        PinButton.Content = item.IsPinned ? "Unpin" : "Pin";
        PinButton.ToolTip = item.IsPinned ? "Return this snippet to normal alphabetical ordering" : "Keep this snippet at the top of the list";
        ResetEditorBaseline();
    }
    /// <summary>
    /// Pin and Delete stay disabled without a selected row even when not busy.
    /// </summary>
    private void SetMutationUi(bool busy)
    {
        _mutationInProgress = busy;
        NewButton.IsEnabled = !busy;
        SaveButton.IsEnabled = !busy;
        PinButton.IsEnabled = !busy && SnippetsGrid.SelectedItem is not null;
        DeleteButton.IsEnabled = !busy && SnippetsGrid.SelectedItem is not null;
        InsertButton.IsEnabled = !busy;
        SnippetsGrid.IsEnabled = !busy;
    }
    /// <summary>
    /// Refuses when closed or while another mutation runs, so at most one service call is in flight
    /// from this window.
    /// </summary>
    private bool TryBeginMutation(out long generation)
    {
        generation = 0;
        if (_closed || _mutationInProgress) return false;
        generation = Interlocked.Increment(ref _mutationGeneration);
        SetMutationUi(true);
        return true;
    }
    private void EndMutation(long generation)
    {
        // Only the mutation holding the current generation unlocks the UI; after close nothing is
        // touched.
        if (_closed || generation != Interlocked.Read(ref _mutationGeneration)) return;
        SetMutationUi(false);
    }
    private void New_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmDiscardUnsaved("create a new snippet")) return;
        SnippetsGrid.SelectedItem = null;
        // A fresh id makes the next Save add a snippet rather than overwrite the one last shown.
        _editingId = Guid.NewGuid();
        NameBox.Text = "";
        CategoryBox.Text = "";
        TextBox.Text = "";
        PinButton.Content = "Pin";
        PinButton.ToolTip = "Save the snippet first, then pin it to the top of the list";
        NameBox.Focus();
        ResetEditorBaseline();
    }
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        var text = TextBox.Text;
        if (string.IsNullOrWhiteSpace(text))
        {
            MessageBox.Show(this, "Enter some text for the snippet first.", "Quick Reply Snippets", MessageBoxButton.OK, MessageBoxImage.Information);
            TextBox.Focus();
            return;
        }
        // The editor has no pin field, so a stored snippet keeps its pin state and a new one
        // starts unpinned.
        var existing = QuickSnippetService.Instance.Snapshot().FirstOrDefault(x => x.Id == _editingId);
        var item = new QuickSnippetItem
        {
            Id = _editingId,
            Name = string.IsNullOrWhiteSpace(NameBox.Text) ? "Quick reply" : NameBox.Text.Trim(),
            Category = CategoryBox.Text.Trim(),
            Text = text.TrimEnd(),
            IsPinned = existing?.IsPinned ?? false
        };
        // Validation runs first so a rejected save never locks the UI.
        if (!TryBeginMutation(out var generation)) return;
        try
        {
            await Task.Run(() => QuickSnippetService.Instance.Upsert(item));
            if (_closed || generation != Interlocked.Read(ref _mutationGeneration)) return;
            // The selection handler returns early while the mutation flag is set, so the editor
            // keeps what was typed and the baseline is reset to it.
            Reload();
            SnippetsGrid.SelectedItem = _rows.FirstOrDefault(x => x.Id == item.Id);
            ResetEditorBaseline();
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Quick Reply Snippets save", ex);
            if (!_closed && generation == Interlocked.Read(ref _mutationGeneration))
                MessageBox.Show(this, "TorreTia couldn't save the snippet.\n\n" + ex.Message, "Quick Reply Snippets", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { EndMutation(generation); }
    }
    private async void Pin_Click(object sender, RoutedEventArgs e)
    {
        if (SnippetsGrid.SelectedItem is not QuickSnippetItem item || !TryBeginMutation(out var generation)) return;
        // Read before the await, while the editor still matches what the user saw when clicking.
        var preserveEditor = HasUnsavedEditorChanges();
        try
        {
            await Task.Run(() => QuickSnippetService.Instance.TogglePinned(item.Id));
            if (_closed || generation != Interlocked.Read(ref _mutationGeneration)) return;
            Reload(preserveEditor);
            SnippetsGrid.SelectedItem = _rows.FirstOrDefault(x => x.Id == item.Id);
            // The selection handler is blocked during the mutation, so the pin label is refreshed
            // here.
            if (SnippetsGrid.SelectedItem is QuickSnippetItem updated)
            {
                PinButton.Content = updated.IsPinned ? "Unpin" : "Pin";
                PinButton.ToolTip = updated.IsPinned ? "Return this snippet to normal alphabetical ordering" : "Keep this snippet at the top of the list";
            }
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Quick Reply Snippets pin", ex);
            if (!_closed && generation == Interlocked.Read(ref _mutationGeneration))
                MessageBox.Show(this, "TorreTia couldn't update the snippet pin.\n\n" + ex.Message, "Quick Reply Snippets", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { EndMutation(generation); }
    }
    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (SnippetsGrid.SelectedItem is not QuickSnippetItem item) return;
        // Both confirmations happen before TryBeginMutation, so declining leaves the UI unlocked.
        if (!ConfirmDiscardUnsaved("delete the selected snippet")) return;
        var answer = MessageBox.Show(this, $"Delete '{item.Name}'?", "Quick Reply Snippets", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes) return;
        if (!TryBeginMutation(out var generation)) return;
        try
        {
            await Task.Run(() => QuickSnippetService.Instance.Delete(item.Id));
            if (_closed || generation != Interlocked.Read(ref _mutationGeneration)) return;
            // Editor is cleared as in New_Click, with a fresh id so the deleted snippet can't be
            // saved back under its old id.
            SnippetsGrid.SelectedItem = null;
            _editingId = Guid.NewGuid();
            NameBox.Text = "";
            CategoryBox.Text = "";
            TextBox.Text = "";
            PinButton.Content = "Pin";
            PinButton.ToolTip = "Save the snippet first, then pin it to the top of the list";
            Reload();
            ResetEditorBaseline();
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Quick Reply Snippets delete", ex);
            if (!_closed && generation == Interlocked.Read(ref _mutationGeneration))
                MessageBox.Show(this, "TorreTia couldn't delete the snippet.\n\n" + ex.Message, "Quick Reply Snippets", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { EndMutation(generation); }
    }
    private void Insert_Click(object sender, RoutedEventArgs e)
    {
        // A selected row's stored text wins over the editor; with no selection the editor text is
        // used, such as an unsaved new snippet.
        var text = SnippetsGrid.SelectedItem is QuickSnippetItem item ? item.Text : TextBox.Text;
        if (string.IsNullOrWhiteSpace(text)) return;
        _insert(text);
        // The text is already handed over, even if OnClosing then cancels the close over unsaved
        // edits.
        Close();
    }
    private void SnippetsGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    { if (SnippetsGrid.SelectedItem is QuickSnippetItem) Insert_Click(sender, new RoutedEventArgs()); }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// The unit separator keeps fields apart, so name "ab" with category "c" differs from "a" with
    /// "bc"; the id makes a switch of row count as a change.
    /// </summary>
    private string CaptureEditorState() => string.Join("\u001F", _editingId, NameBox.Text, CategoryBox.Text, TextBox.Text);
    private void ResetEditorBaseline() => _editorBaseline = CaptureEditorState();
    /// <summary>
    /// Ordinal, so any character difference, including case, counts as unsaved.
    /// </summary>
    private bool HasUnsavedEditorChanges() => !string.Equals(CaptureEditorState(), _editorBaseline, StringComparison.Ordinal);
    /// <summary>
    /// True when nothing is unsaved or the user agrees to drop the edits for the named action.
    /// </summary>
    private bool ConfirmDiscardUnsaved(string action)
    {
        if (!HasUnsavedEditorChanges()) return true;
        return MessageBox.Show(this, $"This snippet has unsaved changes. Discard them and {action}?", "Quick Reply Snippets", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }
    private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Once the user has agreed, later Closing events close without asking again.
        if (_allowClose || !HasUnsavedEditorChanges()) return;
        var answer = MessageBox.Show(this, "This snippet has unsaved changes. Close without saving them?", "Quick Reply Snippets", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (answer != MessageBoxResult.Yes) { e.Cancel = true; return; }
        _allowClose = true;
    }
}
