/*
 * Applies a colour theme to the WPF application by replacing the shared brush entries in
 * Application.Current.Resources, and stores the choice in small files under the app profile
 * folder. LoadSaved reads the stored choice at startup and calls Apply with persist false. Apply
 * with persist true also writes the choice back, either as a built-in theme name or as a marker
 * plus an exported custom theme file. Apply raises ThemeChanged after the resources are updated.
 * Picture themes get a stretched, optionally dimmed image brush and semi-transparent surfaces, and
 * the built-in Moss theme gets a tiled texture. Secondary text and accent text are chosen by
 * luminance contrast so they stay readable on the theme's own backgrounds.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace TorreTia.App.Services;

public sealed class ThemeManager
{
    /// <summary>
    /// Holds either a built-in theme name or the "__CUSTOM__" marker, which points to the file at
    /// _customCurrentPath.
    /// </summary>
    private readonly string _settingsPath;
    private readonly string _customCurrentPath;

    /// <summary>
    /// Starts as Dark, but LoadSaved falls back to Moss, so Dark is only seen if Current is read
    /// before any Apply call.
    /// </summary>
    public Theme Current { get; private set; } = Theme.Dark;
    public event Action<Theme>? ThemeChanged;

    public ThemeManager()
    {
        // app settings
        var root = AppProfilePaths.RootPath;
        _settingsPath = Path.Combine(root, "theme.txt");
        _customCurrentPath = Path.Combine(root, "current-custom.mosstheme");
        // A failure here is only logged; the later reads and writes of both paths catch and log
        // their own errors.
        try { Directory.CreateDirectory(root); }
        catch (Exception ex) { ErrorLogService.Write("Theme folder", ex); }
    }

    public void LoadSaved()
    {
        // Moss is kept if the settings file is missing or cannot be read.
        var name = Theme.Moss.Name;
        if (File.Exists(_settingsPath))
        {
            try { name = JsonFileSafety.ReadAllTextWithRetryBounded(_settingsPath, 65536L).Trim(); }
            catch (Exception ex) { ErrorLogService.Write("Theme preference load", ex); }
        }
        // The marker is only honoured while the exported custom file still exists; otherwise the
        // marker string goes to Theme.Named, and a null result there selects Moss.
        if (string.Equals(name, "__CUSTOM__", StringComparison.Ordinal) && File.Exists(_customCurrentPath))
        {
            // The return skips the named fallback below; if Import throws, the error is logged and
            // the fallback still runs.
            try { Apply(ThemeFileService.Import(_customCurrentPath), persist: false); return; }
            catch (Exception ex) { ErrorLogService.Write("Custom theme load", ex); }
        }
        Apply(Theme.Named(name) ?? Theme.Moss, persist: false);
    }

    /// <summary>
    /// Returns true when persist is false; when persisting, returns the result of
    /// AppSettings.TrySave, or false if any write throws. Resources are replaced and ThemeChanged
    /// is raised whatever the save outcome.
    /// </summary>
    public bool Apply(Theme theme, bool persist = true)
    {
        Current = theme;
        var res = System.Windows.Application.Current.Resources;
        // Only the built-in Moss theme gets the texture; a custom theme with the same name gets a
        // plain brush.
        bool isMoss = !theme.IsCustom && theme.Name == Theme.Moss.Name;

        bool isPicture = !string.IsNullOrWhiteSpace(theme.BackgroundImage);
        // Precedence is picture, then Moss texture, then plain colour.
        res["AppBackground"] = isPicture
            ? BuildPictureBackgroundBrush(theme.BackgroundImage!, theme.BackgroundDimOpacity)
            : (isMoss ? BuildMossTextureBrush(theme.Background) : (Brush)Brush(theme.Background));
        res["PanelBackground"] = Brush(theme.PanelBackground);
        // Picture themes draw the shell at alpha 174 of 255 and the chat at alpha 76, so the image
        // stays visible through both.
        res["ShellBackground"] = isPicture ? PictureShellSurface(theme.PanelBackground) : (Brush)Brush(theme.PanelBackground);
        // Without a picture, chat reuses the AppBackground brush just stored, so the Moss texture
        // also fills the chat area.
        res["ChatBackground"] = isPicture ? PictureChatSurface(theme.Background) : res["AppBackground"] as Brush ?? Brush(theme.Background);
        res["InputBackground"] = Brush(theme.InputBackground);
        res["AppForeground"] = Brush(theme.Foreground);
        res["AccentBrush"] = Brush(theme.Accent);
        res["AccentForeground"] = BestTextOn(theme.Accent);
        res["MutedForeground"] = ReadableMuted(theme.MutedForeground, theme.PanelBackground, theme.Foreground);
        res["UnreadBrush"] = Brush(theme.UnreadColor);
        res["MentionBrush"] = Brush(theme.MentionColor);
        res["DividerBrush"] = DividerFor(theme);
        // Only the built-in Irssi theme gets an accent-coloured topic bar with white text.
        res["TopicBarBackground"] = !theme.IsCustom && theme.Name == Theme.Irssi.Name ? Brush(theme.Accent) : Brush(theme.PanelBackground);
        res["TopicBarForeground"] = !theme.IsCustom && theme.Name == Theme.Irssi.Name ? Brush("#FFFFFF") : ReadableMuted(theme.MutedForeground, theme.PanelBackground, theme.Foreground);
        if (!string.IsNullOrWhiteSpace(theme.MessageFontFamily)) AppSettings.Instance.MessageFontFamily = theme.MessageFontFamily;
        // A missing size, or one outside 8 to 48, leaves the current message font size unchanged.
        if (theme.MessageFontSize is >= 8 and <= 48) AppSettings.Instance.MessageFontSize = theme.MessageFontSize.Value;

        var ok = !persist;
        if (persist)
        {
            try
            {
                if (theme.IsCustom)
                {
                    // Export runs before the marker is written, so a failed export throws before
                    // the marker can point at a stale or missing file.
                    ThemeFileService.Export(_customCurrentPath, theme);
                    JsonFileSafety.WriteAllTextAtomic(_settingsPath, "__CUSTOM__");
                }
                else
                {
                    JsonFileSafety.WriteAllTextAtomic(_settingsPath, theme.Name);
                }
                // Saving AppSettings also keeps the font values copied from the theme above.
                ok = AppSettings.Instance.TrySave();
            }
            catch (Exception ex) { ErrorLogService.Write("Theme preference save", ex); ok = false; }
        }

        EventReliability.Raise(ThemeChanged, theme, "ThemeManager.ThemeChanged");
        return ok;
    }

    private static SolidColorBrush PictureShellSurface(string panelHex)
    {
        var c = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(panelHex);
        var brush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(174, c.R, c.G, c.B));
        brush.Freeze();
        return brush;
    }

    private static SolidColorBrush PictureChatSurface(string backgroundHex)
    {
        var c = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(backgroundHex);
        var brush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(76, c.R, c.G, c.B));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// BrushConverter accepts #RRGGBB and #AARRGGBB strings; freezing makes the brush read-only so
    /// it can be shared through resources.
    /// </summary>
    private static SolidColorBrush Brush(string hex)
    {
        var brush = (SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(hex)!;
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Returns the muted colour if its contrast against the background is at least 3.5. Otherwise
    /// it blends toward the foreground in tenths and returns the first blend that reaches 3.5. For
    /// example, muted #999999 on a #FFFFFF background with #000000 text gives 2.57 at step 0, 3.45
    /// at step 1 (138) and 4.29 at step 2 (122), so #FF7A7A7A is returned.
    /// </summary>
    private static SolidColorBrush ReadableMuted(string mutedHex, string backgroundHex, string foregroundHex)
    {
        var muted = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(mutedHex);
        var bg = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(backgroundHex);
        var fg = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(foregroundHex);
        if (ContrastRatio(muted, bg) >= 3.5) return Brush(muted.ToString());

        // Keep the theme colour, but automatically brighten it until secondary
        // text is readable beside the backgrounds it actually sits on.
        for (var step = 1; step <= 10; step++)
        {
            var t = step / 10.0;
            // Built with FromRgb, so any alpha in the muted colour is dropped from the blend.
            var candidate = System.Windows.Media.Color.FromRgb(
                (byte)Math.Round(muted.R + ((fg.R - muted.R) * t)),
                (byte)Math.Round(muted.G + ((fg.G - muted.G) * t)),
                (byte)Math.Round(muted.B + ((fg.B - muted.B) * t)));
            if (ContrastRatio(candidate, bg) >= 3.5) return Brush(candidate.ToString());
        }
        // Only reached when even the full foreground colour fails the 3.5 contrast threshold.
        return Brush(fg.ToString());
    }

    /// <summary>
    /// Uses the sRGB relative-luminance and contrast-ratio formula from WCAG, giving 1 for
    /// identical colours and 21 for black on white: 1.05 / 0.05.
    /// </summary>
    private static double ContrastRatio(System.Windows.Media.Color a, System.Windows.Media.Color b)
    {
        double L(System.Windows.Media.Color c) => 0.2126 * Channel(c.R) + 0.7152 * Channel(c.G) + 0.0722 * Channel(c.B);
        double Channel(byte v)
        {
            var x = v / 255.0;
            return x <= 0.04045 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4);
        }
        var la = L(a);
        var lb = L(b);
        var high = Math.Max(la, lb);
        var low = Math.Min(la, lb);
        return (high + 0.05) / (low + 0.05);
    }

    /// <summary>
    /// Uses the same relative luminance; above 0.42 the text is near-black, otherwise white. Pure
    /// red #FF0000 has luminance 0.2126, so it gets white text.
    /// </summary>
    private static SolidColorBrush BestTextOn(string backgroundHex)
    {
        var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(backgroundHex);
        double Channel(byte v) { var x = v / 255.0; return x <= 0.04045 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4); }
        var luminance = 0.2126 * Channel(color.R) + 0.7152 * Channel(color.G) + 0.0722 * Channel(color.B);
        return Brush(luminance > 0.42 ? "#111111" : "#FFFFFF");
    }

    /// <summary>
    /// Uses a simpler weighting on raw byte values with a 0.55 cut-off. A panel of #F0F0F0 scores
    /// 0.94 and gets a black line at alpha 45, while dark panels get a white line at alpha 80.
    /// </summary>
    private static SolidColorBrush DividerFor(Theme theme)
    {
        var panel = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(theme.PanelBackground);
        var luminance = (0.299 * panel.R + 0.587 * panel.G + 0.114 * panel.B) / 255.0;
        var brush = new SolidColorBrush(luminance > 0.55
            ? System.Windows.Media.Color.FromArgb(45, 0, 0, 0)
            : System.Windows.Media.Color.FromArgb(80, 255, 255, 255));
        brush.Freeze();
        return brush;
    }

    private static SolidColorBrush TranslucentBlack()
    {
        // Black at alpha 90 of 255, about 35 percent opacity.
        var brush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(90, 0, 0, 0));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Builds the chat-area background from a picture stretched to fill it, optionally
    /// dimmed by a translucent black layer over it.
    /// <paramref name="resourcePath"/> is either a path to an image file on disk
    /// (absolute, or relative to the working directory) or otherwise a path inside
    /// the application's pack resources.
    /// </summary>
    private static Brush BuildPictureBackgroundBrush(string resourcePath, double dimOpacity)
    {
        // A real file on disk is loaded through its full path; anything else is
        // treated as a pack resource path.
        var uri = File.Exists(resourcePath)
            ? new Uri(System.IO.Path.GetFullPath(resourcePath), UriKind.Absolute)
            : new Uri("pack://application:,,,/" + resourcePath, UriKind.Absolute);
        var img = new System.Windows.Media.Imaging.BitmapImage();
        img.BeginInit();
        img.UriSource = uri;
        img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;          // don't keep the file locked
        img.EndInit();
        // With OnLoad, the pixels are decoded during EndInit, so the frozen image no longer
        // depends on the source file.
        img.Freeze();

        // Stretch the image over the whole area, centred.
        var photo = new System.Windows.Media.ImageBrush(img)
        {
            Stretch = System.Windows.Media.Stretch.Fill,
            AlignmentX = System.Windows.Media.AlignmentX.Center,
            AlignmentY = System.Windows.Media.AlignmentY.Center
        };
        photo.Freeze();

        // The cap at 0.85 keeps some of the picture visible. Values at or below 0.001 skip the
        // overlay and return the bare image brush. A dim of 0.4 gives a wash alpha of round(102) =
        // 102.
        dimOpacity = Math.Clamp(dimOpacity, 0.0, 0.85);
        if (dimOpacity <= 0.001) return photo;

        // Dim the picture with a translucent black layer so chat text stays readable.
        var group = new System.Windows.Media.DrawingGroup();
        // Both layers use the unit rectangle, and the DrawingBrush below maps that 0-to-1 viewbox
        // onto the target, so the wash covers the image exactly.
        group.Children.Add(new System.Windows.Media.GeometryDrawing(photo, null,
            new System.Windows.Media.RectangleGeometry(new Rect(0, 0, 1, 1))));

        var wash = new SolidColorBrush(System.Windows.Media.Color.FromArgb((byte)Math.Round(dimOpacity * 255), 0, 0, 0));
        wash.Freeze();
        group.Children.Add(new System.Windows.Media.GeometryDrawing(wash, null,
            new System.Windows.Media.RectangleGeometry(new Rect(0, 0, 1, 1))));
        group.Freeze();

        var brush = new System.Windows.Media.DrawingBrush(group)
        {
            Stretch = System.Windows.Media.Stretch.Fill,
            Viewbox = new Rect(0, 0, 1, 1),
            ViewboxUnits = System.Windows.Media.BrushMappingMode.RelativeToBoundingBox
        };
        brush.Freeze();
        return brush;
    }

    /// <summary>Builds a static moss texture as a DrawingBrush: a base-colour cell with a few moss-green blobs, tiled edge-to-edge. No animation.</summary>
    private static System.Windows.Media.DrawingBrush BuildMossTextureBrush(string baseHex)
    {
        // Every blob in the plan lies wholly inside this 42-unit cell (the widest reaches x = 41),
        // so neighbouring tiles meet without clipped shapes.
        const double cell = 42.0;
        var drawing = new System.Windows.Media.DrawingGroup();
        drawing.Children.Add(new System.Windows.Media.GeometryDrawing(Brush(baseHex), null, new System.Windows.Media.RectangleGeometry(new Rect(0, 0, cell, cell))));

        var plan = new (string Color, double X, double Y, double RX, double RY)[]
        {
            ("#8C2B3A1C",  8, 10, 6.0, 4.0), ("#733C4F26", 26,  6, 4.0, 3.0), ("#80243119", 34, 24, 7.0, 5.0), ("#66324420", 14, 30, 5.0, 3.5), ("#4D4A6030",  4, 36, 3.0, 2.5)
        };

        foreach (var (color, x, y, rx, ry) in plan)
        {
            drawing.Children.Add(Blob(color, x, y, rx, ry));
        }
        drawing.Freeze();

        // With an absolute Viewport and Stretch None, the pattern repeats every 42
        // device-independent units whatever the size of the target.
        var tile = new System.Windows.Media.DrawingBrush(drawing)
        {
            TileMode = System.Windows.Media.TileMode.Tile,
            Viewport = new Rect(0, 0, cell, cell),
            ViewportUnits = System.Windows.Media.BrushMappingMode.Absolute,
            Stretch = System.Windows.Media.Stretch.None
        };
        // A static natural forest direction, not an animation.
        tile.Transform = new System.Windows.Media.RotateTransform(8);
        tile.Freeze();
        return tile;
    }

    /// <summary>
    /// Draws a filled ellipse centred at (cx, cy) with radii rx and ry and no outline, using a
    /// frozen brush parsed from an ARGB string.
    /// </summary>
    private static System.Windows.Media.GeometryDrawing Blob(string argbHex, double cx, double cy, double rx, double ry)
    {
        var brush = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(argbHex)!;
        brush.Freeze();
        return new System.Windows.Media.GeometryDrawing(brush, null,
            new System.Windows.Media.EllipseGeometry(new System.Windows.Point(cx, cy), rx, ry));
    }
}
