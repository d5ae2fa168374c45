/*
 * Lists open conversations, filtered by the Show box and by search words, and runs actions on the
 * selected conversation or on groups of them. Reload is the single refresh path. It runs on filter
 * or search changes, on window activation and after every Act button, and it rebuilds ItemsSource
 * while trying to keep the previous selection. The main window supplies the conversation source,
 * next-navigation and draft and reminder clearing as delegates. This window itself only calls
 * MarkRead, the notification mute and unmute methods and ActiveBuffer on the view models.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;

namespace TorreTia.App.Views;

/// <summary>
/// Every open conversation across all networks, shown as All, Unread, Mentions, Pinned, Muted,
/// Drafts or Reminders and narrowed by a search. Open next @ and Open next unread are the main
/// window's navigation; the bulk actions mark read, snooze alerts for an hour or unmute; Clear
/// draft and Clear reminder go through the main window. None of them deletes chat history.
/// </summary>
public sealed class GlobalConversationDashboardWindow : Window
{
    /// <summary>
    /// These strings must match the switch cases in Shows exactly; any other string shows
    /// everything.
    /// </summary>
    private static readonly string[] Filters = ["All", "Unread", "Mentions", "Pinned", "Muted", "Drafts", "Reminders"];

    private readonly MainViewModel _viewModel;
    /// <summary>
    /// Called afresh on every Reload and in the all-conversations actions, never cached.
    /// </summary>
    private readonly Func<List<BufferViewModel>> _conversations;
    private readonly Action<BufferViewModel> _clearDraft;
    private readonly Action<BufferViewModel> _clearReminder;
    private readonly ListView _list = new();
    private readonly ComboBox _filter = new() { ItemsSource = Filters, SelectedIndex = 0, MinWidth = 110, Margin = new Thickness(0, 0, 12, 0) };
    private readonly TextBox _search = new() { MinWidth = 240, Margin = new Thickness(0, 0, 8, 0) };
    private readonly TextBlock _status = new() { Margin = new Thickness(0, 8, 0, 0) };

    public GlobalConversationDashboardWindow(MainViewModel viewModel, Func<List<BufferViewModel>> conversations, Action<bool> openNext,
        Action<BufferViewModel> clearDraft, Action<BufferViewModel> clearReminder)
    {
        _viewModel = viewModel;
        _conversations = conversations;
        _clearDraft = clearDraft;
        _clearReminder = clearReminder;
        CodeBuiltWindow.Frame(this, "Global Conversation Dashboard", 1000, 600, 680, 360);

        _list.View = CodeBuiltWindow.Columns(
            ("Conversation", nameof(BufferViewModel.DisplayName), 190.0),
            ("Network", "Network.DisplayLabel", 160.0),
            ("Unread", nameof(BufferViewModel.UnreadCount), 60.0),
            ("Mentions", nameof(BufferViewModel.MentionCount), 70.0),
            ("Pinned", nameof(BufferViewModel.IsPinned), 60.0),
            ("Muted", nameof(BufferViewModel.IsNotificationMuted), 60.0),
            ("Draft", nameof(BufferViewModel.HasDraft), 60.0),
            ("Reminder", nameof(BufferViewModel.ConversationReminderTimeText), 130.0));

        var clearSearch = new Button { Content = "Clear search", MinWidth = 90 };
        clearSearch.Click += (_, _) => _search.Clear();
        var top = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        top.Children.Add(new TextBlock { Text = "Show", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        top.Children.Add(_filter);
        top.Children.Add(new TextBlock { Text = "Search", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        top.Children.Add(_search);
        top.Children.Add(clearSearch);

        var selected = CodeBuiltWindow.ButtonRow(8, Act("Open chat", OpenSelected), Act("Clear draft", ClearDraft), Act("Clear reminder", ClearReminder));
        // The "visible" actions use the rows Reload last produced, while the "all" actions call
        // _conversations and ignore the filter and search.
        var bulk = CodeBuiltWindow.ButtonRow(8,
            Act("Open next @", () => { openNext(true); return ""; }),
            Act("Open next unread", () => { openNext(false); return ""; }),
            Act("Mark visible read", () => Each(Visible().Where(b => b.HasUnread || b.IsMentioned), b => b.MarkRead(), "marked read")),
            Act("Mark all @ read", () => Each(_conversations().Where(b => b.IsMentioned), b => b.MarkRead(), "marked read")),
            Act("Snooze visible 1h", () => Each(Visible(), b => b.MuteNotificationsFor(TimeSpan.FromHours(1)), "snoozed for an hour")),
            Act("Unmute all", () => Each(_conversations().Where(b => b.IsNotificationMuted), b => b.UnmuteNotifications(), "unmuted")),
            CodeBuiltWindow.CloseButton(this));
        Content = CodeBuiltWindow.Docked(new UIElement[] { top }, new UIElement[] { bulk, selected, _status }, _list);

        _filter.SelectionChanged += (_, _) => Reload();
        _search.TextChanged += (_, _) => Reload();
        _list.MouseDoubleClick += (_, _) => OpenSelected();
        // The conversations change in the main window meanwhile, so coming back re-reads them.
        Activated += (_, _) => Reload();
        WindowPlacementService.Attach(this, "GlobalConversationDashboard");
        Reload();
    }

    /// <summary>A button that runs the action, re-reads the list, then shows what the action said, if anything.</summary>
    private Button Act(string content, Func<string> action)
    {
        var button = CodeBuiltWindow.RowButton(content);
        button.Click += (_, _) =>
        {
            // The action runs first so that Reload shows its effect. Reload then writes the row
            // count into the status, and only a non-empty message replaces it.
            var said = action();
            Reload();
            if (said.Length > 0) _status.Text = said;
        };
        return button;
    }

    private static string Each(IEnumerable<BufferViewModel> buffers, Action<BufferViewModel> change, string done)
    {
        // Materialised before any change, so the count is taken over the rows picked before
        // changing them. Three rows give "3 conversations marked read.", and one gives "1
        // conversation marked read.".
        var list = buffers.ToList();
        list.ForEach(change);
        return $"{list.Count} conversation{(list.Count == 1 ? "" : "s")} {done}.";
    }

    /// <summary>
    /// The rows currently in the list, which are the result of the last Reload.
    /// </summary>
    private List<BufferViewModel> Visible() => _list.Items.OfType<BufferViewModel>().ToList();

    /// <summary>
    /// SelectedItem is one of the Filters strings, because they are the ComboBox's ItemsSource.
    /// </summary>
    private bool Shows(BufferViewModel buffer) => (_filter.SelectedItem as string) switch
    {
        "Unread" => buffer.HasUnread,
        "Mentions" => buffer.IsMentioned,
        "Pinned" => buffer.IsPinned,
        "Muted" => buffer.IsNotificationMuted,
        "Drafts" => buffer.HasDraft,
        "Reminders" => buffer.HasConversationReminder,
        _ => true
    };

    private void Reload()
    {
        // A row is kept when Shows accepts it and HasAllWords accepts its name and network label
        // against these words.
        var terms = CodeBuiltWindow.FilterWords(_search);
        var selected = _list.SelectedItem;
        var rows = _conversations()
            .Where(b => Shows(b) && CodeBuiltWindow.HasAllWords($"{b.DisplayName} {b.Network.DisplayLabel}", terms))
            .ToList();
        _list.ItemsSource = rows;
        // The old selection comes back only if that same object is among the new rows; otherwise
        // nothing stays selected.
        _list.SelectedItem = selected;
        _status.Text = $"{rows.Count} conversation{(rows.Count == 1 ? "" : "s")} shown";
    }

    private string OpenSelected()
    {
        if (_list.SelectedItem is not BufferViewModel buffer) return "Select a conversation first.";
        _viewModel.InfoNetwork = null;
        _viewModel.InfoGroup = null;
        _viewModel.ActiveBuffer = buffer;
        // The empty message leaves Reload's count in the status line.
        return "";
    }

    private string ClearDraft()
    {
        if (_list.SelectedItem is not BufferViewModel buffer) return "Select a conversation first.";
        // Checked here so the delegate is only called when a draft exists.
        if (!buffer.HasDraft) return buffer.DisplayName + " has no saved draft.";
        _clearDraft(buffer);
        return "Cleared the draft of " + buffer.DisplayName + ".";
    }

    /// <summary>The main window asks before clearing, and says so when there is no reminder.</summary>
    private string ClearReminder()
    {
        if (_list.SelectedItem is not BufferViewModel buffer) return "Select a conversation first.";
        _clearReminder(buffer);
        // Returns an empty string, so the status line keeps Reload's count.
        return "";
    }
}
