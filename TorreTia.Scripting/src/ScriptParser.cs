using System;
using System.Collections.Generic;
using System.Linq;

namespace TorreTia.Scripting;

/// <summary>
/// Parses a script's source text into a <see cref="ScriptFile"/>.
///
/// Two layers of structure are handled here:
///   1. Top-level - which <c>alias</c>, <c>on</c> and <c>raw</c> blocks exist in the script,
///      and the braces' matching boundaries. <see cref="Parse"/> walks this itself, with brace
///      counting.
///   2. Block bodies - ordinary statements, each one a single line, plus braced
///      <c>if (condition) {...}</c> / <c>elseif</c> / <c>else</c> and <c>while (condition) {...}</c>
///      blocks, which <see cref="ParseBlock"/> parses recursively. Conditions are parsed by
///      <see cref="Tokenizer"/> and <see cref="ExpressionParser"/>.
///
/// What this doesn't do is validate that a template's $identifier(...) actually names a real
/// builtin or alias - that's the evaluator's job.
/// </summary>
public static class ScriptParser
{
    /// <summary>
    /// Parses the whole script file. Throws <see cref="ScriptParseException"/> on any structural
    /// problem it can detect - an unterminated block, an <c>on</c> or <c>raw</c> header that
    /// doesn't match the expected shape, an expression <see cref="ExpressionParser"/> can't read.
    /// </summary>
    public static ScriptFile Parse(string source)
    {
        var aliases = new List<AliasDef>();
        var events = new List<EventDef>();

        int i = 0;
        while (i < source.Length)
        {
            SkipWhitespaceCommentsAndBlankLines(source, ref i);
            if (i >= source.Length) break;

            // Keywords match case-insensitively and only as whole words, so a line starting
            // "online" is not taken for 'on'.
            if (MatchKeywordAt(source, i, "alias"))
            {
                i += "alias".Length;
                SkipInlineWhitespace(source, ref i);
                // The name is letters, digits and '_' only. Any other character before the '{'
                // makes ReadBracedBlock throw, e.g. "alias my-cmd {".
                var name = ReadWord(source, ref i);
                SkipWhitespaceCommentsAndBlankLines(source, ref i);
                var body = ReadBracedBlock(source, ref i);
                aliases.Add(new AliasDef(name, ParseBlock(body), ""));
                continue;
            }

            if (MatchKeywordAt(source, i, "on"))
            {
                int headerStart = i;
                i += "on".Length;
                // The header runs from just after the keyword to the first '{' anywhere later,
                // even on another line. For "on 1:TEXT:*hi*:#chan {" the header is
                // "1:TEXT:*hi*:#chan".
                int brace = source.IndexOf('{', i);
                if (brace < 0)
                    throw new ScriptParseException($"'on' event at position {headerStart} has no opening brace.");

                var header = source[i..brace].Trim();
                i = brace;
                var body = ReadBracedBlock(source, ref i);
                // The line reported is the one holding the 'on' keyword, not the '{'.
                events.Add(ParseEventHeader(header, ParseBlock(body), GetLineNumber(source, headerStart)));
                continue;
            }

            if (MatchKeywordAt(source, i, "raw"))
            {
                int headerStart = i;
                i += "raw".Length;
                int brace = source.IndexOf('{', i);
                if (brace < 0)
                    throw new ScriptParseException($"'raw' event at position {headerStart} has no opening brace.");

                var header = source[i..brace].Trim();
                i = brace;
                var body = ReadBracedBlock(source, ref i);
                events.Add(ParseRawEventHeader(header, ParseBlock(body), GetLineNumber(source, headerStart)));
                continue;
            }

            // Anything else at the top level - stray text or a leftover character - is skipped
            // through the end of the current line.
            int newline = source.IndexOfAny(new[] { '\r', '\n' }, i);
            i = newline < 0 ? source.Length : newline;
        }

        return new ScriptFile(aliases, events);
    }

    /// <summary>
    /// Returns the 1-based line number of <paramref name="position"/> within
    /// <paramref name="source"/>.
    /// </summary>
    private static int GetLineNumber(string source, int position)
    {
        int line = 1;
        // The position is clamped into [0, source.Length] so the loop never indexes past the text.
        int end = Math.Min(Math.Max(position, 0), source.Length);
        for (int k = 0; k < end; k++)
        {
            // Only '\n' advances the count, so CRLF counts once and a bare '\r' not at all.
            if (source[k] == '\n') line++;
        }
        return line;
    }

    /// <summary>
    /// Parses <c>raw NUMERIC:MATCH</c>, already stripped of the leading <c>raw</c> keyword and
    /// the trailing <c>{</c>. An empty NUMERIC or MATCH becomes <c>*</c>.
    /// </summary>
    private static EventDef ParseRawEventHeader(string header, List<Statement> body, int sourceLine)
    {
        if (header.EndsWith(':')) header = header[..^1];   // tolerate a trailing ':' before the '{'

        int colon = header.IndexOf(':');
        // A header with no colon, or one that starts with ':', is rejected.
        if (colon <= 0) throw new ScriptParseException($"Malformed 'raw' header: {header}");

        string numeric = header[..colon].Trim();
        string match = header[(colon + 1)..].Trim();
        if (numeric.Length == 0) numeric = "*";
        if (match.Length == 0) match = "*";

        // Raw handlers all use event type 1, with the numeric in the event name: "raw 332:*topic*"
        // gives "RAW:332" and match "*topic*". Only the first colon splits, so "raw 332:a:b" gives
        // match "a:b". The target is always "*".
        return new EventDef(1, "RAW:" + numeric, match, "*", body, "", sourceLine);
    }

    /// <summary>
    /// Parses <c>on TYPE:EVENT:MATCH[:TARGET]</c>, already stripped of the leading <c>on</c>
    /// keyword and the trailing <c>{</c>. The first colon ends TYPE, the second ends the event
    /// name, and the last colon of the remainder separates MATCH from TARGET. A TYPE that isn't
    /// a number falls back to 1.
    /// </summary>
    private static EventDef ParseEventHeader(string header, List<Statement> body, int sourceLine)
    {
        int firstColon = header.IndexOf(':');
        if (firstColon < 0) throw new ScriptParseException($"Malformed 'on' header: {header}");

        string typeText = header[..firstColon];
        string rest = header[(firstColon + 1)..];

        int secondColon = rest.IndexOf(':');
        if (secondColon < 0) throw new ScriptParseException($"Malformed 'on' header: {header}");

        // Upper-cased so that "text" and "TEXT" name the same event.
        string eventName = rest[..secondColon].Trim().ToUpperInvariant();
        rest = rest[(secondColon + 1)..];
        // After stripping, "1:TEXT:hi:" leaves "hi". That has no colon, so it becomes the TARGET,
        // not the MATCH.
        if (rest.EndsWith(':')) rest = rest[..^1];   // tolerate a trailing ':' before the '{'

        // The last colon splits MATCH from TARGET, so MATCH may hold colons: "1:TEXT:a:b:#c" gives
        // match "a:b" and target "#c". With no colon left, the whole rest is TARGET and MATCH is
        // "*": "1:JOIN:#c" gives target "#c".
        int targetColon = rest.LastIndexOf(':');
        string match, target;
        if (targetColon < 0) { match = "*"; target = rest.Trim(); }
        else { match = rest[..targetColon].Trim(); target = rest[(targetColon + 1)..].Trim(); }
        if (target.Length == 0) target = "*";

        // A TYPE that isn't an int gives 1, e.g. "x:TEXT:*:#c".
        int eventTypeKey = int.TryParse(typeText.Trim(), out int parsedType) ? parsedType : 1;

        return new EventDef(eventTypeKey, eventName, match.Length == 0 ? "*" : match, target, body, "", sourceLine);
    }

    /// <summary>
    /// Parses a block body (the text between a matched pair of braces). Lines are one statement
    /// each; <c>if</c> and <c>while</c> blocks are parsed recursively.
    /// </summary>
    private static List<Statement> ParseBlock(string bodyText)
    {
        var statements = new List<Statement>();
        int i = 0;

        while (i < bodyText.Length)
        {
            SkipWhitespaceCommentsAndBlankLines(bodyText, ref i);
            if (i >= bodyText.Length) break;

            if (MatchKeywordAt(bodyText, i, "if"))
            {
                i += "if".Length;
                SkipInlineWhitespace(bodyText, ref i);
                // The '(' must follow on the same line, after spaces or tabs only, or
                // ReadParenthesizedExpression throws. The '{' may sit on a later line.
                var condition = ReadParenthesizedExpression(bodyText, ref i);
                SkipWhitespaceCommentsAndBlankLines(bodyText, ref i);
                var thenBody = ParseBlock(ReadBracedBlock(bodyText, ref i));

                // Chained elseif / else — returns List<Statement>? wrapping the next IfStatement or else body.
                var elseBody = TryParseElseChain(bodyText, ref i);

                statements.Add(new IfStatement(condition, thenBody, elseBody));
                continue;
            }

            if (MatchKeywordAt(bodyText, i, "while"))
            {
                i += "while".Length;
                SkipInlineWhitespace(bodyText, ref i);
                var condition = ReadParenthesizedExpression(bodyText, ref i);
                SkipWhitespaceCommentsAndBlankLines(bodyText, ref i);
                var body = ParseBlock(ReadBracedBlock(bodyText, ref i));
                statements.Add(new WhileStatement(condition, body));
                continue;
            }

            // Ordinary line statement - everything up to the newline (or to end-of-block, for the
            // last line).
            int newline = bodyText.IndexOfAny(new[] { '\r', '\n' }, i);
            string line = (newline < 0 ? bodyText[i..] : bodyText[i..newline]).Trim();
            i = newline < 0 ? bodyText.Length : newline;
            if (line.Length == 0) continue;
            statements.Add(ParseSimpleLine(line));
        }

        return statements;
    }

    /// <summary>
    /// Parses the <c>elseif</c>/<c>else</c> continuation following a just-closed
    /// <c>if (cond) {body}</c> block, returning the else body as a list of statements (or null if
    /// there's no else clause at all). Called immediately after the <c>if</c>'s closing brace.
    /// Leaves <paramref name="i"/> right after the matched else/elseif block in every non-null
    /// (actual else clause found) case.
    /// </summary>
    private static List<Statement>? TryParseElseChain(string bodyText, ref int i)
    {
        // When there is no else clause, i is put back so it stays where the if block ended.
        int saved = i;
        SkipWhitespaceCommentsAndBlankLines(bodyText, ref i);

        if (MatchKeywordAt(bodyText, i, "elseif"))
        {
            i += "elseif".Length;
            SkipInlineWhitespace(bodyText, ref i);
            var condition = ReadParenthesizedExpression(bodyText, ref i);
            SkipWhitespaceCommentsAndBlankLines(bodyText, ref i);
            var thenBody = ParseBlock(ReadBracedBlock(bodyText, ref i));

            // Recurse — the rest of the chain (more elseif / final else) follows.
            var elseBody = TryParseElseChain(bodyText, ref i);
            // An elseif becomes a nested IfStatement that is the only else statement, so
            // if/elseif/else forms a chain of nested ifs.
            return new List<Statement> { new IfStatement(condition, thenBody, elseBody) };
        }

        // The word-boundary check in MatchKeywordAt keeps "else" from matching the start of
        // "elseif".
        if (MatchKeywordAt(bodyText, i, "else"))
        {
            i += "else".Length;
            // Only a braced body may follow else. "else if (...)" written as two words reaches
            // ReadBracedBlock at the 'i' and throws.
            SkipWhitespaceCommentsAndBlankLines(bodyText, ref i);
            return ParseBlock(ReadBracedBlock(bodyText, ref i));
        }

        i = saved;
        return null;
    }

    /// <summary>
    /// Parses one non-control-flow line: a <c>:label</c>, a <c>goto</c>, a <c>var</c>
    /// declaration, a <c>return</c>, a <c>halt</c>, a <c>break</c>, a <c>continue</c>, an
    /// assignment (<c>%name = value</c>), or otherwise a command (a leading <c>/</c> is dropped).
    /// </summary>
    private static Statement ParseSimpleLine(string line)
    {
        // Check for a command label starting with ':'
        if (line.StartsWith(':'))
        {
            var name = line[1..].Trim();
            if (name.Length > 0)
            {
                return new LabelStatement(name);
            }
        }

        // Keywords here match case-insensitively, so "HALT" or "Return x" count too. The goto
        // target stays a TemplateExpr, not a fixed label name.
        if (MatchKeywordAt(line, 0, "goto"))
        {
            var target = line["goto".Length..].Trim();
            return new GotoStatement(new TemplateExpr(target));
        }

        if (MatchKeywordAt(line, 0, "var"))
        {
            // "var %x = 5" gives name "x" and value "5". "var %x" gives no initializer. TrimStart
            // removes every leading '%'.
            var rest = line["var".Length..].Trim();
            int eq = rest.IndexOf('=');
            if (eq < 0)
                return new VarDeclStatement(rest.TrimStart('%').Trim(), null);
            var name = rest[..eq].Trim().TrimStart('%');
            return new VarDeclStatement(name, new TemplateExpr(rest[(eq + 1)..].Trim()));
        }

        if (MatchKeywordAt(line, 0, "return"))
        {
            var expr = line["return".Length..].Trim();
            return new ReturnStatement(expr.Length == 0 ? null : new TemplateExpr(expr));
        }

        if (MatchKeywordAt(line, 0, "halt"))
        {
            return new HaltStatement();
        }

        if (MatchKeywordAt(line, 0, "break"))
        {
            return new BreakStatement();
        }

        if (MatchKeywordAt(line, 0, "continue"))
        {
            return new ContinueStatement();
        }

        // Assignment: "%name = expr". Detected before treating the line as a command.
        if (line.StartsWith('%'))
        {
            int eq = line.IndexOf('=');
            if (eq > 0)
            {
                var name = line[1..eq].Trim();
                if (name.Length > 0 && name.All(c => char.IsLetterOrDigit(c) || c == '_'))
                    return new AssignStatement(name, new TemplateExpr(line[(eq + 1)..].Trim()));
            }
        }

        // Commands: a leading '/' is optional and dropped.
        string command = line.StartsWith('/') ? line[1..] : line;
        return new CommandStatement(command);
    }

    private static Expr ParseExpressionText(string text)
    {
        var tokens = new Tokenizer(text).Tokenize();
        var parser = new ExpressionParser(tokens);
        return parser.ParseExpression();
    }

    // --- low-level text scanning --------------------------------------------------------------

    private static bool MatchKeywordAt(string text, int pos, string keyword)
    {
        // A keyword longer than the text left from pos can never match.
        if (pos + keyword.Length > text.Length) return false;
        if (string.Compare(text, pos, keyword, 0, keyword.Length, StringComparison.OrdinalIgnoreCase) != 0)
            return false;
        int after = pos + keyword.Length;
        // A keyword only counts if it isn't the first part of a longer identifier
        // (e.g. "halting" shouldn't match "halt").
        if (after < text.Length && (char.IsLetterOrDigit(text[after]) || text[after] == '_'))
            return false;
        return true;
    }

    private static void SkipInlineWhitespace(string text, ref int i)
    {
        while (i < text.Length && (text[i] == ' ' || text[i] == '\t')) i++;
    }

    private static void SkipWhitespaceCommentsAndBlankLines(string text, ref int i)
    {
        while (i < text.Length)
        {
            char c = text[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            // The skip stops on the newline, which the next pass eats as whitespace.
            if (c == ';') // ';' comment through end of line
            {
                int newline = text.IndexOfAny(new[] { '\r', '\n' }, i);
                i = newline < 0 ? text.Length : newline;
                continue;
            }
            break;
        }
    }

    /// <summary>
    /// This returns an empty string when text[i] is not a word character.
    /// </summary>
    private static string ReadWord(string text, ref int i)
    {
        int start = i;
        while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_'))
            i++;
        return text[start..i];
    }

    /// <summary>
    /// Reads a single <c>{...}</c> block starting at <c>text[i]</c> (which must be <c>{</c>) and
    /// leaves <paramref name="i"/> right after the matching <c>}</c>. Counts nested <c>{</c>/
    /// <c>}</c> pairs. Brace counting here does not care about strings or $variables - this is a
    /// structural scan for the block's boundaries only.
    /// </summary>
    private static string ReadBracedBlock(string text, ref int i)
    {
        if (i >= text.Length || text[i] != '{')
            throw new ScriptParseException($"Expected '{{' at position {i}.");

        int start = i + 1;
        int depth = 1;
        i++;
        while (i < text.Length && depth > 0)
        {
            if (text[i] == '{') depth++;
            else if (text[i] == '}') depth--;
            i++;
        }
        if (depth != 0)
            throw new ScriptParseException("Unmatched '{' - reached end of script before finding a closing '}'.");

        // i is past the closing brace, so i - 1 leaves it out: "{a{b}c}" yields "a{b}c".
        return text[start..(i - 1)];
    }

    /// <summary>
    /// Reads <c>( ... )</c> starting at <c>text[i]</c> (must be <c>(</c>) and tokenizes/parses
    /// the contents as an expression, leaving <paramref name="i"/> right after the closing
    /// <c>)</c>. Like <see cref="ReadBracedBlock"/>, this counts nested parentheses but treats
    /// the contents structurally, handing them off to the proper tokenizer/expression parser.
    /// </summary>
    private static Expr ReadParenthesizedExpression(string text, ref int i)
    {
        if (i >= text.Length || text[i] != '(')
            throw new ScriptParseException($"Expected '(' at position {i}.");

        int start = i + 1;
        int depth = 1;
        i++;
        while (i < text.Length && depth > 0)
        {
            if (text[i] == '(') depth++;
            else if (text[i] == ')') depth--;
            i++;
        }
        if (depth != 0)
            throw new ScriptParseException("Unmatched '(' in condition.");

        // The outer parentheses are left out: "(($a > 1) && ok)" gives "($a > 1) && ok".
        var inner = text[start..(i - 1)];
        return ParseExpressionText(inner);
    }
}
