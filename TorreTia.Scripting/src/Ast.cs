/*
 * Records form a syntax tree of expression and statement nodes, where an if statement holds a
 * condition and statement lists for its branches.
 */
using System.Collections.Generic;

namespace TorreTia.Scripting;

// Expressions

public abstract record Expr;
public sealed record LiteralExpr(string Value) : Expr;
public sealed record IdentifierExpr(string Name, List<Expr> Args, string? Property = null) : Expr;
public sealed record VariableExpr(string Name) : Expr;
public sealed record BinaryExpr(Expr Left, TokenType Op, Expr Right) : Expr;
/// <summary>
/// Unlike BinaryExpr, the operator is a raw string and Right may be null, so a condition can hold
/// only one operand.
/// </summary>
public sealed record MircConditionExpr(Expr Left, string Op, Expr? Right, bool Negated = false) : Expr;
public sealed record UnaryExpr(TokenType Op, Expr Operand) : Expr;
public sealed record TemplateExpr(string Text) : Expr;

// Statements

public abstract record Statement;
public sealed record CommandStatement(string RawLine) : Statement;
public sealed record IfStatement(Expr Condition, List<Statement> Then, List<Statement>? Else) : Statement;
