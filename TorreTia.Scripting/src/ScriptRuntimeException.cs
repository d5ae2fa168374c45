/*
 * Exception type for script evaluation errors, carrying only a message.
 */
namespace TorreTia.Scripting;

public sealed class ScriptRuntimeException : Exception
{
    public ScriptRuntimeException(string message) : base(message)
    {
    }
}
