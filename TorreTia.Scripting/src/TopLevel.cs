namespace TorreTia.Scripting;

/// <summary>
/// Top-level definitions (aliases, event handlers). Not statements — these are structural nodes.
/// </summary>

/// <summary>
/// An alias definition: def @NAME:BODY
/// </summary>
public sealed record AliasDef(string Name, List<Statement> Body, string SourceFile = "");

/// <summary>
/// An event handler: on LEVEL EVENT TRIGGER:TARGET:BODY
/// </summary>
public sealed record EventDef(int Level, string EventType, string MatchText, string Target,
    List<Statement> Body, string SourceFile = "", int SourceLine = 0);
