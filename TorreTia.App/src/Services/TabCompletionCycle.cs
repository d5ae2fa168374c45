namespace TorreTia.App.Services;

/// <summary>Calculates the next selection for tab and shift+tab candidate cycling.</summary>
public static class TabCompletionCycle
{
    /// <param name="previousIndex">Previously selected candidate index.</param>
    /// <param name="count">Number of available candidates.</param>
    /// <param name="reverse">True when shift+tab is used.</param>
    /// <param name="hasSelection">False if no candidate has been selected for this completion cycle.</param>
    public static int SelectIndex(int previousIndex, int count, bool reverse, bool hasSelection)
    {
        // Returns -1 when there is nothing to select.
        if (count <= 0) return -1;
        if (!hasSelection) return reverse ? count - 1 : 0;
        // C# % keeps the sign of the dividend, hence the extra +count. Going back from 0 with
        // count 3 gives (-1 % 3 + 3) % 3 = 2.
        return ((previousIndex + (reverse ? -1 : 1)) % count + count) % count;
    }
}
