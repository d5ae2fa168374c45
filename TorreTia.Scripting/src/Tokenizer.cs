using System;
using System.Collections.Generic;
using System.Linq;

namespace TorreTia.Scripting;

/// <summary>
/// The kinds of token this scripting language's lexer emits - only covers <em>inside an
/// expression</em> (e.g. <c>$calc(2+3)</c>'s <c>2</c>, <c>+</c>, <c>3</c>), NOT the
/// <c>on/alias/if/else/...</c> statement grammar, which is handled structurally by
/// <see cref="ScriptParser"/> by brace counting.
/// </summary>
public enum TokenType
{
    // Identifiers and variables
    Identifier,        // a bare name, e.g. an identifier inside a function call's parameter list
    DollarToken,       // $name  - a builtin, an alias, or an event-context variable; resolved at eval time
    PercentToken,      // %name  - a local/global variable

    // Literals
    Number,
    StringLiteral,     // "..."

    // Punctuation / delimiters
    LParen,
    RParen,
    LBrace,
    RBrace,
    Comma,

    // Comparison and boolean operators
    Eq, NotEq,         // == and !=
    EqCase, NotEqCase, // === and !== - case-sensitive comparison
    Lt, Gt, LtEq, GtEq,
    AndAnd, OrOr, Not,

    // Arithmetic
    Plus, Minus, Star, Slash,

    Assign,        // =
    Colon,         // :
    Newline,

    Eof,

    // Fallback for any single character the tokenizer doesn't otherwise recognize - passed
    // through verbatim so nothing is ever silently dropped.
    RawText,
}

/// <summary>
/// Line is 1-based and is the line the token starts on.
/// </summary>
public readonly record struct Token(TokenType Type, string Text, int Line);

/// <summary>
/// Lexes expressions, e.g. <c>$calc(2+3)</c> or <c>$1-</c>, into <see cref="Token"/>s.
/// The statement level of a script (<c>on ... { ... }</c>, <c>alias name { ... }</c>,
/// <c>if (...) {...}</c>, <c>while (...) {...}</c>) is NOT token-based; it's structurally
/// parsed by ScriptParser.
/// </summary>
public sealed class Tokenizer
{
    private readonly string _text;
    private int _pos;
    private int _line = 1;

    public Tokenizer(string text) => _text = text;

    /// <summary>
    /// Past the end, Current returns '\0'. No scanning loop accepts it, so scans stop at the end of
    /// the text.
    /// </summary>
    private char Current => _pos < _text.Length ? _text[_pos] : '\0';
    private char Peek(int ahead = 1) => _pos + ahead < _text.Length ? _text[_pos + ahead] : '\0';

    public List<Token> Tokenize()
    {
        var tokens = new List<Token>();

        while (true)
        {
            SkipWhitespaceAndComments();
            if (_pos >= _text.Length)
            {
                // Eof is always the last token, even for empty text.
                tokens.Add(new Token(TokenType.Eof, "", _line));
                break;
            }

            char c = Current;
            // This is captured before the newline branch bumps _line, so a Newline token carries
            // the line it ends.
            int startLine = _line;

            // --- newline ---
            if (c == '\n' || c == '\r')
            {
                if (c == '\r' && Peek() == '\n') _pos++; // CRLF is one newline, not two
                _pos++;
                _line++;
                tokens.Add(new Token(TokenType.Newline, "\n", startLine));
                continue;
            }

            // --- identifiers / variables ---
            if (c == '$')
            {
                tokens.Add(ReadDollarToken(startLine));
                continue;
            }
            if (c == '%')
            {
                tokens.Add(ReadPercentToken(startLine));
                continue;
            }

            // --- string literals ---
            if (c == '"')
            {
                tokens.Add(ReadStringLiteral(startLine));
                continue;
            }

            // --- numbers ---
            if (char.IsDigit(c))
            {
                tokens.Add(ReadNumber(startLine));
                continue;
            }

            // --- bare identifiers ---
            if (char.IsLetter(c) || c == '_')
            {
                tokens.Add(ReadIdentifier(startLine));
                continue;
            }

            // --- punctuation / operators ---
            switch (c)
            {
                case '(': _pos++; tokens.Add(new Token(TokenType.LParen, "(", startLine)); continue;
                case ')': _pos++; tokens.Add(new Token(TokenType.RParen, ")", startLine)); continue;
                case '{': _pos++; tokens.Add(new Token(TokenType.LBrace, "{", startLine)); continue;
                case '}': _pos++; tokens.Add(new Token(TokenType.RBrace, "}", startLine)); continue;
                case ',': _pos++; tokens.Add(new Token(TokenType.Comma, ",", startLine)); continue;
                case ':': _pos++; tokens.Add(new Token(TokenType.Colon, ":", startLine)); continue;

                case '+': _pos++; tokens.Add(new Token(TokenType.Plus, "+", startLine)); continue;
                case '-': _pos++; tokens.Add(new Token(TokenType.Minus, "-", startLine)); continue;
                case '*': _pos++; tokens.Add(new Token(TokenType.Star, "*", startLine)); continue;
                // '/' is always Slash. Only ';' starts a comment in expression text.
                case '/': _pos++; tokens.Add(new Token(TokenType.Slash, "/", startLine)); continue;

                case '!':
                    _pos++;
                    if (Current == '=')
                    {
                        _pos++;
                        if (Current == '=') // !==  (a third '=' - case-sensitive not-equals)
                        {
                            _pos++;
                            tokens.Add(new Token(TokenType.NotEqCase, "!==", startLine));
                        }
                        else
                        {
                            tokens.Add(new Token(TokenType.NotEq, "!=", startLine));
                        }
                    }
                    else
                    {
                        tokens.Add(new Token(TokenType.Not, "!", startLine));
                    }
                    continue;

                case '=':
                    _pos++;
                    if (Current == '=')
                    {
                        _pos++;
                        if (Current == '=') // ===  (a third '=' - case-sensitive comparison)
                        {
                            _pos++;
                            tokens.Add(new Token(TokenType.EqCase, "===", startLine));
                        }
                        else
                        {
                            tokens.Add(new Token(TokenType.Eq, "==", startLine));
                        }
                    }
                    else
                    {
                        tokens.Add(new Token(TokenType.Assign, "=", startLine));
                    }
                    continue;

                case '<':
                    _pos++;
                    if (Current == '=') { _pos++; tokens.Add(new Token(TokenType.LtEq, "<=", startLine)); }
                    else tokens.Add(new Token(TokenType.Lt, "<", startLine));
                    continue;
                case '>':
                    _pos++;
                    if (Current == '=') { _pos++; tokens.Add(new Token(TokenType.GtEq, ">=", startLine)); }
                    else tokens.Add(new Token(TokenType.Gt, ">", startLine));
                    continue;

                // A single '&' is also read as AndAnd, and the token text is "&&" either way.
                case '&':
                    _pos++;
                    if (Current == '&') _pos++;
                    tokens.Add(new Token(TokenType.AndAnd, "&&", startLine));
                    continue;
                // A single '|' is also read as OrOr, and the token text is "||" either way.
                case '|':
                    _pos++;
                    if (Current == '|') _pos++;
                    tokens.Add(new Token(TokenType.OrOr, "||", startLine));
                    continue;
            }

            // --- anything else: pass through verbatim so nothing is silently dropped ---
            _pos++;
            tokens.Add(new Token(TokenType.RawText, c.ToString(), startLine));
        }

        return tokens;
    }

    private void SkipWhitespaceAndComments()
    {
        while (true)
        {
            while (Current is ' ' or '\t') _pos++;
            if (Current != ';') break;
            // ';' starts a comment - swallow through end of line, but leave the newline itself
            // for the next token read.
            while (_pos < _text.Length && Current != '\n' && Current != '\r')
            {
                _pos++;
            }
        }
    }

    private Token ReadDollarToken(int line)
    {
        int start = _pos;
        _pos++; // '$'
        int nameStart = _pos;
        while (char.IsLetterOrDigit(Current) || Current == '_') _pos++;

        // A dollar-token that's a bare number - $1, $2, etc. - is swallowed WITH an
        // immediately-following '-' range suffix, so "$2-" stays one token. Anything that isn't
        // purely numeric (e.g. $chan, $calc) reads as a normal name.
        bool numeric = _pos > nameStart && _text[nameStart.._pos].All(char.IsDigit);
        // "$2-" stays one token. "$1-2" reads as "$1-" then Number "2", and "$chan-" as "$chan"
        // then Minus.
        if (numeric && Current == '-') _pos++; // "$5-" range form

        return new Token(TokenType.DollarToken, _text[start.._pos], line);
    }

    private Token ReadPercentToken(int line)
    {
        int start = _pos;
        _pos++; // '%'
        while (char.IsLetterOrDigit(Current) || Current == '_') _pos++;
        return new Token(TokenType.PercentToken, _text[start.._pos], line);
    }

    private Token ReadStringLiteral(int line)
    {
        _pos++; // opening '"'
        int start = _pos;
        while (_pos < _text.Length && Current != '"') _pos++;
        string text = _text[start.._pos];
        if (_pos < _text.Length) _pos++; // closing '"'
        // Content between the quotes is kept verbatim and is NOT tokenized.
        return new Token(TokenType.StringLiteral, text, line);
    }

    private Token ReadNumber(int line)
    {
        int start = _pos;
        while (char.IsDigit(Current)) _pos++;
        // Peek keeps a dot not followed by a digit out of the number: "3." gives Number "3" then
        // RawText ".".
        if (Current == '.' && char.IsDigit(Peek()))
        {
            _pos++;
            while (char.IsDigit(Current)) _pos++;
        }
        return new Token(TokenType.Number, _text[start.._pos], line);
    }

    private Token ReadIdentifier(int line)
    {
        int start = _pos;
        while (char.IsLetterOrDigit(Current) || Current == '_' || Current == '.') _pos++;
        return new Token(TokenType.Identifier, _text[start.._pos], line);
    }
}
