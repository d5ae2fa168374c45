/*
 * Prompts for a single text value. The caller supplies the title, prompt, initial text and confirm
 * label, and chooses whether empty input and several lines are allowed. On confirm the trimmed
 * text goes into ResultName and DialogResult becomes true.
 */
using System.Windows;
using System.Windows.Input;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

public partial class RenameGroupWindow : Window
{
    /// <summary>
    /// When this is false, input that trims to nothing is rejected.
    /// </summary>
    private readonly bool _allowEmpty;
    public string ResultName { get; private set; } = "";

    /// <param name="multiline">Lets the box take several lines; Enter then starts a new line.</param>
    public RenameGroupWindow(string title, string prompt, string initialValue = "", bool allowEmpty = false, string actionText = "Save", bool multiline = false)
    {
        InitializeComponent();
        if (multiline)
        {
            NameBox.AcceptsReturn = true;
            NameBox.TextWrapping = TextWrapping.Wrap;
            NameBox.MinHeight = 80;
        }
        WindowPlacementService.Attach(this, "RenameGroup");
        Title = title;
        PromptText.Text = prompt;
        NameBox.Text = initialValue;
        _allowEmpty = allowEmpty;
        // Blank action text falls back to "Save".
        ConfirmButton.Content = string.IsNullOrWhiteSpace(actionText) ? "Save" : actionText;
        // Focus and selection wait for Loaded, so typing replaces the initial value.
        Loaded += (_, _) =>
        {
            NameBox.Focus();
            NameBox.SelectAll();
        };
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        if (!_allowEmpty && name.Length == 0)
        {
            // The prompt is reused without trailing colons, so "Group name:" gives "Group name
            // can't be empty.".
            MessageBox.Show(this, PromptText.Text.TrimEnd(':') + " can't be empty.", "TorreTia",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        ResultName = name;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void NameBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter confirms only in single-line mode; in multiline mode AcceptsReturn is set, so
        // Enter inserts a newline.
        if (e.Key == Key.Enter && !NameBox.AcceptsReturn)
            Ok_Click(sender, e);
    }
}
