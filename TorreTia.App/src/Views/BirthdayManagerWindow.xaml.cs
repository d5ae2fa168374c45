/*
 * Lets the user look up, save, remove and post a nick's birthday through BirthdayService, which
 * holds the saved entries, from a window tied to one network and one conversation buffer. The
 * network's live session generation is captured when the window opens. Posting is refused unless
 * that session is still current, the buffer is not retired and the network still lists it. If
 * either the network or the buffer raises Retired, the window closes itself. Window_Closed sets
 * _isClosed and removes the handlers, and every step that runs after an await or a queued call
 * checks that flag before touching controls.
 */
using System.Windows;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;

namespace TorreTia.App.Views;

/// <summary>
/// A small window for managing the shared local birthday database. Posting is turned on only after
/// the nick already has a saved birthday, so someone cannot accidentally make a birthday up.
/// </summary>
public partial class BirthdayManagerWindow : Window
{
    private readonly MainViewModel _viewModel;
    private readonly NetworkViewModel _network;
    private readonly BufferViewModel _buffer;
    /// <summary>
    /// Fixed at construction, so a window opened before a reconnect can never post into the session
    /// that replaced it.
    /// </summary>
    private readonly long _windowSessionGeneration;
    /// <summary>
    /// Set only in Window_Closed; the retire handlers and the code after the post's await read it
    /// so they leave a closed window alone.
    /// </summary>
    private bool _isClosed;
    /// <summary>
    /// Stops a second click from starting another post while the first awaited command is still
    /// running.
    /// </summary>
    private bool _postInProgress;

    public BirthdayManagerWindow(MainViewModel viewModel, NetworkViewModel network, BufferViewModel buffer, string? initialNick = null)
    {
        InitializeComponent();
        WindowPlacementService.Attach(this, "BirthdayManager");
        _viewModel = viewModel;
        _network = network;
        _buffer = buffer;
        _windowSessionGeneration = network.CaptureLiveSessionGeneration();

        if (!string.IsNullOrWhiteSpace(initialNick))
            NickBox.Text = initialNick.Trim();

        NickBox.Focus();
        NickBox.SelectAll();
        UpdateButtons();

        _network.Retired += Network_Retired;
        _buffer.Retired += Buffer_Retired;
        Closed += Window_Closed;
    }

    private void Network_Retired(object? sender, EventArgs e)
    {
        if (_isClosed) return;
        // Close is queued through the dispatcher instead of being called here, and the flag is
        // checked again inside because the window may close between queuing and running.
        _ = Dispatcher.BeginInvoke(() =>
        {
            if (!_isClosed) Close();
        });
    }

    private void Buffer_Retired(object? sender, EventArgs e)
    {
        if (_isClosed) return;
        _ = Dispatcher.BeginInvoke(() =>
        {
            if (!_isClosed) Close();
        });
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        _isClosed = true;
        _network.Retired -= Network_Retired;
        _buffer.Retired -= Buffer_Retired;
        Closed -= Window_Closed;
    }

    private void Input_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Any edit to either box disables Post and Remove until Lookup or Save confirms a saved
        // entry again, so they never act on text that differs from the nick that was checked.
        PostButton.IsEnabled = false;
        RemoveButton.IsEnabled = false;
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        if (!IsLoaded && NickBox == null) return;
        var hasNick = !string.IsNullOrWhiteSpace(NickBox.Text);
        LookupButton.IsEnabled = hasNick;
        SaveButton.IsEnabled = hasNick && !string.IsNullOrWhiteSpace(BirthdayBox.Text);
    }

    private void Lookup_Click(object sender, RoutedEventArgs e)
    {
        var nick = NickBox.Text.Trim();
        if (nick.Length == 0) return;

        if (BirthdayService.TryGet(nick, out var entry))
        {
            // Shown zero-padded as MM-DD; for example, month 3 and day 7 appear as "03-07".
            BirthdayBox.Text = $"{entry.Month:00}-{entry.Day:00}";
            StatusText.Text = BirthdayService.Describe(entry, DateTime.Now) + "\nSaved locally in TorreTia.";
            PostButton.IsEnabled = true;
            RemoveButton.IsEnabled = true;
        }
        else
        {
            BirthdayBox.Clear();
            StatusText.Text = $"No birthday is saved for {nick}. Enter their birthday above, then click Save birthday to add it to TorreTia's local birthday database.";
            PostButton.IsEnabled = false;
            RemoveButton.IsEnabled = false;
            BirthdayBox.Focus();
        }
        UpdateButtons();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var nick = NickBox.Text.Trim();
        var birthdayText = BirthdayBox.Text.Trim();
        if (nick.Length == 0)
        {
            StatusText.Text = "Enter a nick first.";
            NickBox.Focus();
            return;
        }

        if (!BirthdayService.TryParseDate(birthdayText, out var month, out var day))
        {
            StatusText.Text = "That birthday was not recognised. Use MM-DD, DD/MM, or YYYY-MM-DD.";
            BirthdayBox.Focus();
            BirthdayBox.SelectAll();
            return;
        }

        if (!BirthdayService.AddOrUpdate(nick, month, day))
        {
            StatusText.Text = "TorreTia could not save that birthday. The previous birthday information was kept.";
            return;
        }

        // Reads the entry back after saving so the status line describes what the service now
        // holds; the bool result is not checked here.
        BirthdayService.TryGet(nick, out var saved);
        BirthdayBox.Text = $"{month:00}-{day:00}";
        StatusText.Text = $"Saved {nick}'s birthday locally.\n" + BirthdayService.Describe(saved, DateTime.Now);
        PostButton.IsEnabled = true;
        RemoveButton.IsEnabled = true;
        UpdateButtons();
    }

    private async void Post_Click(object sender, RoutedEventArgs e)
    {
        if (_postInProgress) return;

        var nick = NickBox.Text.Trim();
        if (!BirthdayService.TryGet(nick, out var entry))
        {
            StatusText.Text = $"No birthday is saved for {nick}. Enter a birthday and save it first.";
            PostButton.IsEnabled = false;
            RemoveButton.IsEnabled = false;
            return;
        }

        // The same three conditions are checked again in finally before Post is re-enabled.
        if (!_network.IsLiveSessionCurrent(_windowSessionGeneration)
            || _buffer.IsRetired
            || !_network.Buffers.Contains(_buffer))
        {
            StatusText.Text = "Reconnect and reopen this conversation before posting the birthday message.";
            return;
        }

        _postInProgress = true;
        PostButton.IsEnabled = false;
        try
        {
            // Runs the text as though it were typed into the conversation named by the buffer; for
            // the nick "ana" the input is "/birthday ana".
            await _viewModel.ExecuteScheduledInputAsync(_network, _buffer.Name, "/birthday " + nick);
            // The session or buffer may have changed during the await, so the result message is
            // chosen only after checking again.
            if (!_isClosed && !_buffer.IsRetired && _network.IsLiveSessionCurrent(_windowSessionGeneration))
                StatusText.Text = BirthdayService.Describe(entry, DateTime.Now) + "\nPosted to the current conversation.";
            else if (!_isClosed)
                StatusText.Text = "The IRC connection changed while posting. Reopen Birthday Manager from the current conversation before posting again.";
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Birthday Manager post", ex);
            if (!_isClosed) StatusText.Text = "The birthday message could not be posted.";
        }
        finally
        {
            _postInProgress = false;
            // Only Post is reset here. It comes back only if the nick now in the box has a saved
            // birthday and the network session and buffer are still valid.
            if (!_isClosed)
                PostButton.IsEnabled = BirthdayService.TryGet(NickBox.Text.Trim(), out _)
                    && _network.IsLiveSessionCurrent(_windowSessionGeneration)
                    && !_buffer.IsRetired
                    && _network.Buffers.Contains(_buffer);
        }
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        var nick = NickBox.Text.Trim();
        if (nick.Length == 0) return;
        if (!BirthdayService.TryGet(nick, out _))
        {
            StatusText.Text = $"No saved birthday was found for {nick}.";
            return;
        }

        var result = MessageBox.Show(this, $"Remove the saved birthday for {nick}?", "Birthday Manager",
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        // Any answer other than Yes leaves the saved entry in place.
        if (result != MessageBoxResult.Yes) return;

        if (!BirthdayService.Remove(nick))
        {
            StatusText.Text = $"TorreTia could not remove {nick}'s birthday, so it was kept.";
            return;
        }
        BirthdayBox.Clear();
        StatusText.Text = $"Removed the saved birthday for {nick}.";
        PostButton.IsEnabled = false;
        RemoveButton.IsEnabled = false;
        UpdateButtons();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
