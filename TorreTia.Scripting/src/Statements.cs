/*
 * Declares immutable record nodes for script statements (loops, loop exits, labels and jumps,
 * variable declaration and assignment, return, halt), each deriving from Statement.
 */
namespace TorreTia.Scripting;

public sealed record WhileStatement(Expr Condition, List<Statement> Body) : Statement;
public sealed record BreakStatement : Statement;
public sealed record ContinueStatement : Statement;
public sealed record LabelStatement(string Name) : Statement;
/// <summary>
/// The target is an expression, while a label's name is a plain string.
/// </summary>
public sealed record GotoStatement(Expr Target) : Statement;
public sealed record VarDeclStatement(string Name, Expr? Value) : Statement;
public sealed record AssignStatement(string Name, Expr Value) : Statement;
public sealed record ReturnStatement(Expr? Value) : Statement;
public sealed record HaltStatement : Statement;
