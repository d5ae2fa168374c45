/*
 * Shows a keyboard-driven switcher that filters a fixed snapshot of conversations as the user
 * types, then hands the chosen buffer to a callback from the caller. Typing restarts a 160 ms
 * debounce timer whose tick calls ApplyFilter, which keeps only live items and ranks them.
 * Retirement of any listed buffer also triggers a refilter. The _isClosed flag guards every
 * deferred callback, and Closed unhooks the Retired handlers.
 */
using System.Collections;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using TorreTia.App.ViewModels;
using System.Windows.Controls;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace TorreTia.App.Views;

public sealed class ConversationSwitcherItem
{
    public required BufferViewModel Buffer { get; init; }
    public required string DisplayName { get; init; }
    public required string LocationText { get; init; }
    public required string KindLabel { get; init; }
    public bool IsPinned { get; init; }
    public string AttentionText { get; init; } = "";
    public DateTimeOffset LastActivity { get; init; }
    public string ActivityText { get; init; } = "";

    /// <summary>
    /// Scores the query against this item, and a higher score is a better match. An exact name
    /// scores 400, a name prefix 300 and a name substring 200. A location prefix scores 120 and a
    /// location substring 100. If every space-separated token appears somewhere in the name,
    /// location or kind, the score is 80; otherwise it is -1. Example: "dev" against "#devops" is a
    /// substring but not a prefix, so it scores 200. A blank query scores 0 for all items.
    /// </summary>
    internal int MatchScore(string query)
    {
        if (string.IsNullOrWhiteSpace(query)) return 0;
        var q = query.Trim();
        var name = DisplayName;
        if (name.Equals(q, StringComparison.OrdinalIgnoreCase)) return 400;
        if (name.StartsWith(q, StringComparison.OrdinalIgnoreCase)) return 300;
        if (name.Contains(q, StringComparison.OrdinalIgnoreCase)) return 200;
        var loc = LocationText;
        if (loc.StartsWith(q, StringComparison.OrdinalIgnoreCase)) return 120;
        if (loc.Contains(q, StringComparison.OrdinalIgnoreCase)) return 100;
        var tokens = q.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var hay = $"{DisplayName} {LocationText} {KindLabel}";
        if (tokens.All(t => hay.Contains(t, StringComparison.OrdinalIgnoreCase))) return 80;
        return -1;
    }
}

public partial class ConversationSwitcherWindow : Window
{
    private readonly IReadOnlyList<ConversationSwitcherItem> _allItems;
    private readonly Action<BufferViewModel> _openBuffer;
    /// <summary>
    /// When true, a blank search lists live items in the caller's order instead of sorting them.
    /// </summary>
    private readonly bool _preserveOrderWhenEmpty;
    private bool _isClosed;
    private readonly DispatcherTimer _searchDebounceTimer = new() { Interval = TimeSpan.FromMilliseconds(160) };
    private readonly HashSet<BufferViewModel> _subscribedBuffers = [];

    public ConversationSwitcherWindow(IEnumerable<ConversationSwitcherItem> items, Action<BufferViewModel> openBuffer, string? title = null, string? subtitle = null, bool preserveOrderWhenEmpty = false)
    {
        InitializeComponent();
        _allItems = items.ToList();
        _openBuffer = openBuffer;
        // Distinct keeps a buffer shared by several items from being subscribed twice.
        foreach (var buffer in _allItems.Select(item => item.Buffer).Distinct())
        {
            _subscribedBuffers.Add(buffer);
            buffer.Retired += Buffer_Retired;
        }
        _preserveOrderWhenEmpty = preserveOrderWhenEmpty;
        if (!string.IsNullOrWhiteSpace(title))
        {
            Title = title;
            HeadingText.Text = title;
        }
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            SubtitleText.Text = subtitle;
        }
        Services.WindowPlacementService.Attach(this, "ConversationSwitcher");
        _searchDebounceTimer.Tick += (_, _) =>
        {
            _searchDebounceTimer.Stop();
            if (!_isClosed)
            {
                ApplyFilter();
            }
        };
        // Filtering waits for Loaded so the named controls exist, and then focus goes to the
        // search box.
        Loaded += (_, _) =>
        {
            if (_isClosed) return;
            ApplyFilter();
            SearchBox.Focus();
            Keyboard.Focus(SearchBox);
        };
        // Unhooking the handlers stops buffers from calling into, or holding on to, a closed
        // window.
        Closed += (_, _) =>
        {
            _isClosed = true;
            _searchDebounceTimer.Stop();
            foreach (var buffer in _subscribedBuffers)
            {
                buffer.Retired -= Buffer_Retired;
            }
            _subscribedBuffers.Clear();
        };
    }

    /// <summary>
    /// An item is listed only while neither its buffer nor its network is retired and the network
    /// still owns that buffer.
    /// </summary>
    private static bool IsLive(ConversationSwitcherItem item) =>
        !item.Buffer.IsRetired && !item.Buffer.Network.IsRetired && item.Buffer.Network.OwnsLiveBuffer(item.Buffer);

    /// <summary>
    /// The refilter is queued on the dispatcher rather than run inline. It is skipped once the
    /// window is closed or the dispatcher is shutting down.
    /// </summary>
    private void Buffer_Retired(object? sender, EventArgs e)
    {
        if (_isClosed || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
        {
            return;
        }
        Dispatcher.BeginInvoke(() =>
        {
            if (!_isClosed)
            {
                ApplyFilter();
            }
        });
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isClosed)
        {
            return;
        }
        // Calling Stop and then Start restarts the interval, so filtering runs once, after typing
        // has paused for 160 ms.
        _searchDebounceTimer.Stop();
        _searchDebounceTimer.Start();
    }

    private void ApplyFilter()
    {
        if (_isClosed)
        {
            return;
        }
        if (ResultsList is null || SearchBox is null || CountText is null) return;
        var query = SearchBox.Text.Trim();
        // With a blank query and no preserved order, every item scores 0, so the list is sorted by
        // mentions, then unreads, then last activity, all descending. Otherwise items with
        // negative scores are dropped and higher scores come first.
        List<ConversationSwitcherItem> filtered =
            string.IsNullOrWhiteSpace(query) && _preserveOrderWhenEmpty
                ? _allItems.Where(IsLive).ToList()
                : _allItems
                .Where(IsLive)
                .Select(item => new { Item = item, Score = item.MatchScore(query) })
                .Where(x => x.Score >= 0)
                .OrderByDescending(x => x.Score)
                .ThenByDescending(x => x.Item.Buffer.MentionCount)
                .ThenByDescending(x => x.Item.Buffer.UnreadCount)
                .ThenByDescending(x => x.Item.LastActivity)
                .Select(x => x.Item)
                .ToList();

        ResultsList.ItemsSource = filtered;
        ResultsList.SelectedIndex = filtered.Count > 0 ? 0 : -1;
        CountText.Text = filtered.Count == 1 ? "1 conversation" : $"{filtered.Count} conversations";
    }

    /// <summary>
    /// These keys are handled in the preview phase so that Escape, Enter and the arrow keys still
    /// work while the search box has focus.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close();
            return;
        }

        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            OpenSelected();
            return;
        }

        if (e.Key == Key.Down)
        {
            e.Handled = true;
            if (ResultsList.Items.Count > 0)
            {
                ResultsList.SelectedIndex = Math.Min(ResultsList.SelectedIndex + 1, ResultsList.Items.Count - 1);
            }
            ResultsList.ScrollIntoView(ResultsList.SelectedItem);
            return;
        }

        if (e.Key == Key.Up)
        {
            e.Handled = true;
            if (ResultsList.Items.Count > 0)
            {
                ResultsList.SelectedIndex = Math.Max(ResultsList.SelectedIndex - 1, 0);
            }
            ResultsList.ScrollIntoView(ResultsList.SelectedItem);
            return;
        }
    }

    private void ResultsList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => OpenSelected();

    private void OpenSelected()
    {
        if (ResultsList.SelectedItem is not ConversationSwitcherItem item)
        {
            return;
        }
        // A buffer retired since the last refilter is not opened; the list is refreshed instead.
        if (!IsLive(item))
        {
            ApplyFilter();
            return;
        }

        var buffer = item.Buffer;
        // The window closes first and the callback is deferred, so liveness is checked again in
        // case the buffer retired in between.
        Close();
        Dispatcher.BeginInvoke(() =>
        {
            if (!buffer.IsRetired && !buffer.Network.IsRetired && buffer.Network.OwnsLiveBuffer(buffer))
            {
                _openBuffer(buffer);
            }
        });
    }
}
