/*
 * A sealed Exception that carries only a message and adds no members of its own.
 */
namespace TorreTia.Scripting;

public sealed class ScriptParseException(string message) : Exception(message);
