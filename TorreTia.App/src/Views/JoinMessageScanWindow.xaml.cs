/*
 * Displays the live results of a join/part message scan that another component drives through the
 * public setters, and sends user actions back through two events. Every setter does nothing once
 * the window has closed. A moderation click sets a busy flag that disables the action buttons
 * until the owner calls SetModerationBusy(false). Closing the window raises CancelRequested once
 * and then drops all subscribers.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

/// <summary>
/// One observed join/part-triggered message; Display is the text shown in the results list.
/// </summary>
public sealed class JoinMessageScanResult
{
    public required string Nick { get; init; }
    public string? UserHost { get; init; }
    public required string Display { get; init; }
}

public partial class JoinMessageScanWindow : Window
{
    /// <summary>
    /// Raised by the Cancel button and again when the window closes, so the owner can stop the
    /// scan.
    /// </summary>
    public event Action? CancelRequested;
    /// <summary>
    /// Carries the action string ("warn", "kick" or "kickban") and the selected result.
    /// </summary>
    public event Action<string, JoinMessageScanResult>? ModerationRequested;
    private readonly System.Collections.ObjectModel.ObservableCollection<JoinMessageScanResult> _results = new();
    /// <summary>
    /// Counts the results added; it drives the count label and the footer wording.
    /// </summary>
    private int _count;
    private bool _canModerate;
    private bool _isClosed;
    private bool _moderationBusy;
    public int ResultCount => _count;
    public bool IsClosed => _isClosed;
    public JoinMessageScanWindow(string channel)
    {
        InitializeComponent();
        WindowPlacementService.Attach(this, "JoinMessageScan");
        ChannelText.Text = channel;
        ResultsList.ItemsSource = _results;
        // _isClosed is checked first so the cancel notification goes out only once; the events are
        // cleared afterwards so later calls no longer reach the owner.
        Closed += (_, _) =>
        {
            if (_isClosed)
                return;
            _isClosed = true;
            EventReliability.Raise(CancelRequested, "Join Message Scan close cancellation subscriber");
            CancelRequested = null;
            ModerationRequested = null;
        };
    }

    public void SetProbeNick(string nick)
    {
        if (_isClosed)
            return;
        ProbeNickText.Text = "Temporary nick: " + nick;
    }

    public void SetStatus(string text)
    {
        if (_isClosed)
            return;
        StatusText.Text = text;
    }

    public void SetModerationAvailability(bool canModerate)
    {
        if (_isClosed)
            return;
        _canModerate = canModerate;
        RefreshModerationButtons();
        ModerationHintText.Text = canModerate
            ? "Select a result to warn, kick, or kick + ban the sender using your normal connection."
            : "You are not channel-opped here. Warn is available, but Kick and Kick + Ban are disabled.";
    }

    /// <summary>
    /// Warn needs only a selection and no request in progress; Kick and Kick + Ban also need
    /// channel-operator rights, as reported through SetModerationAvailability.
    /// </summary>
    private void RefreshModerationButtons()
    {
        bool hasSelection = ResultsList.SelectedItem is JoinMessageScanResult;
        WarnButton.IsEnabled = hasSelection && !_moderationBusy;
        KickButton.IsEnabled = hasSelection && _canModerate && !_moderationBusy;
        KickBanButton.IsEnabled = hasSelection && _canModerate && !_moderationBusy;
    }

    public void SetModerationBusy(bool busy)
    {
        if (_isClosed)
            return;
        _moderationBusy = busy;
        RefreshModerationButtons();
    }

    public void AddResult(string nick, string? userHost, string text)
    {
        if (_isClosed)
            return;
        _results.Add(new JoinMessageScanResult { Nick = nick, UserHost = userHost, Display = text });
        _count++;
        CountText.Text = $"{_count} found";
        // Scrolls so the newest result stays visible while the scan is still adding entries.
        if (ResultsList.Items.Count > 0)
            ResultsList.ScrollIntoView(ResultsList.Items[^1]!);
    }

    public void Finish(bool cancelled, string? detail = null)
    {
        if (_isClosed)
            return;
        // Cancel is disabled and Close enabled because the scan has ended. A detail string from
        // the caller replaces the default footer; for example, with _count 1 the footer reads "1
        // join/part-triggered message observed."
        CancelButton.IsEnabled = false;
        CloseButton.IsEnabled = true;
        StatusText.Text = cancelled ? "Scan cancelled." : "Scan complete.";
        FooterText.Text = detail ?? (_count == 0
            ? "No non-Services join/part-triggered messages or notices were observed."
            : $"{_count} join/part-triggered message{(_count == 1 ? "" : "s")} observed. Select a result to warn, kick, or kick + ban the sender.");
    }

    /// <summary>
    /// Ends the scan of the given channel on the window's own thread: cancelled when the user
    /// pressed Cancel scan (which disabled the button), otherwise complete.
    /// </summary>
    public Task FinishProbeAsync(string channel)
        => Dispatcher.InvokeAsync(() => Finish(cancelled: !_isClosed && !CancelButton.IsEnabled)).Task;

    private void ResultsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RefreshModerationButtons();
    }

    private void RequestModeration(string action)
    {
        // A second click while a request is still pending, or a click with no selection, is
        // ignored.
        if (_moderationBusy || ResultsList.SelectedItem is not JoinMessageScanResult result)
            return;

        // The busy flag is set before the event is raised, so the buttons are already disabled if
        // a handler runs long. It stays set until the owner clears it.
        _moderationBusy = true;
        RefreshModerationButtons();
        EventReliability.Raise(ModerationRequested, action, result, "Join Message Scan moderation subscriber");
    }

    private void Warn_Click(object sender, RoutedEventArgs e) => RequestModeration("warn");
    private void Kick_Click(object sender, RoutedEventArgs e) => RequestModeration("kick");
    private void KickBan_Click(object sender, RoutedEventArgs e) => RequestModeration("kickban");

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // The disabled button marks a cancellation already in progress; FinishProbeAsync also
        // reads this state to report the scan as cancelled.
        if (!CancelButton.IsEnabled)
            return;
        CancelButton.IsEnabled = false;
        StatusText.Text = "Cancelling… the temporary client will leave the channel and disconnect.";
        EventReliability.Raise(CancelRequested, "Join Message Scan cancel subscriber");
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
