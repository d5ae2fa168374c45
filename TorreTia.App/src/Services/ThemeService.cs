/*
 * Defines colour themes, a list of built-in presets, and a JSON package format for sharing themes.
 * Export reads the theme's background image within a size cap, embeds it as base64, and writes the
 * package atomically. Import checks the package size and format version, decodes any embedded
 * image, and stores it under the profile's Themes/Images folder. That file is named from a SHA-256
 * prefix, so the same image bytes reuse one file. Both directions build their result through
 * Clone, which copies every field and marks the copy as custom.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Security.Cryptography;

namespace TorreTia.App.Services;

/// <summary>
/// Instances are fixed once built, since the properties are init-only and the nine colour strings
/// are required. Variants are therefore made by copying through ThemeFileService.Clone.
/// </summary>
public sealed class Theme
{
    public required string Name { get; init; }
    public required string Background { get; init; }
    public required string PanelBackground { get; init; }
    public required string Foreground { get; init; }
    public required string Accent { get; init; }
    public required string MutedForeground { get; init; }
    public required string UnreadColor { get; init; }
    public required string MentionColor { get; init; }
    public required string InputBackground { get; init; }
    public string? BackgroundImage { get; init; }
    /// <summary>
    /// A value of zero means the background image is not dimmed.
    /// </summary>
    public double BackgroundDimOpacity { get; init; } = 0;
    public string? MessageFontFamily { get; init; }
    public double? MessageFontSize { get; init; }
    public bool IsCustom { get; init; }
    public static readonly Theme Moss = new() { Name = "Moss", Background = "#10130B", PanelBackground = "#191F12", Foreground = "#E8E4D0", Accent = "#6FA84A", MutedForeground = "#6B7A54", UnreadColor = "#D4A72C", MentionColor = "#C1553B", InputBackground = "#232C17" };
    public static readonly Theme Dark = new() { Name = "Dark", Background = "#1E1F22", PanelBackground = "#2B2D31", Foreground = "#DCDDDE", Accent = "#5865F2", MutedForeground = "#8E9297", UnreadColor = "#FAA61A", MentionColor = "#ED4245", InputBackground = "#383A40" };
    public static readonly Theme Light = new() { Name = "Light", Background = "#FFFFFF", PanelBackground = "#F2F3F5", Foreground = "#2E3338", Accent = "#5865F2", MutedForeground = "#747F8D", UnreadColor = "#C87D08", MentionColor = "#D83C3E", InputBackground = "#E3E5E8" };
    public static readonly Theme Midnight = new() { Name = "Midnight", Background = "#0D1117", PanelBackground = "#161B22", Foreground = "#C9D1D9", Accent = "#58A6FF", MutedForeground = "#8B949E", UnreadColor = "#D29922", MentionColor = "#F85149", InputBackground = "#21263D" };
    public static readonly Theme Terminal = new() { Name = "Terminal", Background = "#000000", PanelBackground = "#0A0A0A", Foreground = "#33FF33", Accent = "#00FFFF", MutedForeground = "#1F8B1F", UnreadColor = "#FFFF33", MentionColor = "#FF3333", InputBackground = "#0F0F0F" };
    public static readonly Theme Irssi = new() { Name = "Irssi", Background = "#000000", PanelBackground = "#000000", Foreground = "#E8E8E8", Accent = "#2A3EFA", MutedForeground = "#808080", UnreadColor = "#00CDCD", MentionColor = "#FFFF00", InputBackground = "#000000" };
    /// <summary>
    /// Image presets use relative asset paths. Export embeds such an image only if File.Exists
    /// resolves that path from the current directory.
    /// </summary>
    public static readonly Theme Ocean = new() { Name = "Ocean", Background = "#071A24", PanelBackground = "#F20B2531", Foreground = "#F4FCFF", Accent = "#61D5E8", MutedForeground = "#B7DCE4", UnreadColor = "#8DEAFF", MentionColor = "#FF9A7F", InputBackground = "#F40E2D3A", BackgroundImage = "Assets/Themes/ocean-beach.jpg", BackgroundDimOpacity = 0.38 };
    public static readonly Theme Aqua = new() { Name = "Aqua", Background = "#071B28", PanelBackground = "#F20A2533", Foreground = "#F7FDFF", Accent = "#69D8F5", MutedForeground = "#C2E3EA", UnreadColor = "#8CEBFF", MentionColor = "#FF9AAA", InputBackground = "#F40B3041", BackgroundImage = "Assets/Themes/aqua-photo.jpg", BackgroundDimOpacity = 0.46 };
    public static readonly Theme Minecraft = new() { Name = "Minecraft", Background = "#101810", PanelBackground = "#F218251A", Foreground = "#F4F7EE", Accent = "#73C95C", MutedForeground = "#B8C9AE", UnreadColor = "#F2CF62", MentionColor = "#FF806D", InputBackground = "#F41D2C1E", BackgroundImage = "Assets/Themes/minecraft.jpg", BackgroundDimOpacity = 0.36 };
    public static readonly Theme Anime = new() { Name = "Anime", Background = "#11111D", PanelBackground = "#F2191A2B", Foreground = "#F6F2FF", Accent = "#B397FF", MutedForeground = "#C6BDD9", UnreadColor = "#F0D07A", MentionColor = "#FF87B7", InputBackground = "#F4212035", BackgroundImage = "Assets/Themes/anime.jpg", BackgroundDimOpacity = 0.38 };
    public static readonly Theme DarkSad = new() { Name = "Dark Sad", Background = "#111519", PanelBackground = "#F2181D22", Foreground = "#EEF2F5", Accent = "#8395A7", MutedForeground = "#AEB8C1", UnreadColor = "#D8C58D", MentionColor = "#D98282", InputBackground = "#F41D2329", BackgroundImage = "Assets/Themes/dark-sad.jpg", BackgroundDimOpacity = 0.32 };
    public static readonly Theme Pigeon = new() { Name = "Pigeon", Background = "#171B1E", PanelBackground = "#F21F2529", Foreground = "#F3F5F6", Accent = "#8FC0CE", MutedForeground = "#BBC6CB", UnreadColor = "#E7CE82", MentionColor = "#E78E8E", InputBackground = "#F4262D32", BackgroundImage = "Assets/Themes/pigeon.jpg", BackgroundDimOpacity = 0.34 };
    public static readonly Theme Linux = new() { Name = "Linux", Background = "#101214", PanelBackground = "#F2181B1E", Foreground = "#F4F4F4", Accent = "#F0B94D", MutedForeground = "#BFC2C5", UnreadColor = "#FFD76A", MentionColor = "#F08080", InputBackground = "#F4202428", BackgroundImage = "Assets/Themes/linux.jpg", BackgroundDimOpacity = 0.36 };
    /// <summary>
    /// Named searches this list in order, so the first entry with a matching name wins.
    /// </summary>
    public static readonly IReadOnlyList<Theme> BuiltIn = [Moss, Dark, Light, Midnight, Terminal, Irssi, Ocean, Aqua, Minecraft, Anime, DarkSad, Pigeon, Linux];

    /// <summary>
    /// The built-in theme whose name equals <paramref name="name"/> exactly (the Theme menu's
    /// headers and the saved preference name them), or null.
    /// </summary>
    public static Theme? Named(string? name) => BuiltIn.FirstOrDefault(t => t.Name == name);
}
/// <summary>
/// Import rejects any FormatVersion other than 1. The two image fields stay null when no image was
/// embedded.
/// </summary>
public sealed class ThemeFileDocument
{
    public int FormatVersion { get; init; } = 1;
    public required Theme Theme { get; init; }
    public string? BackgroundImageBase64 { get; init; }
    public string? BackgroundImageExtension { get; init; }
}

public static class ThemeFileService
{
    /// <summary>
    /// Import checks this cap against the file length before it reads any text.
    /// </summary>
    private const long MaxThemePackageBytes = 40L * 1024L * 1024L;
    private const long MaxEmbeddedImageBytes = 25L * 1024L * 1024L;
    /// <summary>
    /// Property names are matched without regard to case, so packages whose JSON property names
    /// differ only in case still load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public static void Export(string path, Theme theme)
    {
        string? base64 = null;
        string? ext = null;
        // An image is embedded only if the path is set and the file exists. Its length is checked
        // before reading, and the read itself is also bounded.
        if (!string.IsNullOrWhiteSpace(theme.BackgroundImage) && File.Exists(theme.BackgroundImage))
        {
            var image = new FileInfo(theme.BackgroundImage);
            if (image.Length > MaxEmbeddedImageBytes) throw new InvalidDataException("The theme background image is larger than 25 MB. Choose a smaller image before exporting the theme.");
            var bytes = JsonFileSafety.ReadAllBytesWithRetryBounded(theme.BackgroundImage, MaxEmbeddedImageBytes);
            base64 = Convert.ToBase64String(bytes);
            ext = Path.GetExtension(theme.BackgroundImage);
        }
        // In both cases the exported BackgroundImage keeps the source path, because Clone falls
        // back to source.BackgroundImage when given null. When base64 data is present, Import
        // replaces that path.
        var exported = Clone(theme, base64 is null ? theme.BackgroundImage : null, true);
        var document = new ThemeFileDocument { Theme = exported, BackgroundImageBase64 = base64, BackgroundImageExtension = ext };
        JsonFileSafety.WriteAllTextAtomic(path, JsonSerializer.Serialize(document, JsonOptions));
    }

    public static Theme Import(string path)
    {
        var fileInfo = new FileInfo(path);
        if (!fileInfo.Exists) throw new FileNotFoundException("The selected theme file no longer exists.", path);
        // The checks run in order: existence, then non-zero length, then the size cap, all before
        // the JSON is read.
        if (fileInfo.Length <= 0) throw new InvalidDataException("The selected theme file is empty.");
        if (fileInfo.Length > MaxThemePackageBytes) throw new InvalidDataException("This theme package is unexpectedly large and was not imported.");

        var json = JsonFileSafety.ReadAllTextWithRetryBounded(path, MaxThemePackageBytes);
        var document = JsonSerializer.Deserialize<ThemeFileDocument>(json, JsonOptions) ?? throw new InvalidDataException("The theme file is empty or invalid.");
        if (document.FormatVersion != 1) throw new InvalidDataException($"Unsupported .mosstheme format version {document.FormatVersion}.");
        string? image = document.Theme.BackgroundImage;
        if (!string.IsNullOrWhiteSpace(document.BackgroundImageBase64))
        {
            // The encoded length is capped before decoding, so an oversized string is rejected
            // without allocating the decoded array. The byte check afterwards still enforces the
            // 25 MB limit.
            const int maxBase64Chars = 34_952_552;
            if (document.BackgroundImageBase64.Length > maxBase64Chars)
                throw new InvalidDataException("The embedded theme background image is larger than 25 MB.");
            byte[] bytes = Convert.FromBase64String(document.BackgroundImageBase64);
            if (bytes.Length > MaxEmbeddedImageBytes)
                throw new InvalidDataException("The embedded theme background image is larger than 25 MB.");
            string hash = Convert.ToHexString(SHA256.HashData(bytes)).Substring(0, 16).ToLowerInvariant();
            string extension = SanitizeExtension(document.BackgroundImageExtension);
            string directory = Path.Combine(AppProfilePaths.RootPath, "Themes", "Images");
            Directory.CreateDirectory(directory);
            image = Path.Combine(directory, "theme-" + hash + extension);
            if (!File.Exists(image)) JsonFileSafety.WriteAllBytesAtomic(image, bytes);
        }
        // The image path is either the newly stored file or the package's own path when nothing
        // was embedded. Either way the result is marked as custom.
        return Clone(document.Theme, image, true);
    }

    /// <summary>
    /// A null backgroundImage or isCustom keeps the source's value, so this method cannot clear an
    /// existing image path.
    /// </summary>
    public static Theme Clone(Theme source, string? backgroundImage = null, bool? isCustom = null) => new()
    {
        Name = source.Name,
        Background = source.Background,
        PanelBackground = source.PanelBackground,
        Foreground = source.Foreground,
        Accent = source.Accent,
        MutedForeground = source.MutedForeground,
        UnreadColor = source.UnreadColor,
        MentionColor = source.MentionColor,
        InputBackground = source.InputBackground,
        BackgroundImage = backgroundImage ?? source.BackgroundImage,
        BackgroundDimOpacity = source.BackgroundDimOpacity,
        MessageFontFamily = source.MessageFontFamily,
        MessageFontSize = source.MessageFontSize,
        IsCustom = isCustom ?? source.IsCustom
    };

    /// <summary>
    /// Lowercases the extension and accepts only the listed image types. A missing or unknown
    /// extension becomes ".png", so ".JPG" gives ".jpg" and ".gif" gives ".png". A leading dot is
    /// expected, as Path.GetExtension returns one.
    /// </summary>
    private static string SanitizeExtension(string? ext)
    {
        var allowed = new[] { ".png", ".jpg", ".jpeg", ".webp", ".bmp" };
        var value = string.IsNullOrWhiteSpace(ext) ? ".png" : ext.ToLowerInvariant();
        return allowed.Contains(value) ? value : ".png";
    }
}
