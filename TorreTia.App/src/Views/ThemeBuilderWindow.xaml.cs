/*
 * Edits a theme in this window and previews every valid edit live through the theme manager
 * without persisting it; only Apply/Save persists. The constructor records a restore point (the
 * current theme plus the message font settings) and loads that theme into the fields. It then
 * stores a signature of all field values as the saved baseline, and the title gains an asterisk
 * whenever the current signature differs from it. Edits go through TryBuildTheme, which validates
 * the fields and builds a custom theme, then to Apply with persist false. A close that isn't
 * cancelled puts back the restored font settings and reapplies the restore theme, asking first if
 * there are unsaved changes.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

public partial class ThemeBuilderWindow : Window
{
    private readonly ThemeManager _themeManager;
    private Theme _restoreTheme;
    private string _restoreFontFamily;
    private double _restoreFontSize;
    /// <summary>
    /// Starts true so change events raised while the constructor fills the lists and fields don't
    /// preview anything; LoadThemeIntoEditor clears it in its finally.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Set once a close goes ahead, so a later Closing pass skips the discard prompt.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Null until the constructor records the baseline; while it is null, HasUnsavedChanges returns
    /// false and the title is left alone.
    /// </summary>
    private string? _savedEditorSignature;

    public ThemeBuilderWindow(ThemeManager themeManager)
    {
        InitializeComponent();
        WindowPlacementService.Attach(this, "ThemeBuilder");

        _themeManager      = themeManager;
        // Taken before any preview is applied, so Reset and closing return to the theme that was
        // active when the window opened.
        _restoreTheme      = ThemeFileService.Clone(themeManager.Current);
        _restoreFontFamily = AppSettings.Instance.MessageFontFamily;
        _restoreFontSize   = AppSettings.Instance.MessageFontSize;

        BaseThemeBox.ItemsSource = Theme.BuiltIn.Select(t => t.Name).ToList();
        // Names are deduplicated and sorted case-insensitively, so families that differ only in
        // case appear once.
        FontBox.ItemsSource      = Fonts.SystemFontFamilies.Select(f => f.Source)
                                        .Distinct(StringComparer.OrdinalIgnoreCase)
                                        .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                                        .ToList();

        LoadThemeIntoEditor(themeManager.Current);
        // Recorded after the initial load so the freshly loaded values count as unchanged.
        _savedEditorSignature = GetEditorSignature();
        UpdateDirtyIndicator();
        Closing += OnClosing;
    }

    private void BaseThemeBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Ignores the selection that LoadThemeIntoEditor sets while _loading is true, and any item
        // that isn't a string; choosing a base theme replaces every field, including the name.
        if (_loading || BaseThemeBox.SelectedItem is not string name) return;

        var theme = Theme.Named(name);
        if (theme == null) return;

        LoadThemeIntoEditor(theme);
    }

    private void LoadThemeIntoEditor(Theme theme, bool preserveName = false)
    {
        _loading = true;
        try
        {
            // A built-in theme's name gets " Custom" added, so "Night" loads as "Night Custom";
            // custom themes keep their name.
            if (!preserveName) ThemeNameBox.Text = theme.IsCustom ? theme.Name : theme.Name + " Custom";
            BackgroundBox.Text      = theme.Background;
            PanelBox.Text           = theme.PanelBackground;
            ForegroundBox.Text      = theme.Foreground;
            AccentBox.Text          = theme.Accent;
            MutedBox.Text           = theme.MutedForeground;
            UnreadBox.Text          = theme.UnreadColor;
            MentionBox.Text         = theme.MentionColor;
            InputBox.Text           = theme.InputBackground;
            BackgroundImageBox.Text = theme.BackgroundImage ?? string.Empty;
            // An imported dim of 0.9 is shown as 0.75.
            DimSlider.Value         = Math.Clamp(theme.BackgroundDimOpacity, 0, .75);
            // Themes without their own font fall back to the current app font settings.
            FontBox.Text            = theme.MessageFontFamily ?? AppSettings.Instance.MessageFontFamily;
            FontSizeSlider.Value    = theme.MessageFontSize ?? AppSettings.Instance.MessageFontSize;
            var matchingBase        = Theme.BuiltIn.FirstOrDefault(t =>
                                          string.Equals(t.Name, theme.Name, StringComparison.Ordinal));
            // Chooses the built-in whose name matches exactly (ordinal), otherwise Moss; this is
            // set while _loading is true so the selection handler doesn't reload.
            BaseThemeBox.SelectedItem = matchingBase?.Name ?? Theme.Moss.Name;
        }
        finally { _loading = false; }

        // Runs after _loading is cleared, so the whole load is previewed once rather than once per
        // field.
        UpdateLabels();
        PreviewIfValid();
        UpdateDirtyIndicator();
    }

    /// <summary>
    /// Joins the values with the 0x1F unit separator so adjacent values can't run together, and
    /// formats slider values round-trip ("R") so any slider movement changes the signature.
    /// </summary>
    private string GetEditorSignature()
        => string.Join("\x1F",
            ThemeNameBox.Text,
            BackgroundBox.Text,
            PanelBox.Text,
            ForegroundBox.Text,
            AccentBox.Text,
            MutedBox.Text,
            UnreadBox.Text,
            MentionBox.Text,
            InputBox.Text,
            BackgroundImageBox.Text,
            DimSlider.Value.ToString("R"),
            FontBox.Text,
            FontSizeSlider.Value.ToString("R"));

    private bool HasUnsavedChanges()
        => _savedEditorSignature != null
        && !string.Equals(_savedEditorSignature, GetEditorSignature(), StringComparison.Ordinal);

    private void UpdateDirtyIndicator()
    {
        if (_savedEditorSignature == null) return;
        Title = HasUnsavedChanges()
            ? "Theme Builder - TorreTia *"
            : "Theme Builder - TorreTia";
    }

    /// <summary>
    /// Shared handler for the editor fields' change events; it does nothing during a load.
    /// </summary>
    private void EditorValue_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        UpdateLabels();
        PreviewIfValid();
        UpdateDirtyIndicator();
    }

    private void UpdateLabels()
    {
        // For example, 0.35 shows as 35% and a font size of 13.6 shows as "14 pt".
        if (DimText != null) DimText.Text = DimSlider.Value.ToString("P0");
        if (FontSizeText != null) FontSizeText.Text = FontSizeSlider.Value.ToString("0") + " pt";
    }

    /// <summary>
    /// Invalid input only shows the error and leaves the last applied preview in place; an
    /// exception from Apply is shown as text instead of propagating.
    /// </summary>
    private void PreviewIfValid()
    {
        if (!TryBuildTheme(out var theme, out var error))
        {
            ValidationText.Text = error;
            return;
        }
        ValidationText.Text = string.Empty;
        try { _themeManager.Apply(theme, persist: false); }
        catch (Exception ex) { ValidationText.Text = "Preview failed: " + ex.Message; }
    }

    /// <summary>
    /// Checks run in order: name, then the eight colours in the listed order, then the image. The
    /// first failure sets the message and returns false with theme null.
    /// </summary>
    private bool TryBuildTheme(out Theme? theme, out string error)
    {
        theme = null;
        error = string.Empty;

        var name = ThemeNameBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(name)) { error = "Give the custom theme a name."; return false; }

        foreach (var (label, value) in new[]
        {
            ("Background", BackgroundBox.Text), ("Panels", PanelBox.Text),
            ("Message text", ForegroundBox.Text), ("Accent", AccentBox.Text),
            ("Muted text", MutedBox.Text), ("Unread", UnreadBox.Text),
            ("Mention", MentionBox.Text), ("Input box", InputBox.Text)
        })
        {
            // Any string that WPF's ColorConverter parses passes, including named colours as well
            // as hex.
            try { _ = (Color)ColorConverter.ConvertFromString(value); }
            catch { error = label + " is not a valid colour. Use #RRGGBB or #AARRGGBB."; return false; }
        }

        var image = BackgroundImageBox.Text.Trim();
        // The image is accepted if it is empty, an existing file, or a path starting with
        // "Assets/" (case-insensitive); an "Assets/" path is not checked on disk.
        if (!string.IsNullOrWhiteSpace(image) && !System.IO.File.Exists(image) &&
            !image.StartsWith("Assets/", StringComparison.OrdinalIgnoreCase))
        {
            error = "The selected background image no longer exists.";
            return false;
        }

        var font = FontBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(font)) font = AppSettings.Instance.MessageFontFamily;

        // All colour values are trimmed, an empty image becomes null, and the result is always
        // marked custom.
        theme = new Theme
        {
            Name = name,
            Background = BackgroundBox.Text.Trim(),
            PanelBackground = PanelBox.Text.Trim(),
            Foreground = ForegroundBox.Text.Trim(),
            Accent = AccentBox.Text.Trim(),
            MutedForeground = MutedBox.Text.Trim(),
            UnreadColor = UnreadBox.Text.Trim(),
            MentionColor = MentionBox.Text.Trim(),
            InputBackground = InputBox.Text.Trim(),
            BackgroundImage = string.IsNullOrWhiteSpace(image) ? null : image,
            BackgroundDimOpacity = DimSlider.Value,
            MessageFontFamily = font,
            MessageFontSize = FontSizeSlider.Value,
            IsCustom = true
        };
        return true;
    }

    private void Palette_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag holds the name of the text box it edits, and FindName resolves it;
        // buttons without a string Tag, or a Tag that names no text box, are ignored.
        if (sender is not System.Windows.Controls.Button { Tag: string target }) return;
        if (FindName(target) is not System.Windows.Controls.TextBox box) return;

        var palette = new ColorPaletteWindow(box.Text) { Owner = this };
        if (palette.ShowDialog() == true) box.Text = palette.SelectedColor;
    }

    private void ChooseImage_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose theme background image",
            Filter = "Image files|*.png;*.jpg;*.jpeg;*.webp;*.bmp|All files|*.*"
        };
        if (dialog.ShowDialog(this) != true) return;
        BackgroundImageBox.Text = dialog.FileName;
        // Previewed and flagged here straight after the path changes.
        PreviewIfValid();
        UpdateDirtyIndicator();
    }

    private void ClearImage_Click(object sender, RoutedEventArgs e)
    {
        BackgroundImageBox.Text = string.Empty;
        PreviewIfValid();
        UpdateDirtyIndicator();
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Import TorreTia theme",
            Filter = "TorreTia themes|*.mosstheme|All files|*.*"
        };
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            // The saved baseline stays as it is, so an import counts as unsaved unless it matches
            // that baseline.
            var imported = ThemeFileService.Import(dialog.FileName);
            LoadThemeIntoEditor(imported);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not import that theme:\n\n" + ex.Message,
                "Theme Builder", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        if (!TryBuildTheme(out var theme, out var error) || theme == null)
        {
            MessageBox.Show(this, error, "Theme Builder", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Characters that are invalid in file names become '_', so "Dark/Blue" is offered as
        // "Dark_Blue.mosstheme".
        var safeName = string.Concat(theme.Name.Select(ch =>
            Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export TorreTia theme",
            Filter = "TorreTia themes|*.mosstheme",
            DefaultExt = ".mosstheme",
            AddExtension = true,
            FileName = safeName + ".mosstheme"
        };
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            ThemeFileService.Export(dialog.FileName, theme);
            MessageBox.Show(this, "Theme exported successfully.", "Theme Builder",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not export the theme:\n\n" + ex.Message,
                "Theme Builder", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ApplySave_Click(object sender, RoutedEventArgs e)
    {
        if (!TryBuildTheme(out var theme, out var error) || theme == null)
        {
            MessageBox.Show(this, error, "Theme Builder", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // When Apply reports it persisted, the restore point and the baseline move to this
            // theme, so closing keeps it. The font settings are read after Apply. When it reports
            // failure, the baseline stays the same and the asterisk remains.
            if (_themeManager.Apply(theme, persist: true))
            {
                _restoreTheme = ThemeFileService.Clone(theme);
                _restoreFontFamily = AppSettings.Instance.MessageFontFamily;
                _restoreFontSize = AppSettings.Instance.MessageFontSize;
                _savedEditorSignature = GetEditorSignature();
                UpdateDirtyIndicator();
                MessageBox.Show(this, $"'{theme.Name}' is now your saved TorreTia theme.",
                    "Theme Builder", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show(this,
                    $"'{theme.Name}' is active for this session, but TorreTia could not save it. The Theme Builder will keep it marked as unsaved so you can try again.",
                    "Theme Builder", MessageBoxButton.OK, MessageBoxImage.Warning);
                UpdateDirtyIndicator();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not save the theme:\n\n" + ex.Message,
                "Theme Builder", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Reloads the restore point, which is the theme from when the window opened or from the last
    /// successful save; AppSettings fonts are restored only on close.
    /// </summary>
    private void Reset_Click(object sender, RoutedEventArgs e)
        => LoadThemeIntoEditor(_restoreTheme);

    private void Close_Click(object sender, RoutedEventArgs e)
        => Close();

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // A confirmed discard falls through to the restore below; answering No cancels the close.
        if (!_allowClose && HasUnsavedChanges())
        {
            var answer = MessageBox.Show(
                this,
                "Discard the unsaved Theme Builder changes?\n\nThe live preview will return to your last saved theme.",
                "Theme Builder",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (answer != MessageBoxResult.Yes)
            {
                e.Cancel = true;
                return;
            }
        }

        // Runs on every close that isn't cancelled, including after a successful save, when the
        // restore theme is the saved one.
        _allowClose = true;
        AppSettings.Instance.MessageFontFamily = _restoreFontFamily;
        AppSettings.Instance.MessageFontSize = _restoreFontSize;
        _themeManager.Apply(_restoreTheme, persist: false);
    }
}
