using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;
using TorreTia.Core;

namespace TorreTia.App.Views;

/// <summary>
/// Diagnostic console that shows the client's RAW protocol traffic — every
/// line it sends (→) and receives (←). The copy is what makes it useful for
/// support: a failed login or upload can paste the exact problem instead of
/// "it doesn't work". Display-capped so a busy channel can't bloat memory.
/// </summary>
public partial class RawIrcWindow : Window
{
    /// <summary>
    /// Display cap. Older lines are dropped from the top once the list exceeds this.
    /// </summary>
    private const int MaxLines = 4000;
    /// <summary>
    /// Backlog cap for lines not yet drained to the UI. The oldest are discarded beyond it.
    /// </summary>
    private const int MaxPendingLines = 10000;
    private readonly ObservableCollection<string> _lines = new();
    private readonly ConcurrentQueue<string> _pendingLines = new();
    private readonly NetworkViewModel _network;
    /// <summary>
    /// Session generation fixed at open. Every later line, state change and drain is checked
    /// against it.
    /// </summary>
    private readonly long _windowSessionGeneration;
    /// <summary>
    /// 0/1 flag, so at most one drain callback is queued on the dispatcher at a time.
    /// </summary>
    private int _drainScheduled;
    /// <summary>
    /// Mirrors the queue length. Every dequeue anywhere must decrement it, or trimming drops lines
    /// early.
    /// </summary>
    private int _pendingLineCount;
    /// <summary>
    /// Set only by the Closed handler. It is read from network threads to stop new work.
    /// </summary>
    private bool _closed;

    public RawIrcWindow(NetworkViewModel network)
    {
        _network = network;
        _windowSessionGeneration = network.CaptureLiveSessionGeneration();
        InitializeComponent();
        WindowPlacementService.Attach(this, "RawIrc");
        LinesList.ItemsSource = _lines;
        NetworkText.Text = $"{network.Profile.Name} · {network.Profile.Host}:{network.Profile.Port}";

        _network.Client.RawLine += Client_RawLine;
        // A raw-IRC console belongs to one exact connect session. If that
        // session disconnects or the same network is reconnected, close our
        // own window and detach; do not leave a stale console from an older
        // server session attached to the new one.
        _network.Client.StateChanged += Client_StateChanged;
        _network.Retired += Network_Retired;
        PauseBox.Checked += (_, _) => StatusText.Text = "Raw traffic display paused. New lines are not being added while paused.";
        PauseBox.Unchecked += (_, _) => StatusText.Text = "Raw traffic display resumed.";
        // Unsubscribing lets the client stop raising into a closed window. The backlog is
        // discarded with it.
        Closed += (_, _) =>
        {
            _closed = true;
            _network.Client.RawLine -= Client_RawLine;
            _network.Client.StateChanged -= Client_StateChanged;
            _network.Retired -= Network_Retired;
            while (_pendingLines.TryDequeue(out _)) Interlocked.Decrement(ref _pendingLineCount);
        };
    }

    private void Network_Retired(object? sender, System.EventArgs e) => CloseForExpiredSession();

    private void Client_StateChanged(ConnectionState state)
    {
        // The window can outlive one connect attempt and the client that
        // attempt owns. Once this exact session drops or is no longer the
        // live one, close the window and discard its queued raw lines.
        if (_closed)
            return;
        if (state == ConnectionState.Disconnected
            || !_network.IsLiveSessionCurrent(_windowSessionGeneration))
            CloseForExpiredSession();
    }

    private void CloseForExpiredSession()
    {
        // Once the dispatcher is shutting down, no close can be posted to it.
        if (_closed || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            return;

        while (_pendingLines.TryDequeue(out _))
            Interlocked.Decrement(ref _pendingLineCount);
        // This can run on a network thread, so the close is posted. _closed is checked again
        // because the user may close first.
        _ = Dispatcher.BeginInvoke(new System.Action(() => { if (!_closed) Close(); }));
    }

    private void Client_RawLine(RawLineEventArgs e)
    {
        // Ignore line events once this window's session is no longer the
        // live one so its raw IRC lines cannot continue in the wrong console.
        // The check is racy by nature against a final event already being
        // marshalled, but it fences queued lines after the switch.
        if (_closed
            || !_network.IsLiveSessionCurrent(_windowSessionGeneration)
            // Events from an old client can arrive after the app starts
            // closing. Never touch this Dispatcher object after shutdown has
            // started.
            || PauseBox.Dispatcher.HasShutdownStarted
            || PauseBox.Dispatcher.HasShutdownFinished)
            return;

        // Redact BEFORE the line reaches the window — and anything a user
        // copies out of it — because raw IRC commonly carries SASL PLAIN,
        // NickServ/username passwords and server tokens.
        //
        // Producers run on network threads, so never marshal a synchronous
        // Dispatcher.Invoke for every line. Keep only a small thread-safe
        // queue; the UI drains it in an explicit Background-priority pass so
        // the inspector cannot occupy user-visible UI priority.
        var redactedLine = DiagnosticRedactionService.Redact(e.Line);
        var marker = e.Outgoing ? "→" : "←";
        _pendingLines.Enqueue($"{System.DateTime.Now:HH:mm:ss.fff} {marker} {redactedLine}");
        var pending = Interlocked.Increment(ref _pendingLineCount);
        // Drops the oldest queued lines, e.g. a count of 10001 removes one. It stops if another
        // thread already emptied the queue.
        while (pending > MaxPendingLines && _pendingLines.TryDequeue(out _))
            pending = Interlocked.Decrement(ref _pendingLineCount);

        // Only the caller that flips the flag from 0 to 1 posts a drain, so a burst of lines costs
        // one callback.
        if (Interlocked.Exchange(ref _drainScheduled, 1) == 0)
            _ = Dispatcher.BeginInvoke(new System.Action(DrainPendingLines), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void DrainPendingLines()
    {
        // The flag is reset before dequeuing, so a line enqueued mid-drain schedules a new pass
        // instead of being stranded.
        Interlocked.Exchange(ref _drainScheduled, 0);
        if (_closed) return;
        if (!_network.IsLiveSessionCurrent(_windowSessionGeneration))
        {
            while (_pendingLines.TryDequeue(out _)) Interlocked.Decrement(ref _pendingLineCount);
            CloseForExpiredSession();
            return;
        }
        // While paused, lines are discarded rather than buffered. Resuming shows only traffic that
        // arrives afterwards.
        if (PauseBox.IsChecked == true)
        {
            while (_pendingLines.TryDequeue(out _)) Interlocked.Decrement(ref _pendingLineCount);
            return;
        }

        // Drain one bounded slice so opening/using the inspector cannot
        // monopolize the UI thread. Remaining producers are still fenced by
        // the 10k queue cap above, and another background-priority drain continues.
        const int SliceSize = 250;
        var drained = 0;
        while (drained < SliceSize && _pendingLines.TryDequeue(out var line))
        {
            Interlocked.Decrement(ref _pendingLineCount);
            _lines.Add(line);
            drained++;
        }

        // Trimming runs after each slice, e.g. 3900 shown + 250 drained = 4150, so the 150 oldest
        // are removed.
        var overflow = _lines.Count - MaxLines;
        if (overflow > 0)
            for (var i = 0; i < overflow; i++) _lines.RemoveAt(0);
        // Auto-scroll happens only when this pass added lines.
        if (drained > 0 && _lines.Count > 0)
            LinesList.ScrollIntoView(_lines[^1]);
        // Leftover lines need another pass. The flag exchange keeps this from duplicating a drain
        // a producer already posted.
        if (!_pendingLines.IsEmpty && Interlocked.Exchange(ref _drainScheduled, 1) == 0)
            _ = Dispatcher.BeginInvoke(new System.Action(DrainPendingLines), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        if (_lines.Count == 0)
        {
            StatusText.Text = "There is no raw traffic to clear.";
            return;
        }
        var cleared = _lines.Count;
        _lines.Clear();
        StatusText.Text = $"Cleared {cleared:N0} displayed raw IRC line{(cleared == 1 ? "" : "s")}.";
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (_lines.Count == 0)
        {
            StatusText.Text = "There is no raw traffic to copy.";
            return;
        }
        try
        {
            // Only the displayed lines are copied, already redacted and capped. Queued lines are
            // not included.
            ClipboardReliability.SetText(string.Join(System.Environment.NewLine, _lines));
            StatusText.Text = $"Copied {_lines.Count:N0} raw IRC line{(_lines.Count == 1 ? "" : "s")}.";
        }
        catch (System.Exception ex)
        {
            ErrorLogService.Write("Raw IRC copy", ex);
            StatusText.Text = "Could not copy raw IRC traffic.";
            MessageBox.Show(this, "TorreTia couldn't copy the raw IRC traffic.\n\n" + ex.Message, "Raw IRC Viewer",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
