/*
 * Holds arguments, an identifier-call flag and case-insensitively keyed local variables.
 */
namespace TorreTia.Scripting;

sealed class Frame
{
    public bool IsIdentifierCall { get; init; }

    public List<string> Args { get; init; } = [];

    public Dictionary<string, string> Locals { get; } = new(StringComparer.OrdinalIgnoreCase);
}
