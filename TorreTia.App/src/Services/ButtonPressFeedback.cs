using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace TorreTia.App.Services;

/// <summary>
/// Gives every button in the program a brief pressed look: while the left mouse button is held on
/// it, the button shrinks slightly about its centre.
/// </summary>
public static class ButtonPressFeedback
{
    private static bool _installed;
    private static readonly ScaleTransform Pressed = CreatePressed();

    /// <summary>Registers the class handlers once for all ButtonBase controls.</summary>
    public static void Install()
    {
        if (_installed) return;
        _installed = true;

        EventManager.RegisterClassHandler(typeof(ButtonBase), UIElement.PreviewMouseLeftButtonDownEvent,
            new MouseButtonEventHandler((sender, _) => Press(sender as ButtonBase)), handledEventsToo: true);
        EventManager.RegisterClassHandler(typeof(ButtonBase), UIElement.PreviewMouseLeftButtonUpEvent,
            new MouseButtonEventHandler((sender, _) => Release(sender as ButtonBase)), handledEventsToo: true);
        EventManager.RegisterClassHandler(typeof(ButtonBase), UIElement.MouseLeaveEvent,
            new MouseEventHandler((sender, _) => Release(sender as ButtonBase)), handledEventsToo: true);
        EventManager.RegisterClassHandler(typeof(ButtonBase), UIElement.LostMouseCaptureEvent,
            new MouseEventHandler((sender, _) => Release(sender as ButtonBase)), handledEventsToo: true);
    }

    private static ScaleTransform CreatePressed()
    {
        var scale = new ScaleTransform(0.96, 0.96);
        scale.Freeze();
        return scale;
    }

    private static void Press(ButtonBase? button)
    {
        // A button that already carries its own transform keeps it.
        if (button is null || !button.IsEnabled || (button.RenderTransform is not null && button.RenderTransform != Transform.Identity))
            return;
        button.RenderTransformOrigin = new Point(0.5, 0.5);
        button.RenderTransform = Pressed;
    }

    private static void Release(ButtonBase? button)
    {
        // Clearing the local values hands the button back to its style.
        if (button is not null && ReferenceEquals(button.RenderTransform, Pressed))
        {
            button.ClearValue(UIElement.RenderTransformProperty);
            button.ClearValue(UIElement.RenderTransformOriginProperty);
        }
    }
}
