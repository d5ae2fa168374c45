/*
 * Builds a code-only WPF window that starts, reconfigures and stops the local Web Companion, and
 * shows its loopback address and current access token. All state lives elsewhere and is reached
 * only through the five delegates given to the constructor. Three of them read the running flag,
 * the token and the messaging setting, and the other two enable or disable the companion. Every
 * button handler calls one of those callbacks and then RefreshState, which reads the getters
 * again. That way the labels, the token text and which buttons are enabled follow the real state
 * rather than what the window last asked for.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

/// <summary>
/// Turns the local Web Companion on and off and shows what a browser on this PC needs to reach
/// it: the loopback address and the access token. The state lives in the main window; this window
/// only reads it through the getters and changes it through the enable/disable callbacks.
/// </summary>
public sealed class WebCompanionManagerWindow : Window
{
    /// <summary>The loopback address WebCompanionLoopbackService listens on.</summary>
    private const string Address = "http://127.0.0.1:17880/";

    private readonly Func<bool> _isRunning;
    private readonly Func<string?> _token;
    private readonly Func<bool> _messaging;
    /// <summary>
    /// Takes (messaging allowed, rotate token) and returns whether the companion actually started;
    /// Enable turns that result into the status text.
    /// </summary>
    private readonly Func<bool, bool, bool> _enable;
    private readonly Action _disable;
    private readonly TextBlock _state = new() { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) };
    private readonly TextBox _addressBox = new() { IsReadOnly = true, Text = Address, Margin = new Thickness(0, 0, 0, 8) };
    /// <summary>
    /// Read-only so the token can be selected but not edited; RefreshState blanks it whenever the
    /// companion is stopped.
    /// </summary>
    private readonly TextBox _tokenBox = new() { IsReadOnly = true, Margin = new Thickness(0, 0, 0, 8) };
    private readonly CheckBox _messagingBox = new() { Content = "Allow sending messages from the browser", Margin = new Thickness(0, 0, 0, 12) };
    /// <summary>
    /// Its caption comes from RefreshState: Start when stopped, Apply when running, because the
    /// same click sends the messaging choice again to a running companion.
    /// </summary>
    private readonly Button _start = new() { MinWidth = 90, Margin = new Thickness(0, 0, 8, 0) };
    private readonly Button _newToken = new() { Content = "New token", MinWidth = 90, Margin = new Thickness(0, 0, 8, 0) };
    private readonly Button _stop = new() { Content = "Stop", MinWidth = 80, Margin = new Thickness(0, 0, 8, 0) };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

    public WebCompanionManagerWindow(Func<bool> isRunning, Func<string?> token, Func<bool> messaging, Func<bool, bool, bool> enable, Action disable)
    {
        _isRunning = isRunning;
        _token = token;
        _messaging = messaging;
        _enable = enable;
        _disable = disable;
        CodeBuiltWindow.PromptFrame(this, "Web Companion", 520);

        var root = new StackPanel { Margin = new Thickness(14) };
        root.Children.Add(new TextBlock
        {
            Text = "The Web Companion shows your conversations in a browser on this PC only. Open the address below and paste the token when asked.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10),
        });
        root.Children.Add(_state);
        root.Children.Add(new TextBlock { Text = "Address" });
        root.Children.Add(_addressBox);
        root.Children.Add(new TextBlock { Text = "Access token" });
        root.Children.Add(_tokenBox);
        root.Children.Add(_messagingBox);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        var copy = new Button { Content = "Copy token", MinWidth = 90, Margin = new Thickness(0, 0, 8, 0) };
        var close = new Button { Content = "Close", MinWidth = 80, IsCancel = true };
        buttons.Children.Add(_start);
        buttons.Children.Add(_newToken);
        buttons.Children.Add(_stop);
        buttons.Children.Add(copy);
        buttons.Children.Add(close);
        root.Children.Add(buttons);
        root.Children.Add(_status);
        Content = root;

        // Start (or apply a changed messaging choice) keeps the token; New token replaces it, so
        // any browser holding the old one is shut out.
        _start.Click += (_, _) => Enable(rotateToken: false);
        _newToken.Click += (_, _) => Enable(rotateToken: true);
        _stop.Click += (_, _) =>
        {
            _disable();
            _status.Text = "Web Companion stopped.";
            RefreshState();
        };
        copy.Click += (_, _) =>
        {
            // While stopped the box is empty, so Copy does nothing then.
            if (string.IsNullOrEmpty(_tokenBox.Text)) return;
            try
            {
                // Another process can hold the clipboard open, in which case WPF throws
                // ExternalException (COMException derives from it); the message is shown instead
                // of the click failing.
                Clipboard.SetText(_tokenBox.Text);
                _status.Text = "Token copied.";
            }
            catch (System.Runtime.InteropServices.ExternalException ex)
            {
                _status.Text = "Could not copy the token: " + ex.Message;
            }
        };
        close.Click += (_, _) => Close();
        // The checkbox is seeded only here; RefreshState never touches it, so a change not yet
        // applied survives Stop and Start until it is sent.
        _messagingBox.IsChecked = _messaging();
        WindowPlacementService.Attach(this, "WebCompanionManager");
        RefreshState();
    }

    private void Enable(bool rotateToken)
    {
        // IsChecked is a nullable bool, so comparing with true treats the indeterminate null state
        // as not allowed.
        bool started = _enable(_messagingBox.IsChecked == true, rotateToken);
        _status.Text = started
            ? "Web Companion is running."
            : "The Web Companion could not start. Another program may be using port 17880.";
        RefreshState();
    }

    private void RefreshState()
    {
        // The running flag is read once, so the state label, the token and both buttons are all
        // derived from the same reading.
        bool running = _isRunning();
        _state.Text = running
            ? (_messaging() ? "Running - browser may send messages" : "Running - read only")
            : "Stopped";
        // When stopped, the token is hidden even if the getter still holds one; when running, a
        // null token shows as empty text.
        _tokenBox.Text = running ? _token() ?? "" : "";
        _start.Content = running ? "Apply" : "Start";
        // New token and Stop only act on a running companion; Start stays enabled in both states.
        _newToken.IsEnabled = running;
        _stop.IsEnabled = running;
    }
}
