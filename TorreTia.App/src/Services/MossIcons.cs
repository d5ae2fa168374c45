using System.Windows;

namespace TorreTia.App.Services;

/// <summary>The Moss menu styles from the application resources, for menus built in code.</summary>
public static class MossIcons
{
    public static Style? MenuItem() => Application.Current?.TryFindResource("MossMenuItemStyle") as Style;

    public static Style? MenuSeparator() => Application.Current?.TryFindResource("MossSeparatorStyle") as Style;
}
