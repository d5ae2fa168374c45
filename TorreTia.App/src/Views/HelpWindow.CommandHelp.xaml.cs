/*
 * Holds one command's help text: names, syntax, description, example, keywords.
 */
using System.Windows;

namespace TorreTia.App.Views;

public partial class HelpWindow : Window
{
    private sealed record CommandHelp(string Names, string Syntax, string Description, string Example, string Keywords = "");
}
