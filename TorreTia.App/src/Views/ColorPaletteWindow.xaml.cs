/*
 * Lets the user pick a colour from fixed swatches or by typing it, with both routes writing the
 * same text box. Each text change re-parses the box into the preview; only the Use button
 * validates again, commits the text to SelectedColor and sets DialogResult.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

public partial class ColorPaletteWindow : Window
{
    private static readonly string[] Palette =
    {
        "#000000", "#202020", "#404040", "#606060", "#808080", "#A0A0A0", "#C0C0C0", "#FFFFFF",
        "#7F1D1D", "#B91C1C", "#EF4444", "#F97316", "#F59E0B", "#EAB308", "#84CC16", "#22C55E",
        "#15803D", "#0F766E", "#14B8A6", "#06B6D4", "#0284C7", "#2563EB", "#1D4ED8", "#4F46E5",
        "#6D28D9", "#7C3AED", "#9333EA", "#C026D3", "#DB2777", "#E11D48", "#F5E8C8", "#EAD7A0",
        "#D8F3DC", "#B7E4C7", "#95D5B2", "#74C69D", "#52B788", "#40916C", "#2D6A4F", "#1B4332"
    };

    /// <summary>
    /// Until Use succeeds this holds the trimmed initial value, unchecked; cancelling leaves it
    /// unchanged, so read it only after a true dialog result.
    /// </summary>
    public string? SelectedColor { get; private set; }

    public ColorPaletteWindow(string initialColor)
    {
        InitializeComponent();
        WindowPlacementService.Attach(this, "ColorPalette");
        // Blank input falls back to "#FFFFFF".
        SelectedColor = string.IsNullOrWhiteSpace(initialColor) ? "#FFFFFF" : initialColor.Trim();
        HexBox.Text = SelectedColor;

        foreach (var color in Palette)
        {
            var button = new Button
            {
                Width = 46,
                Height = 38,
                Margin = new Thickness(3),
                Padding = new Thickness(0),
                Tag = color,
                ToolTip = color,
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)),
                BorderBrush = SystemColors.ControlDarkBrush,
                BorderThickness = new Thickness(1)
            };
            button.Click += Palette_Click;
            PalettePanel.Children.Add(button);
        }

        RefreshPreview();
    }

    private void Palette_Click(object sender, RoutedEventArgs e)
    {
        // Only writes the box; TextChanged redraws the preview, and nothing is committed until
        // Use.
        if (sender is Button { Tag: string value })
            HexBox.Text = value;
    }

    private void HexBox_TextChanged(object sender, TextChangedEventArgs e) => RefreshPreview();

    private void RefreshPreview()
    {
        // Skips work while named elements are still null, as when text changes during
        // InitializeComponent.
        if (PreviewBorder is null || ValidationText is null || HexBox is null)
            return;

        try
        {
            // Any conversion or cast failure lands in the catch, which blanks the preview; named
            // colours also parse here.
            var color = (Color)ColorConverter.ConvertFromString(HexBox.Text.Trim());
            PreviewBorder.Background = new SolidColorBrush(color);
            ValidationText.Text = string.Empty;
        }
        catch
        {
            PreviewBorder.Background = Brushes.Transparent;
            ValidationText.Text = "Enter a valid #RRGGBB or #AARRGGBB colour.";
        }
    }

    private void Use_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Parses again instead of trusting the preview; the trimmed text is stored as typed,
            // not normalised.
            _ = (Color)ColorConverter.ConvertFromString(HexBox.Text.Trim());
            SelectedColor = HexBox.Text.Trim();
            DialogResult = true;
        }
        catch
        {
            ValidationText.Text = "Enter a valid #RRGGBB or #AARRGGBB colour.";
        }
    }
}
