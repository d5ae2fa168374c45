/*
 * Asks for a password in a modal dialog. The caller checks for a true dialog result and then reads
 * PasswordValue, which is assigned only after Confirm passes the empty check, so a cancelled
 * prompt leaves it an empty string.
 */
using System.Windows;
using System.Windows.Threading;

namespace TorreTia.App.Views;

public partial class PasswordPromptWindow : Window
{
    private readonly bool _allowEmpty;

    public PasswordPromptWindow(string title, string prompt, bool allowEmpty = false, string actionText = "Continue")
    {
        InitializeComponent();
        Services.WindowPlacementService.Attach(this, "PasswordPrompt");
        Title = title;
        PromptText.Text = prompt;
        _allowEmpty = allowEmpty;
        // A blank or whitespace actionText falls back to "Continue", so the default button always
        // has a label.
        ConfirmButton.Content = string.IsNullOrWhiteSpace(actionText) ? "Continue" : actionText;
        // Focus moves once the window has loaded, so the user can type straight into the password
        // box.
        Loaded += (_, _) => PasswordBox.Focus();
    }

    public string PasswordValue { get; private set; } = "";

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // IsNullOrEmpty lets a whitespace-only password through even when empty input is
        // disallowed.
        if (!_allowEmpty && string.IsNullOrEmpty(PasswordBox.Password))
        {
            MessageBox.Show(this, "Password can't be empty.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        PasswordValue = PasswordBox.Password;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
