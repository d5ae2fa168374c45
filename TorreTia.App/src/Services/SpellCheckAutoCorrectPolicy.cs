/*
 * Static checks that decide when spell-check autocorrect should leave text alone. A whole line is
 * skipped when, after its leading whitespace, it begins with one of the configured prefixes. A
 * single word is skipped when it looks like a channel name or an IRC-style identifier.
 * ParsePrefixes turns the one configured string into the prefix list that ShouldIgnoreLine tests.
 * No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorreTia.App.Services
{
    public static class SpellCheckAutoCorrectPolicy
    {
        public static bool ShouldIgnoreLine(string input, string configuredPrefixes)
        {
            if (string.IsNullOrWhiteSpace(input) || string.IsNullOrWhiteSpace(configuredPrefixes))
            {
                return false;
            }

            // Leading whitespace is trimmed so indented lines still match; the prefix test is
            // ordinal and therefore case-sensitive.
            var line = input.TrimStart();
            if (line.Length == 0)
            {
                return false;
            }

            foreach (var prefix in ParsePrefixes(configuredPrefixes))
            {
                if (line.StartsWith(prefix, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        public static bool IsChannelNameToken(string line, int wordStart)
        {
            // wordStart is the index of the word's first character, so it must be at least 1 for a
            // '#' to precede it.
            if (string.IsNullOrEmpty(line) || wordStart <= 0 || wordStart > line.Length)
            {
                return false;
            }

            // For "join #rust", wordStart 6 gives line[5] '#' and line[4] a space, so this returns
            // true; "a#rust" fails because the '#' is not at a token start.
            return line[wordStart - 1] == '#'
                && (wordStart == 1 || char.IsWhiteSpace(line[wordStart - 2]));
        }

        public static bool IsIrcIdentifierToken(string line, int wordStart, int wordEnd)
        {
            if (string.IsNullOrEmpty(line)
                || wordStart < 0
                || wordEnd > line.Length
                || wordStart >= wordEnd)
            {
                return false;
            }

            // The range is widened to the whole whitespace-delimited token, so for "foo_bar" with
            // the word "foo" (0..3) the scan covers 0..7 and finds '_'.
            var tokenStart = wordStart;
            while (tokenStart > 0 && !char.IsWhiteSpace(line[tokenStart - 1]))
            {
                tokenStart--;
            }

            var tokenEnd = wordEnd;
            while (tokenEnd < line.Length && !char.IsWhiteSpace(line[tokenEnd]))
            {
                tokenEnd++;
            }

            for (var index = tokenStart; index < tokenEnd; index++)
            {
                switch (line[index])
                {
                    case '#':
                    case '[':
                    case ']':
                    case '\\':
                    case '^':
                    case '_':
                    case '`':
                    case '{':
                    case '|':
                    case '}':
                        return true;
                }
            }

            // A token with none of those characters still counts when it starts with '@', as in
            // "@nick".
            return tokenStart < tokenEnd && line[tokenStart] == '@';
        }

        public static IReadOnlyList<string> ParsePrefixes(string configuredPrefixes)
        {
            if (string.IsNullOrWhiteSpace(configuredPrefixes))
            {
                return Array.Empty<string>();
            }

            // Separators are commas, semicolons and whitespace; entries are trimmed, empties
            // dropped and exact duplicates removed, so "!, /;!" yields "!" and "/".
            return configuredPrefixes
                .Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
        }
    }
}
