/*
 * Shows short-lived toast windows stacked upward from the bottom-right of the work area, with at
 * most six open at once. A static list holds the open toasts in the order they were created. Each
 * toast closes after six seconds, on a click or from its close button. When one closes, it removes
 * itself from the list and every remaining toast recomputes its position.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace TorreTia.App.Views;

public partial class ToastNotificationWindow : Window
{
    private const int MaxActiveToasts = 6;
    private static readonly List<ToastNotificationWindow> _active = [];
    private readonly DispatcherTimer _dismissTimer;
    private readonly Action? _onClick;

    private ToastNotificationWindow(string title, string preview, Action? onClick)
    {
        InitializeComponent();
        _onClick = onClick;
        TitleText.Text   = title;
        PreviewText.Text = preview;

        _dismissTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        _dismissTimer.Tick += DismissTimer_Tick;
        Loaded += (_, _) => Reposition();
        Closed += (_, _) =>
        {
            _dismissTimer.Stop();
            _dismissTimer.Tick -= DismissTimer_Tick;
            _active.Remove(this);
            RepositionAll();
        };
    }

    public static void Show(string title, string preview, Action? onClick = null)
    {
        // Closes the oldest toasts first; if Close throws, the toast is dropped from the list
        // directly so the loop still ends.
        while (_active.Count >= MaxActiveToasts)
        {
            var toast = _active[0];
            try { toast.Close(); }
            catch { _active.RemoveAt(0); }
        }

        var window = new ToastNotificationWindow(title, preview, onClick);
        _active.Add(window);
        window.Show();
        window._dismissTimer.Start();
    }

    private void Reposition()
    {
        var area   = SystemParameters.WorkArea;
        // The offset is the height of every earlier toast plus 8 spacing each, so two earlier
        // 80-high toasts lift this one by 176.
        var offset = _active.TakeWhile(t => t != this).Sum(t => t.ActualHeight + 8);
        Left = area.Right  - Width  - 16;
        Top  = area.Bottom - Height - 16 - offset;
    }

    private static void RepositionAll()
    {
        foreach (var toast in _active) toast.Reposition();
    }

    private void DismissTimer_Tick(object? sender, EventArgs e)
    {
        _dismissTimer.Stop();
        Close();
    }

    private void Window_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        try
        {
            // An exception from the click action is logged, and the toast closes either way.
            _onClick?.Invoke();
        }
        catch (Exception ex)
        {
            Services.ErrorLogService.Write("Toast notification activation", ex);
        }
        finally
        {
            Close();
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
