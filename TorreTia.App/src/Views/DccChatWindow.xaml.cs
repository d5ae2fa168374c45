/*
 * Hosts a single DccChatSession in a window. Session events can arrive on any thread, so each one
 * is queued onto the UI dispatcher to update the status text, enable or disable input, or append
 * the peer's line. Typed lines are sent through the session and echoed locally only after the send
 * completes. Closing the window unsubscribes from the session, closes it and disposes it in the
 * background, logging any failures. A closing flag stops queued UI work and unfinished sends from
 * touching the window after it has closed.
 */
namespace TorreTia.App.Views;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TorreTia.Core;
using TorreTia.App.Services;

public partial class DccChatWindow : Window
{
    private readonly DccChatSession _session;
    private readonly string _myNick;
    /// <summary>
    /// Set once in Window_Closed. It is checked both before work is queued and again inside the
    /// queued work, because a queued action can run after the window has closed.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Blocks a second send, from Enter or the button, while a SendLineAsync call is still being
    /// awaited.
    /// </summary>
    private bool _sending;

    public DccChatWindow(DccChatSession session, string myNick)
    {
        InitializeComponent();
        WindowPlacementService.Attach(this, "DccChat");
        _session = session;
        _myNick = myNick;
        Title = "DCC Chat - " + session.PeerNick;
        StatusText.Text = "Connecting...";

        _session.Connected += Session_Connected;
        _session.LineReceived += Session_LineReceived;
        _session.Disconnected += Session_Disconnected;
        _session.Failed += Session_Failed;
        Closed += Window_Closed;
    }

    private void Session_Connected()
    {
        QueueUi(() =>
        {
            StatusText.Text = "Connected to " + _session.PeerNick + ".";
            InputBox.IsEnabled = true;
            SendButton.IsEnabled = true;
            InputBox.Focus();
        });
    }

    private void Session_LineReceived(string line)
        => QueueUi(() => AddLine(_session.PeerNick + ": " + line));

    private void Session_Disconnected()
        => QueueUi(() =>
        {
            StatusText.Text = _session.PeerNick + " closed the connection.";
            InputBox.IsEnabled = false;
            SendButton.IsEnabled = false;
        });

    private void Session_Failed(Exception ex)
        => QueueUi(() =>
        {
            StatusText.Text = "Connection failed: " + ex.Message;
            InputBox.IsEnabled = false;
            SendButton.IsEnabled = false;
        });

    /// <summary>
    /// Lets the owner show an offer error in this window; like the failure handlers, it disables
    /// input.
    /// </summary>
    public void ReportOfferFailure(string message) => QueueUi(() =>
    {
        StatusText.Text = message;
        InputBox.IsEnabled = false;
        SendButton.IsEnabled = false;
    });

    /// <summary>
    /// Uses BeginInvoke, so a session thread never waits on the UI thread. Work is dropped silently
    /// once the window is closing or the dispatcher is shutting down.
    /// </summary>
    private void QueueUi(Action action)
    {
        if (_closing || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            return;
        try
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (_closing) return;
                action();
            });
        }
        catch (InvalidOperationException)
        {
            // The window closed between the state check and dispatch.
        }
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        // The early return means unsubscribing and closing happen only once.
        if (_closing) return;
        _closing = true;
        _session.Connected -= Session_Connected;
        _session.LineReceived -= Session_LineReceived;
        _session.Disconnected -= Session_Disconnected;
        _session.Failed -= Session_Failed;
        // A failure in Close is logged rather than thrown, so disposal still runs.
        try { _session.Close(); }
        catch (Exception ex) { ErrorLogService.Write("DCC chat close", ex); }
        // Closed is a synchronous handler, so the disposal task is not awaited here; it is passed
        // to TaskReliability.Observe with a label instead.
        TaskReliability.Observe(DisposeSessionAsync(), "DCC chat cleanup");
    }

    private async Task DisposeSessionAsync()
    {
        try { await _session.DisposeAsync(); }
        catch (Exception ex) { ErrorLogService.Write("DCC chat cleanup", ex); }
    }

    private void AddLine(string text)
    {
        // Scrolls to the newest item so the latest line stays in view.
        MessagesList.Items.Add(text);
        if (MessagesList.Items.Count > 0)
            MessagesList.ScrollIntoView(MessagesList.Items[^1]);
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        await SendCurrentInput();
    }

    private async void InputBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            await SendCurrentInput();
        }
    }

    private async Task SendCurrentInput()
    {
        if (_closing || _sending) return;
        var line = InputBox.Text.Trim();
        if (line.Length == 0) return;
        _sending = true;
        SendButton.IsEnabled = false;
        try
        {
            await _session.SendLineAsync(line);
            // If the window closed during the await, the controls are left untouched.
            if (_closing) return;
            // The box is cleared and the line echoed only after a successful send, so a failed
            // line stays in the box for another try.
            InputBox.Text = "";
            AddLine(_myNick + ": " + line);
        }
        catch (Exception ex)
        {
            if (_closing) return;
            StatusText.Text = "Could not send: " + ex.Message;
            ErrorLogService.Write("DCC chat send", ex);
        }
        finally
        {
            _sending = false;
            // The button follows the input box, so if a disconnect or failure happened during the
            // send, the button stays disabled.
            if (!_closing)
                SendButton.IsEnabled = InputBox.IsEnabled;
        }
    }
}
