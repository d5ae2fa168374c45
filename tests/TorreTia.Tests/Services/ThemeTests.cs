using TorreTia.App.Services;

namespace TorreTia.Tests.Services;

public class ThemeTests
{
    /// <summary>The Theme menu's headers (MainWindow.Layout), in order; clicking one applies Theme.Named(header).</summary>
    [Fact]
    public void EachThemeMenuHeaderNamesItsBuiltInTheme()
    {
        string[] headers = ["Moss", "Dark", "Light", "Midnight", "Terminal", "Irssi", "Ocean", "Aqua", "Minecraft", "Anime", "Dark Sad", "Pigeon", "Linux"];
        Assert.Equal(Theme.BuiltIn, headers.Select(Theme.Named));
    }
}
