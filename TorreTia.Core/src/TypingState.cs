namespace TorreTia.Core;

/// <summary>
/// The IRCv3 +typing client tag values: active, paused and done.
/// </summary>
public enum TypingState
{
    Active,
    Paused,
    Done,
}
