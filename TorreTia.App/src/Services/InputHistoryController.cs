namespace TorreTia.App.Services;

/// <summary>
/// Up/Down recall over a conversation's sent lines (oldest first, newest last). The first Up
/// keeps the unsent draft, and Down past the newest line gives it back.
/// </summary>
public sealed class InputHistoryController
{
    private int _index = -1;
    private string? _draft;

    /// <summary>Forgets the position, so the next Up starts again from the newest line.</summary>
    public void Reset()
    {
        _index = -1;
        _draft = null;
    }

    public bool TryPrevious(IReadOnlyList<string> history, string current, out string? text)
    {
        text = null;
        if (history.Count == 0) return false;
        if (_index < 0 || _index > history.Count)
        {
            _draft = current;
            _index = history.Count;
        }
        if (_index == 0) return false;
        _index--;
        text = history[_index];
        return true;
    }

    public bool TryNext(IReadOnlyList<string> history, out string? text)
    {
        text = null;
        if (_index < 0) return false;
        if (_index >= history.Count - 1)
        {
            text = _draft ?? "";
            Reset();
            return true;
        }
        _index++;
        text = history[_index];
        return true;
    }
}
