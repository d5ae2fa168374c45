using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;

namespace TorreTia.App.Services;

/// <summary>
/// Remembers the size and position of the utility windows by key (window-placements.json in the
/// profile root). A window attached before it is shown opens where it last closed, kept on the
/// visible desktop; the main window keeps its own placement in the settings.
/// </summary>
public static class WindowPlacementService
{
    private static readonly object Gate = new();
    private static Dictionary<string, Placement>? _placements;

    private static string FilePath => Path.Combine(AppProfilePaths.RootPath, "window-placements.json");

    /// <summary>Saved bounds of one window, in device-independent pixels.</summary>
    private sealed record Placement(double Left, double Top, double Width, double Height, bool Maximized);

    /// <summary>Restores the saved placement for <paramref name="key"/> and saves it again on close.</summary>
    public static void Attach(Window window, string key)
    {
        if (window is null || string.IsNullOrWhiteSpace(key))
            return;

        Placement? saved;
        lock (Gate)
            Load().TryGetValue(key, out saved);
        if (saved is not null)
            Restore(window, saved);

        window.Closing += (_, _) => Capture(window, key);
    }

    /// <summary>Forgets every saved placement. Returns false when the file could not be removed.</summary>
    public static bool ResetAll()
    {
        lock (Gate)
        {
            try
            {
                _placements = new Dictionary<string, Placement>(StringComparer.OrdinalIgnoreCase);
                if (File.Exists(FilePath))
                    File.Delete(FilePath);
                return true;
            }
            catch (Exception ex)
            {
                ErrorLogService.Write("Window layouts reset", ex);
                return false;
            }
        }
    }

    private static void Restore(Window window, Placement saved)
    {
        bool resizable = window.ResizeMode is ResizeMode.CanResize or ResizeMode.CanResizeWithGrip
            && window.SizeToContent == SizeToContent.Manual;

        double screenLeft = SystemParameters.VirtualScreenLeft;
        double screenTop = SystemParameters.VirtualScreenTop;
        double screenWidth = SystemParameters.VirtualScreenWidth;
        double screenHeight = SystemParameters.VirtualScreenHeight;

        double width = window.Width;
        double height = window.Height;
        if (resizable && saved.Width >= 100 && saved.Height >= 60)
        {
            width = Math.Min(saved.Width, screenWidth);
            height = Math.Min(saved.Height, screenHeight);
            window.Width = width;
            window.Height = height;
        }

        // At least 120 pixels of the window stay on the desktop, and its title bar stays below the
        // top edge, so a monitor that went away can't leave the window out of reach.
        double visibleWidth = double.IsNaN(width) ? 120 : width;
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = Math.Clamp(saved.Left, screenLeft - visibleWidth + 120, screenLeft + screenWidth - 120);
        window.Top = Math.Clamp(saved.Top, screenTop, screenTop + screenHeight - 80);

        if (saved.Maximized && resizable)
            window.Loaded += (_, _) => window.WindowState = WindowState.Maximized;
    }

    private static void Capture(Window window, string key)
    {
        try
        {
            // Minimized and maximized windows report their normal bounds through RestoreBounds.
            var bounds = window.WindowState == WindowState.Normal
                ? new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight)
                : window.RestoreBounds;
            if (bounds.IsEmpty || double.IsNaN(bounds.Left) || double.IsNaN(bounds.Top) || bounds.Width <= 0 || bounds.Height <= 0)
                return;

            lock (Gate)
            {
                var placements = Load();
                placements[key] = new Placement(bounds.Left, bounds.Top, bounds.Width, bounds.Height,
                    window.WindowState == WindowState.Maximized);
                Directory.CreateDirectory(AppProfilePaths.RootPath);
                var temp = FilePath + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(placements, new JsonSerializerOptions { WriteIndented = true }));
                File.Move(temp, FilePath, overwrite: true);
            }
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Window placement save: " + key, ex);
        }
    }

    private static Dictionary<string, Placement> Load()
    {
        if (_placements is not null)
            return _placements;

        _placements = new Dictionary<string, Placement>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(FilePath))
            {
                var stored = JsonSerializer.Deserialize<Dictionary<string, Placement>>(File.ReadAllText(FilePath));
                if (stored is not null)
                    foreach (var pair in stored)
                        _placements[pair.Key] = pair.Value;
            }
        }
        catch (Exception ex)
        {
            // A damaged file only loses the remembered layouts.
            ErrorLogService.Write("Window placement load", ex);
        }
        return _placements;
    }
}
