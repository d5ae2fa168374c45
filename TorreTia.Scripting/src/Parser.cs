/*
 * Turns a token list into an expression tree by recursive descent, with one method per precedence
 * level running from || at the bottom down to unary operators and primaries. Every method shares
 * one cursor, `_pos`, over the same token list, and each level calls the next tighter level for
 * its operands. Keyword conditions such as isnum or isin are recognised between equality and
 * relational level. iswm and iswmcs comparisons are not parsed into subtrees: their operands are
 * kept as raw joined token text. `$name` tokens become identifier calls with optional arguments
 * and a property; arguments are raw text for a few names and full expressions for the rest, and
 * only properties on a fixed list are accepted.
 */
using TorreTia.Scripting;

namespace TorreTia.Scripting;

/// <summary>
/// Holds the alias and event definitions that belong to one script.
/// </summary>
public sealed record ScriptFile(List<AliasDef> Aliases, List<EventDef> Events);

// Recursive descent expression parser
public sealed class ExpressionParser
{
    /// <summary>
    /// Must hold at least one token, because `Current` reads `[^1]` once the cursor runs off the
    /// end. The last token is normally the Eof that the scanning loops stop on.
    /// </summary>
    private readonly List<Token> _tokens;
    /// <summary>
    /// Shared read position for every parse method; the wildcard path also sets it directly.
    /// </summary>
    private int _pos;

    public ExpressionParser(List<Token> tokens) => _tokens = tokens;

    /// <summary>
    /// Clamps to the last token, so reading past the end keeps returning that token instead of
    /// throwing.
    /// </summary>
    private Token Current => _pos < _tokens.Count ? _tokens[_pos] : _tokens[^1];
    /// <summary>
    /// Returns the token under the cursor, then moves forward, but never beyond the last index.
    /// Calling it repeatedly at the end keeps returning the final token, which is why the loops
    /// test for Eof rather than for the list length.
    /// </summary>
    private Token Advance() { var t = Current; if (_pos < _tokens.Count - 1) _pos++; return t; }
    private bool Check(TokenType type) => Current.Type == type;

    /// <summary>
    /// Starts at the loosest level. Trailing tokens that no rule consumes are left unread at
    /// `_pos`.
    /// </summary>
    public Expr ParseExpression() => ParseOr();

    /// <summary>
    /// Left-associative: `a || b || c` builds `(a || b) || c`. Because || sits below &amp;&amp;, `a
    /// || b &amp;&amp; c` groups as `a || (b &amp;&amp; c)`.
    /// </summary>
    private Expr ParseOr()
    {
        Expr left = ParseAnd();
        while (Check(TokenType.OrOr))
        {
            Advance();
            Expr right = ParseAnd();
            left = new BinaryExpr(left, TokenType.OrOr, right);
        }
        return left;
    }

    /// <summary>
    /// &amp;&amp; binds tighter than || and looser than equality; it chains to the left in the same
    /// way.
    /// </summary>
    private Expr ParseAnd()
    {
        Expr left = ParseEquality();
        while (Check(TokenType.AndAnd))
        {
            Advance();
            Expr right = ParseEquality();
            left = new BinaryExpr(left, TokenType.AndAnd, right);
        }
        return left;
    }

    /// <summary>
    /// Handles ==, !=, and the two case-sensitive variants. Each operand is parsed at condition
    /// level, so `x isnum == y` compares the condition result with y.
    /// </summary>
    private Expr ParseEquality()
    {
        Expr left = ParseMircCondition();
        while (Check(TokenType.Eq) || Check(TokenType.NotEq) || Check(TokenType.EqCase) || Check(TokenType.NotEqCase))
        {
            TokenType op = Advance().Type;
            Expr right = ParseMircCondition();
            left = new BinaryExpr(left, op, right);
        }
        return left;
    }

    /// <summary>
    /// Keywords tested case-insensitively. Unary conditions take only a left operand; binary ones
    /// also parse a right operand. Both sets also stop template text in ParseUnary and
    /// ParsePrimary, so the text `abc isin xyz` ends before the keyword.
    /// </summary>
    private static readonly HashSet<string> MircUnaryConditions = new(StringComparer.OrdinalIgnoreCase)
        { "isnum", "isletter", "isalnum", "isupper", "islower", "ischan", "isnotify", "isignore" };
    private static readonly HashSet<string> MircBinaryConditions = new(StringComparer.OrdinalIgnoreCase)
        { "isin", "isincs", "iswm", "iswmcs", "ison", "isop", "ishop", "isvoice", "isreg" };

    /// <summary>
    /// Tries the wildcard path first. Otherwise it parses a relational expression and checks
    /// whether a condition keyword follows it, optionally preceded by a Not token.
    /// </summary>
    private Expr ParseMircCondition()
    {
        // The scan covers only the current depth-0 segment. It ends at &&, || or Eof, or at a `)`
        // that closes an outer group.
        int wildOperatorIndex = FindWildcardConditionOperator();
        // FindWildcardConditionOperator returns -1 when there is no match, so any match is at or
        // after the cursor. A match at `_pos` itself gives empty left text.
        if (wildOperatorIndex >= _pos)
        {
            // A Not token directly before the operator negates the condition and is left out of
            // the left text. For the tokens `%x`, Not, `iswm`, `*a*`, the result has negated =
            // true and left text "%x".
            bool negated = wildOperatorIndex > _pos && _tokens[wildOperatorIndex - 1].Type == TokenType.Not;
            int leftEnd = negated ? wildOperatorIndex - 1 : wildOperatorIndex;
            // The left text takes every token before the operator as written, including comparison
            // or arithmetic operators. For example, `%a == 1 iswm *x` gives the left text of the
            // == tokens joined together, not an equality subtree.
            string leftText = JoinTokenText(_pos, leftEnd);
            // Jumps the cursor straight to the operator. The skipped tokens survive only as text.
            _pos = wildOperatorIndex;

            string op = Advance().Text;
            int rightStart = _pos;
            // Uses the same boundaries as the forward scan, so the right side ends before && or ||
            // at this depth, or before an unmatched `)`. That `)` is not consumed here and is left
            // for the caller.
            int nested = 0;
            while (_pos < _tokens.Count)
            {
                Token current = Current;
                if (current.Type == TokenType.LParen)
                    nested++;
                else if (current.Type == TokenType.RParen)
                {
                    if (nested == 0)
                        break;
                    nested--;
                }

                if (nested == 0 && (current.Type == TokenType.AndAnd || current.Type == TokenType.OrOr || current.Type == TokenType.Eof))
                    break;

                Advance();
            }

            // `_pos` now sits on the boundary token, so the right text excludes it.
            string rightText = JoinTokenText(rightStart, _pos);
            return new MircConditionExpr(new TemplateExpr(leftText), op, new TemplateExpr(rightText), negated);
        }

        // No wildcard operator was found, so the left side is parsed as a normal expression.
        Expr left = ParseRelational();

        bool negatedCondition = false;
        // Looks one token ahead so that a Not is consumed only when a condition keyword follows
        // it. Otherwise the Not stays for the caller to handle.
        if (Check(TokenType.Not) && _pos + 1 < _tokens.Count &&
            _tokens[_pos + 1].Type == TokenType.Identifier)
        {
            string maybeName = _tokens[_pos + 1].Text;
            if (MircUnaryConditions.Contains(maybeName) || MircBinaryConditions.Contains(maybeName))
            {
                negatedCondition = true;
                Advance();
            }
        }

        // Without a following keyword the relational result is returned as is.
        if (!Check(TokenType.Identifier))
            return left;

        string name = Current.Text;
        if (!MircUnaryConditions.Contains(name) && !MircBinaryConditions.Contains(name))
            return left;

        Advance();
        // Only binary keywords read a right operand, parsed at relational level. Unary ones such
        // as isnum get a null right side.
        Expr? right = MircBinaryConditions.Contains(name) ? ParseRelational() : null;
        return new MircConditionExpr(left, name, right, negatedCondition);
    }

    /// <summary>
    /// Looks ahead from the cursor without moving it. Returns the index of the first depth-0 iswm
    /// or iswmcs before a segment boundary, or -1 if there is none. Operators inside nested
    /// parentheses are skipped here; they are found when the parenthesised part is parsed.
    /// </summary>
    private int FindWildcardConditionOperator()
    {
        int nested = 0;
        for (int i = _pos; i < _tokens.Count; i++)
        {
            Token current = _tokens[i];
            if (current.Type == TokenType.LParen)
                nested++;
            else if (current.Type == TokenType.RParen)
            {
                if (nested == 0)
                    break;
                nested--;
            }

            if (nested == 0 && (current.Type == TokenType.AndAnd || current.Type == TokenType.OrOr || current.Type == TokenType.Eof))
                break;

            if (nested == 0 && current.Type == TokenType.Identifier &&
                (current.Text.Equals("iswm", StringComparison.OrdinalIgnoreCase) ||
                 current.Text.Equals("iswmcs", StringComparison.OrdinalIgnoreCase)))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Concatenates token text from start up to endExclusive with no separators. It stops early at
    /// Eof or at the end of the list, so the range may run past the last token.
    /// </summary>
    private string JoinTokenText(int start, int endExclusive)
    {
        var sb = new System.Text.StringBuilder();
        for (int i = start; i < endExclusive && i < _tokens.Count; i++)
        {
            Token token = _tokens[i];
            if (token.Type == TokenType.Eof)
                break;

            if (token.Type == TokenType.StringLiteral)
                sb.Append(token.Text);
            else
                sb.Append(token.Text);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Like JoinTokenText, but inserts one space between a word-like token and the word-like token
    /// or `)` before it. For example, `a`,`b` gives "a b" and `$x`,`(`,`1`,`)`,`5` gives "$x(1) 5".
    /// Operators and other tokens are still joined without spaces.
    /// </summary>
    private string JoinMinMaxTokenText(int start, int endExclusive)
    {
        var sb = new System.Text.StringBuilder();
        TokenType? previous = null;
        bool previousWasText()
        {
            return previous is TokenType.Identifier or TokenType.Number or TokenType.StringLiteral or TokenType.PercentToken or TokenType.DollarToken or TokenType.RParen;
        }
        for (int i = start; i < endExclusive && i < _tokens.Count; i++)
        {
            Token token = _tokens[i];
            if (token.Type == TokenType.Eof)
                break;

            bool needsGap = sb.Length > 0 &&
                (token.Type is TokenType.Identifier or TokenType.Number or TokenType.StringLiteral or TokenType.PercentToken or TokenType.DollarToken) &&
                previousWasText();

            if (needsGap)
                sb.Append(' ');

            sb.Append(token.Text);
            previous = token.Type;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Handles &lt;, &gt;, &lt;= and &gt;=, left-associative, with additive operands, so `1 + 2
    /// &lt; 4` compares 3 with 4.
    /// </summary>
    private Expr ParseRelational()
    {
        Expr left = ParseAdditive();
        while (Check(TokenType.Lt) || Check(TokenType.Gt) || Check(TokenType.LtEq) || Check(TokenType.GtEq))
        {
            TokenType op = Advance().Type;
            Expr right = ParseAdditive();
            left = new BinaryExpr(left, op, right);
        }
        return left;
    }

    /// <summary>
    /// Handles + and -, left-associative: `a - b - c` builds `(a - b) - c`.
    /// </summary>
    private Expr ParseAdditive()
    {
        Expr left = ParseMultiplicative();
        while (Check(TokenType.Plus) || Check(TokenType.Minus))
        {
            TokenType op = Advance().Type;
            Expr right = ParseMultiplicative();
            left = new BinaryExpr(left, op, right);
        }
        return left;
    }

    /// <summary>
    /// Handles * and /, left-associative, with operands at unary level.
    /// </summary>
    private Expr ParseMultiplicative()
    {
        Expr left = ParseUnary();
        while (Check(TokenType.Star) || Check(TokenType.Slash))
        {
            TokenType op = Advance().Type;
            Expr right = ParseUnary();
            left = new BinaryExpr(left, op, right);
        }
        return left;
    }

    /// <summary>
    /// Prefix Not and Minus recurse, so `--x` builds two nested UnaryExpr nodes.
    /// </summary>
    private Expr ParseUnary()
    {
        if (Check(TokenType.Not) || Check(TokenType.Minus))
        {
            Token op = Advance();
            Expr operand = ParseUnary();
            return new UnaryExpr(op.Type, operand);
        }

        // A + followed by raw text or a word is kept as text rather than treated as an operator.
        // For example, `+`,`abc` gives TemplateExpr "+abc". Numbers end this run, and so does any
        // condition keyword.
        if (Check(TokenType.Plus) && _pos + 1 < _tokens.Count &&
            (_tokens[_pos + 1].Type == TokenType.RawText ||
             _tokens[_pos + 1].Type == TokenType.Identifier))
        {
            Advance();
            string text = "+";
            while (Current.Type == TokenType.RawText ||
                   Current.Type == TokenType.Identifier &&
                   !MircUnaryConditions.Contains(Current.Text) &&
                   !MircBinaryConditions.Contains(Current.Text))
                text += Advance().Text;
            return new TemplateExpr(text);
        }

        return ParsePrimary();
    }

    /// <summary>
    /// Tries the token kinds in order: `$` identifier, `%` variable, string literal, parenthesised
    /// group, then raw-text fallback.
    /// </summary>
    private Expr ParsePrimary()
    {
        // Dollar identifiers: $name(...).property
        if (Check(TokenType.DollarToken))
        {
            Token sym = Advance();
            string name = sym.Text;
            var args = new List<Expr>();

            // Parenthesised argument list
            if (Check(TokenType.LParen))
            {
                Advance(); // (
                // For these three names, each argument is kept as raw joined text instead of being
                // parsed. Arguments are split at depth-0 commas, and a comma inside nested
                // parentheses stays part of the argument.
                if (name.Equals("$file", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("$disk", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("$crc", StringComparison.OrdinalIgnoreCase))
                {
                    while (!Check(TokenType.RParen) && !Check(TokenType.Eof))
                    {
                        int start = _pos;
                        int nested = 0;
                        while (!Check(TokenType.Eof))
                        {
                            if (Check(TokenType.LParen))
                                nested++;
                            else if (Check(TokenType.RParen))
                            {
                                if (nested == 0)
                                    break;
                                nested--;
                            }

                            if (nested == 0 && Check(TokenType.Comma))
                                break;

                            Advance();
                        }

                        // An argument can be empty text, as in `$file(,x)`. A trailing comma
                        // before `)` adds no final argument, because the outer loop exits on the
                        // `)`.
                        args.Add(new TemplateExpr(JoinTokenText(start, _pos)));
                        if (!Check(TokenType.Comma))
                            break;
                        Advance();
                    }
                }
                else if (name.Equals("$min", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("$max", StringComparison.OrdinalIgnoreCase))
                {
                    // Splits arguments the same way as the branch above, but joins each one with
                    // JoinMinMaxTokenText so that spaces between words are kept.
                    while (!Check(TokenType.RParen) && !Check(TokenType.Eof))
                    {
                        int start = _pos;
                        int nested = 0;
                        while (!Check(TokenType.Eof))
                        {
                            if (Check(TokenType.LParen))
                                nested++;
                            else if (Check(TokenType.RParen))
                            {
                                if (nested == 0)
                                    break;
                                nested--;
                            }

                            if (nested == 0 && Check(TokenType.Comma))
                                break;

                            Advance();
                        }

                        args.Add(new TemplateExpr(JoinMinMaxTokenText(start, _pos)));
                        if (!Check(TokenType.Comma))
                            break;
                        Advance();
                    }
                }
                else
                {
                    // Any other name gets fully parsed expressions separated by commas; `()`
                    // yields an empty argument list.
                    if (!Check(TokenType.RParen))
                    {
                        args.Add(ParseOr());
                        while (Check(TokenType.Comma))
                        {
                            Advance();
                            args.Add(ParseOr());
                        }
                    }
                }
                // A missing closing parenthesis is tolerated: the arguments gathered so far are
                // kept.
                if (Check(TokenType.RParen)) Advance();
            }

            // Property access: $name.prop
            string? property = null;
            // A `.` plus an identifier is taken as a property only when
            // IsSupportedIdentifierProperty allows the pair. Otherwise both tokens stay unread for
            // later parsing.
            if (Check(TokenType.RawText) && Current.Text == ".")
            {
                if (_pos + 1 < _tokens.Count && _tokens[_pos + 1].Type == TokenType.Identifier &&
                    IsSupportedIdentifierProperty(name, _tokens[_pos + 1].Text))
                {
                    Advance(); // .
                    var prop = Advance(); // identifier
                    property = prop.Text;
                }
            }

            return new IdentifierExpr(name, args, property);
        }

        // Variables
        if (Check(TokenType.PercentToken))
        {
            var t = Advance();
            // The token text includes the leading `%`, so `%count` becomes the variable name
            // "count".
            string name = t.Text[1..];
            return new VariableExpr(name);
        }

        // String literal
        if (Check(TokenType.StringLiteral))
        {
            var t = Advance();
            return new LiteralExpr(t.Text);
        }

        // Parenthesized expression
        if (Check(TokenType.LParen))
        {
            Advance();
            Expr inner = ParseOr();
            // The closing parenthesis is consumed only if present, so `(a + b` still returns the
            // inner expression.
            if (Check(TokenType.RParen)) Advance();
            return inner;
        }

        // Template — raw text passed as literal
        string text = "";
        // Joins consecutive raw text, numbers and non-keyword identifiers with no separators.
        while (Current.Type == TokenType.RawText ||
               Current.Type == TokenType.Number ||
               Current.Type == TokenType.Identifier &&
               !MircUnaryConditions.Contains(Current.Text) &&
               !MircBinaryConditions.Contains(Current.Text))
        {
            text += Advance().Text;
        }

        // If the current token is none of those kinds (for example an operator, a `)` or Eof),
        // nothing is consumed and the result is an empty template.
        return new TemplateExpr(text);
    }

    /// <summary>
    /// Lookup table of which property names each `$` identifier accepts after a dot, compared
    /// case-insensitively.
    /// </summary>
    private static bool IsSupportedIdentifierProperty(string name, string property)
    {
        // TrimStart removes every leading `$`, so `$hget` and `hget` match the same entry.
        string canonical = name.TrimStart('$');
        if (canonical.Equals("hget", StringComparison.OrdinalIgnoreCase))
        {
            return property.Equals("item", StringComparison.OrdinalIgnoreCase)
                   || property.Equals("data", StringComparison.OrdinalIgnoreCase);
        }

        if (canonical.Equals("hfind", StringComparison.OrdinalIgnoreCase))
        {
            return property.Equals("item", StringComparison.OrdinalIgnoreCase)
                || property.Equals("data", StringComparison.OrdinalIgnoreCase);
        }

        if (canonical.Equals("var", StringComparison.OrdinalIgnoreCase))
        {
            return property.Equals("value", StringComparison.OrdinalIgnoreCase);
        }

        if ((canonical.Equals("min", StringComparison.OrdinalIgnoreCase) || canonical.Equals("max", StringComparison.OrdinalIgnoreCase)))
        {
            return property.Equals("alpha", StringComparison.OrdinalIgnoreCase)
                   || property.Equals("alphacs", StringComparison.OrdinalIgnoreCase)
                   || property.Equals("alnum", StringComparison.OrdinalIgnoreCase)
                   || property.Equals("alnumcs", StringComparison.OrdinalIgnoreCase)
                   || property.Equals("nick", StringComparison.OrdinalIgnoreCase);
        }

        if (canonical.Equals("file", StringComparison.OrdinalIgnoreCase))
        {
            return property.Equals("size", StringComparison.OrdinalIgnoreCase)
                || property.Equals("ctime", StringComparison.OrdinalIgnoreCase)
                || property.Equals("mtime", StringComparison.OrdinalIgnoreCase)
                || property.Equals("atime", StringComparison.OrdinalIgnoreCase)
                || property.Equals("path", StringComparison.OrdinalIgnoreCase)
                || property.Equals("name", StringComparison.OrdinalIgnoreCase)
                || property.Equals("ext", StringComparison.OrdinalIgnoreCase)
                || property.Equals("isfile", StringComparison.OrdinalIgnoreCase)
                || property.Equals("isdir", StringComparison.OrdinalIgnoreCase)
                || property.Equals("exists", StringComparison.OrdinalIgnoreCase)
                || property.Equals("lines", StringComparison.OrdinalIgnoreCase)
                || property.Equals("md5", StringComparison.OrdinalIgnoreCase)
                || property.Equals("sha1", StringComparison.OrdinalIgnoreCase)
                || property.Equals("sha256", StringComparison.OrdinalIgnoreCase)
                || property.Equals("sha384", StringComparison.OrdinalIgnoreCase)
                || property.Equals("sha512", StringComparison.OrdinalIgnoreCase)
                || property.Equals("readonly", StringComparison.OrdinalIgnoreCase)
                || property.Equals("hidden", StringComparison.OrdinalIgnoreCase)
                || property.Equals("filename", StringComparison.OrdinalIgnoreCase)
                || property.Equals("fullpath", StringComparison.OrdinalIgnoreCase);
        }

        if (canonical.Equals("bytes", StringComparison.OrdinalIgnoreCase))
        {
            return property.Equals("suf", StringComparison.OrdinalIgnoreCase);
        }

        if (canonical.Equals("sin", StringComparison.OrdinalIgnoreCase) ||
            canonical.Equals("cos", StringComparison.OrdinalIgnoreCase) ||
            canonical.Equals("tan", StringComparison.OrdinalIgnoreCase) ||
            canonical.Equals("asin", StringComparison.OrdinalIgnoreCase) ||
            canonical.Equals("acos", StringComparison.OrdinalIgnoreCase) ||
            canonical.Equals("atan", StringComparison.OrdinalIgnoreCase) ||
            canonical.Equals("atan2", StringComparison.OrdinalIgnoreCase))
        {
            return property.Equals("deg", StringComparison.OrdinalIgnoreCase);
        }

        if (canonical.Equals("disk", StringComparison.OrdinalIgnoreCase))
        {
            return property.Equals("free", StringComparison.OrdinalIgnoreCase)
                || property.Equals("size", StringComparison.OrdinalIgnoreCase)
                || property.Equals("path", StringComparison.OrdinalIgnoreCase)
                || property.Equals("label", StringComparison.OrdinalIgnoreCase)
                || property.Equals("type", StringComparison.OrdinalIgnoreCase);
        }

        if (canonical.Equals("alias", StringComparison.OrdinalIgnoreCase))
        {
            return property.Equals("fname", StringComparison.OrdinalIgnoreCase);
        }

        if (canonical.Equals("timer", StringComparison.OrdinalIgnoreCase))
        {
            return property.Equals("name", StringComparison.OrdinalIgnoreCase)
                || property.Equals("secs", StringComparison.OrdinalIgnoreCase)
                || property.Equals("delay", StringComparison.OrdinalIgnoreCase)
                || property.Equals("reps", StringComparison.OrdinalIgnoreCase)
                || property.Equals("com", StringComparison.OrdinalIgnoreCase)
                || property.Equals("command", StringComparison.OrdinalIgnoreCase)
                || property.Equals("pause", StringComparison.OrdinalIgnoreCase)
                || property.Equals("paused", StringComparison.OrdinalIgnoreCase)
                || property.Equals("status", StringComparison.OrdinalIgnoreCase)
                || property.Equals("ticks", StringComparison.OrdinalIgnoreCase)
                || property.Equals("runs", StringComparison.OrdinalIgnoreCase)
                || property.Equals("errors", StringComparison.OrdinalIgnoreCase)
                || property.Equals("last", StringComparison.OrdinalIgnoreCase);
        }

        if (canonical.Equals("chan", StringComparison.OrdinalIgnoreCase))
        {
            return property.Equals("topic", StringComparison.OrdinalIgnoreCase)
                || property.Equals("mode", StringComparison.OrdinalIgnoreCase)
                || property.Equals("key", StringComparison.OrdinalIgnoreCase)
                || property.Equals("limit", StringComparison.OrdinalIgnoreCase);
        }

        if (canonical.Equals("comchan", StringComparison.OrdinalIgnoreCase))
        {
            return property.Equals("op", StringComparison.OrdinalIgnoreCase)
                || property.Equals("help", StringComparison.OrdinalIgnoreCase)
                || property.Equals("voice", StringComparison.OrdinalIgnoreCase);
        }

        if (canonical.Equals("nick", StringComparison.OrdinalIgnoreCase))
        {
            return property.Equals("pnick", StringComparison.OrdinalIgnoreCase)
                || property.Equals("idle", StringComparison.OrdinalIgnoreCase);
        }

        if (canonical.Equals("ial", StringComparison.OrdinalIgnoreCase))
        {
            return property.Equals("nick", StringComparison.OrdinalIgnoreCase)
                || property.Equals("user", StringComparison.OrdinalIgnoreCase)
                || property.Equals("host", StringComparison.OrdinalIgnoreCase)
                || property.Equals("addr", StringComparison.OrdinalIgnoreCase)
                || property.Equals("account", StringComparison.OrdinalIgnoreCase)
                || property.Equals("away", StringComparison.OrdinalIgnoreCase)
                || property.Equals("gecos", StringComparison.OrdinalIgnoreCase)
                || property.Equals("id", StringComparison.OrdinalIgnoreCase)
                || property.Equals("mark", StringComparison.OrdinalIgnoreCase);
        }

        if (canonical.Equals("ialmark", StringComparison.OrdinalIgnoreCase))
        {
            return property.Equals("name", StringComparison.OrdinalIgnoreCase)
                || property.Equals("mark", StringComparison.OrdinalIgnoreCase);
        }

        if (canonical.Equals("ialchan", StringComparison.OrdinalIgnoreCase))
        {
            return property.Equals("pnick", StringComparison.OrdinalIgnoreCase)
                || property.Equals("nick", StringComparison.OrdinalIgnoreCase)
                || property.Equals("user", StringComparison.OrdinalIgnoreCase)
                || property.Equals("host", StringComparison.OrdinalIgnoreCase)
                || property.Equals("addr", StringComparison.OrdinalIgnoreCase)
                || property.Equals("account", StringComparison.OrdinalIgnoreCase)
                || property.Equals("away", StringComparison.OrdinalIgnoreCase)
                || property.Equals("gecos", StringComparison.OrdinalIgnoreCase)
                || property.Equals("id", StringComparison.OrdinalIgnoreCase)
                || property.Equals("mark", StringComparison.OrdinalIgnoreCase);
        }

        // Any identifier not listed accepts no property at all.
        return false;
    }
}
