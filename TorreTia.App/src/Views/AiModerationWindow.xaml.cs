/*
 * Gathers recent activity for one buffer by merging stored history with the live in-memory
 * messages, then sends it to a local AI model and shows the returned moderation review as text.
 * Each review runs under a linked cancellation source tied to the window's lifetime source. The
 * window cancels that source on close, but disposes it only once no review is still in flight.
 * Retirement of the buffer or its network posts a single close to the dispatcher, and the review
 * text can be copied or evidence opened in a child window.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;

namespace TorreTia.App.Views;

public partial class AiModerationWindow : Window
{
    private readonly NetworkViewModel _network;
    private readonly BufferViewModel _buffer;
    /// <summary>
    /// Cancelled when the window closes; disposed only when the window is closed and
    /// _activeOperations is zero, so linked sources handed out by BeginOperation are never left
    /// pointing at a disposed source while a review is running.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCts = new();
    private bool _isClosed;
    /// <summary>
    /// An int rather than a bool so Interlocked.Exchange can set it; it never resets, so at most
    /// one close is ever posted.
    /// </summary>
    private int _closeQueued;
    private bool _lifetimeCtsDisposed;
    /// <summary>
    /// Incremented even when BeginOperation returns a pre-cancelled source, so the decrement in
    /// EndOperation always stays balanced.
    /// </summary>
    private int _activeOperations;

    public AiModerationWindow(NetworkViewModel network, BufferViewModel buffer, string? focusNick = null)
    {
        _network = network;
        _buffer = buffer;
        InitializeComponent();
        _buffer.Retired += Buffer_Retired;
        Closed += (_, _) => _buffer.Retired -= Buffer_Retired;
        _network.Retired += Network_Retired;
        WindowPlacementService.Attach(this, "AiModerationReview");
        FocusNickBox.Text = focusNick ?? "";
        ScopeText.Text = network.Profile.Name + " / " + buffer.Name + (string.IsNullOrWhiteSpace(focusNick) ? "" : " — focus: " + focusNick);
        // _isClosed is set before cancelling so a review resuming after an await sees it and skips
        // UI updates; the dispose here is skipped while reviews are active, and EndOperation
        // completes it later.
        Closed += (_, _) =>
        {
            _isClosed = true;
            _network.Retired -= Network_Retired;
            _lifetimeCts.Cancel();
            TryDisposeLifetimeCts();
        };
    }

    private CancellationTokenSource BeginOperation()
    {
        _activeOperations++;
        // Linking to a disposed source would throw, so after close the caller gets an
        // already-cancelled source instead and the review stops at its first token check.
        if (_isClosed || _lifetimeCtsDisposed)
        {
            var cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            return cancelled;
        }
        return CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token);
    }

    private void EndOperation(CancellationTokenSource operationCts)
    {
        operationCts.Dispose();
        // Guard keeps the counter from going below zero.
        if (_activeOperations > 0)
        {
            _activeOperations--;
        }
        TryDisposeLifetimeCts();
    }

    private void TryDisposeLifetimeCts()
    {
        if (!_isClosed || _activeOperations != 0 || _lifetimeCtsDisposed)
        {
            return;
        }
        _lifetimeCts.Dispose();
        _lifetimeCtsDisposed = true;
    }

    /// <summary>
    /// The range comes from the selected item's Tag, so a Tag of "60" yields 60; with no selection
    /// or a non-integer Tag the range falls back to 30 minutes.
    /// </summary>
    private int SelectedMinutes()
    {
        if (RangeBox.SelectedItem is ComboBoxItem item && int.TryParse(item.Tag?.ToString(), out var minutes))
        {
            return minutes;
        }
        return 30;
    }

    private async void Review_Click(object sender, RoutedEventArgs e)
    {
        var minutes = SelectedMinutes();
        var focusNick = string.IsNullOrWhiteSpace(FocusNickBox.Text) ? null : FocusNickBox.Text.Trim();
        // Snapshot is taken on the UI thread, so the background task never enumerates the live
        // message collection; historical messages are left out of it.
        var memorySnapshot = _buffer.Messages
            .Where(x => !x.IsHistorical)
            .Select(x => (x.Timestamp, Kind: x.Kind.ToString(), x.Sender, x.Text))
            .ToList();
        var operationCts = BeginOperation();
        var token = operationCts.Token;
        ReviewButton.IsEnabled = false;
        StatusText.Text = "Preparing recent channel activity...";
        ResultText.Text = "Working...";

        try
        {
            var combined = await Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();
                // With 30 minutes at 14:00, entries stamped 13:30 or later are kept from both
                // sources.
                var cutoff = DateTimeOffset.Now.AddMinutes(-minutes);
                var stored = ActivityHistoryService
                    .ReadForBuffer(_network.Profile.Name, _network.Profile.Host, _buffer.Name)
                    .Where(x => x.Timestamp >= cutoff)
                    .ToList();
                token.ThrowIfCancellationRequested();
                var memory = memorySnapshot.Where(x => x.Timestamp >= cutoff).ToList();
                // Duplicates are keyed to the second, so a stored copy and an in-memory copy with
                // equal kind, sender and text collapse to the earlier one; only the newest 300
                // survive, each formatted like "[13:45:02] [Kind] <nick> text".
                return stored
                    .Select(x => (x.Timestamp, x.Kind, x.Sender, x.Text))
                    .Concat(memory)
                    .OrderBy(x => x.Timestamp)
                    .GroupBy(x => $"{x.Timestamp:yyyyMMddHHmmss}|{x.Kind}|{x.Sender}|{x.Text}", StringComparer.Ordinal)
                    .Select(g => g.First())
                    .TakeLast(300)
                    .Select(x =>
                    {
                        var suffix = string.IsNullOrWhiteSpace(x.Sender) ? "" : $" <{x.Sender}>";
                        return $"[{x.Timestamp.ToLocalTime():HH:mm:ss}] [{x.Kind}]{suffix} {x.Text}";
                    })
                    .ToList();
            }, token);

            // The window can close during the await; its controls are then left untouched.
            if (_isClosed)
            {
                return;
            }

            // Returning here still reaches the finally block, which re-enables the button.
            if (combined.Count == 0)
            {
                MessageBox.Show(this, "There is no recent channel activity in that range to review.", "Local AI Moderation Review", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            StatusText.Text = $"Reviewing {combined.Count} event{(combined.Count == 1 ? "" : "s")} locally...";
            var result = await AwaySummaryService.AnalyzeModerationAsync(
                AppSettings.Instance.OllamaBaseUrl,
                AppSettings.Instance.OllamaSummaryModel,
                _network.Profile.Name + " / " + _buffer.Name,
                combined,
                focusNick,
                AppSettings.Instance.TranslationTargetLanguage,
                token);

            if (_isClosed)
            {
                return;
            }

            ResultText.Text = result;
            StatusText.Text = $"Reviewed {combined.Count} local event{(combined.Count == 1 ? "" : "s")}.";
        }
        catch (OperationCanceledException) when (_isClosed || token.IsCancellationRequested)
        {
            // The window closed while this local review was still running.
            // There is no visible result left to update and no action to signal.
        }
        catch (Exception ex)
        {
            // After close there is no window to report to, so the error is only logged.
            if (_isClosed)
            {
                ErrorLogService.Write("Local AI Moderation Review", ex);
                return;
            }

            ResultText.Text = "Moderation review unavailable.";
            StatusText.Text = "Local AI unavailable.";
            MessageBox.Show(this, "TorreTia couldn't create the local moderation review.\n\n" + ex.Message + "\n\nCheck Ollama and the selected model in Dashboard.", "Local AI Moderation Review", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Always runs, so a review that outlives the window still lets the lifetime source be
            // disposed.
            EndOperation(operationCts);
            if (!_isClosed)
            {
                ReviewButton.IsEnabled = true;
            }
        }
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(ResultText.Text))
        {
            StatusText.Text = "There is no review to copy yet.";
            return;
        }

        try
        {
            ClipboardReliability.SetText(ResultText.Text);
            StatusText.Text = "Moderation review copied.";
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Local AI Moderation copy review", ex);
            StatusText.Text = "Could not copy moderation review.";
            MessageBox.Show(this, "TorreTia couldn't copy the moderation review.\n\n" + ex.Message, "Local AI Moderation Review", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Evidence_Click(object sender, RoutedEventArgs e)
    {
        new ProtectionEvidenceWindow(_buffer.Name) { Owner = this }.ShowDialog();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Network_Retired(object? sender, EventArgs e)
    {
        QueueCloseAfterRetirement();
    }

    private void Buffer_Retired(object? sender, EventArgs e)
    {
        QueueCloseAfterRetirement();
    }

    private void QueueCloseAfterRetirement()
    {
        // No close is posted once the window is closed or the dispatcher is shutting down.
        if (_isClosed || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
        {
            return;
        }
        if (Interlocked.Exchange(ref _closeQueued, 1) != 0)
        {
            return;
        }

        // The close runs later on the window's dispatcher, and _isClosed is checked again because
        // the user may have closed the window in the meantime.
        Dispatcher.BeginInvoke((Action)(() =>
        {
            if (!_isClosed)
            {
                Close();
            }
        }));
    }
}
