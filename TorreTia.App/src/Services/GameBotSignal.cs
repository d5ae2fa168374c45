/*
 * Bit flags that combine with |; None is 0 and each signal owns one bit.
 */
namespace TorreTia.App.Services;

[System.Flags]
internal enum GameBotSignal
{
    None         = 0,
    NamedGame    = 1 << 0,
    Question     = 1 << 1,
    Answer       = 1 << 2,
    Score        = 1 << 3,
    RoundOrControl = 1 << 4,
    PlayerPrompt = 1 << 5,
}
