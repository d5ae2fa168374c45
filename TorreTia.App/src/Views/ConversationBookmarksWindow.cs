/*
 * Lists saved conversation bookmarks and lets the user annotate, copy, remove or clear them. Every
 * change goes through ConversationBookmarkService, and none of the actions reloads the list
 * itself. The list is refreshed only when the service's Changed event queues Reload onto this
 * window's dispatcher, or when Refresh is pressed. The handler is unsubscribed on Closed so that
 * the static event stops referencing a closed window.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

/// <summary>
/// The messages bookmarked from their right-click menu, across every conversation on this PC,
/// newest first. Edit note (or a double-click) sets the bookmark's private note, Copy bookmark puts
/// the saved line on the clipboard, Remove bookmark deletes one and Clear all, once confirmed,
/// every one. The list follows ConversationBookmarkService.Changed.
/// </summary>
public sealed class ConversationBookmarksWindow : Window
{
    private readonly ListView _list = new();
    private readonly TextBlock _status = new() { Margin = new Thickness(0, 8, 0, 0) };

    public ConversationBookmarksWindow()
    {
        CodeBuiltWindow.Frame(this, "Conversation Bookmarks", 1000, 560, 600, 320);

        // Each column binds by property name, so nameof keeps these bindings in step if a
        // ConversationBookmark property is renamed.
        _list.View = CodeBuiltWindow.Columns(
            ("Time", nameof(ConversationBookmark.TimeLabel), 140.0), ("Network", nameof(ConversationBookmark.NetworkName), 110.0),
            ("Conversation", nameof(ConversationBookmark.BufferName), 120.0), ("From", nameof(ConversationBookmark.SourceLabel), 130.0),
            ("Message", nameof(ConversationBookmark.Text), 300.0), ("Note", nameof(ConversationBookmark.Note), 170.0));

        var edit = CodeBuiltWindow.RowButton("Edit note...", 90);
        edit.Click += (_, _) => EditNote();
        var copy = CodeBuiltWindow.RowButton("Copy bookmark", 110);
        copy.Click += (_, _) => CopySelected();
        var remove = CodeBuiltWindow.RowButton("Remove bookmark", 120);
        remove.Click += (_, _) => RemoveSelected();
        var clear = CodeBuiltWindow.RowButton("Clear all...");
        clear.Click += (_, _) => ClearAll();
        var refresh = CodeBuiltWindow.RowButton("Refresh");
        refresh.Click += (_, _) => Reload();
        var bar = CodeBuiltWindow.ButtonRow(8, edit, copy, remove, clear, refresh, CodeBuiltWindow.CloseButton(this));
        Content = CodeBuiltWindow.Docked(new UIElement[0], new UIElement[] { bar, _status }, _list);

        _list.MouseDoubleClick += (_, _) => EditNote();
        // BeginInvoke queues Reload on this window's dispatcher, so the list is only touched on
        // the UI thread, whichever thread raises Changed.
        Action changed = () => Dispatcher.BeginInvoke(new Action(Reload));
        ConversationBookmarkService.Changed += changed;
        // Removes the same delegate instance that was added, which is why it is kept in a local.
        Closed += (_, _) => ConversationBookmarkService.Changed -= changed;
        WindowPlacementService.Attach(this, "ConversationBookmarks");
        Reload();
    }

    private void Reload()
    {
        // The count feeds the status text: 1 gives "1 bookmark" and 3 gives "3 bookmarks".
        var bookmarks = ConversationBookmarkService.ReadAll();
        _list.ItemsSource = bookmarks;
        _status.Text = $"{bookmarks.Count} bookmark{(bookmarks.Count == 1 ? "" : "s")}, newest first";
    }

    private void EditNote()
    {
        // With nothing selected, the button and double-click both do nothing.
        if (_list.SelectedItem is not ConversationBookmark bookmark) return;
        var prompt = new SimplePromptWindow("Bookmark Note", "Your private note for this bookmark (blank removes it):", bookmark.Note) { Owner = this };
        // The service is only called when the prompt is confirmed. A false result only changes the
        // status line, while a successful save shows up in the list through Changed.
        if (prompt.ShowDialog() == true && !ConversationBookmarkService.UpdateNote(bookmark.Id, prompt.Value))
            _status.Text = "TorreTia could not save the note; the bookmark may have been removed meanwhile.";
    }

    private void CopySelected()
    {
        if (_list.SelectedItem is not ConversationBookmark b) return;
        // Format: time label, two spaces, network and conversation, two spaces, source, a colon
        // and the text; the note follows in parentheses only when it is non-empty.
        ClipboardReliability.TrySetText(this, $"{b.TimeLabel}  {b.NetworkName} {b.BufferName}  {b.SourceLabel}: {b.Text}" + (b.Note.Length > 0 ? $"  ({b.Note})" : ""),
            "the bookmark", "Conversation Bookmarks");
    }

    private void RemoveSelected()
    {
        // A successful remove drops the row through Changed; failure is reported only in the
        // status line.
        if (_list.SelectedItem is ConversationBookmark bookmark && !ConversationBookmarkService.Remove(bookmark.Id))
            _status.Text = "TorreTia could not remove the bookmark; it may have been removed meanwhile.";
    }

    private void ClearAll()
    {
        if (MessageBox.Show(this, "Remove every conversation bookmark saved on this PC?", "Conversation Bookmarks",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // A false result from TryClearAll only sets the status text, and the list is not reloaded
        // here.
        if (!ConversationBookmarkService.TryClearAll())
            _status.Text = "TorreTia could not clear the bookmarks. The existing bookmarks were kept unchanged.";
    }
}
