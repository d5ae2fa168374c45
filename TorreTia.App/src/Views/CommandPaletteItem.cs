/*
 * A palette command and its search matching.
 */
namespace TorreTia.App.Views;

public sealed class CommandPaletteItem
{
    public required string Title { get; init; }
    public string Category { get; init; } = "General";
    public string Description { get; init; } = "";
    public string Keywords { get; init; } = "";
    public string Shortcut { get; init; } = "";
    public required Action Execute { get; init; }

    internal bool Matches(string query)
    {
        // A blank query matches everything; otherwise every space-separated term must occur,
        // case-insensitively, in title, category, description or keywords, e.g. "win col" matches
        // "Colour window". Shortcut is not searched.
        if (string.IsNullOrWhiteSpace(query))
            return true;

        var haystack = $"{Title} {Category} {Description} {Keywords}";
        return query
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .All(term => haystack.Contains(term, StringComparison.OrdinalIgnoreCase));
    }
}
