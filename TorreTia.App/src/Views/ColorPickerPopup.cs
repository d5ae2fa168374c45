/*
 * Builds a throwaway popup of swatches under an anchor element and reports the chosen palette
 * index, not the colour string, through one of three callbacks. Left-click calls the foreground
 * callback, a right press calls the background one, and the reset button calls onReset; each
 * closes the popup afterwards. Nothing is kept between calls, and the popup also closes when the
 * user clicks outside it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace TorreTia.App.Views;

public static class ColorPickerPopup
{
    // Classic mIRC 16-colour palette indices 0-15. Left-click picks the
    // foreground; right-click picks the background.
    public static readonly string[] Palette =
    {
        "#FFFFFF", "#000000", "#00007F", "#009300", "#FF0000", "#7F0000",
        "#9C009C", "#FC7F00", "#FFFF00", "#00FC00", "#009393", "#00FFFF",
        "#0000FC", "#FF00FF", "#7F7F7F", "#D2D2D2"
    };

    public static void Show(UIElement anchor, Action<int> onForegroundChosen,
        Action<int> onBackgroundChosen, Action onReset)
    {
        var popup = new Popup
        {
            PlacementTarget = anchor,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true
        };

        var border = new Border
        {
            Background = Brushes.Black,
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(6)
        };

        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = "Left-click: text color   ·   Right-click: background",
            Foreground = Brushes.LightGray,
            FontSize = 10,
            Margin = new Thickness(2, 0, 2, 4)
        });

        // Eight columns by two rows gives sixteen cells, one per palette entry.
        var grid = new UniformGrid { Columns = 8, Rows = 2 };
        for (int i = 0; i < Palette.Length; i++)
        {
            // Copies the loop counter so each handler keeps its own index; capturing i directly
            // would give every swatch the final value, 16.
            int idx = i;
            var swatch = new Button
            {
                Width = 22,
                Height = 22,
                Margin = new Thickness(2),
                Background = (Brush)new BrushConverter().ConvertFromString(Palette[i])!,
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                ToolTip = $"Color {i} - left-click for text color, right-click for background"
            };
            swatch.Click += (_, _) => { onForegroundChosen(idx); popup.IsOpen = false; };
            swatch.PreviewMouseRightButtonDown += (_, e) =>
            {
                // Marks the press handled at the preview stage so it is not routed further to the
                // button.
                e.Handled = true;
                onBackgroundChosen(idx);
                popup.IsOpen = false;
            };
            grid.Children.Add(swatch);
        }
        panel.Children.Add(grid);

        var reset = new Button { Content = "Reset to default color", Margin = new Thickness(0, 6, 0, 0) };
        reset.Click += (_, _) => { onReset(); popup.IsOpen = false; };
        panel.Children.Add(reset);

        border.Child = panel;
        popup.Child = border;
        // Opened last, after all content is attached.
        popup.IsOpen = true;
    }
}
