/*
 * Signal type plus an optional value, with shared Normal and Halt presets.
 */
namespace TorreTia.Scripting;

internal readonly record struct Signal(SignalType Type, string? Value = null)
{
    public static readonly Signal Normal = new(SignalType.Normal);
    public static readonly Signal Halt = new(SignalType.Halt);
}
