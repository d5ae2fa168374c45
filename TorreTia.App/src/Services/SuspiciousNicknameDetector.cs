/*
 * Scores a nickname from 0 to 100 by adding fixed points for each suspicious trait it finds,
 * recording one reason string per trait that fired. Analyze first measures layout traits such as
 * length, symbol count and density, separator runs, trailing symbols, letter/digit switching and
 * fragmenting. It then matches word lists against lowercased readings of the name in which common
 * digit and symbol look-alikes are turned back into letters. The helpers hold no state, and each
 * call works only on the nickname it is given. ThresholdFor maps a sensitivity level to the cutoff
 * score, where higher sensitivity means a lower cutoff.
 */
using TorreTia.App.Models;

namespace TorreTia.App.Services;

public static class SuspiciousNicknameDetector
{
    /// <summary>
    /// Score is already capped at 100, and Reasons lists the fired rules in the order Analyze
    /// checked them.
    /// </summary>
    public sealed class Result
    {
        public int Score { get; init; }
        public List<string> Reasons { get; init; } = new();
    }

    /// <summary>
    /// Low gives 90 and High gives 70; every other value, including any unlisted enum value, gives
    /// 80.
    /// </summary>
    public static int ThresholdFor(SuspiciousNicknameSensitivity sensitivity) => sensitivity switch
    {
        SuspiciousNicknameSensitivity.Low => 90,
        SuspiciousNicknameSensitivity.High => 70,
        _ => 80
    };

    public static Result Analyze(string nickname)
    {
        // A null nickname is treated as empty, and an empty one returns a score of 0 with no
        // reasons, so later code can assume at least one character.
        nickname ??= string.Empty;
        var reasons = new List<string>();
        if (nickname.Length == 0) return new Result { Score = 0, Reasons = reasons };

        int length = nickname.Length;
        int letters = nickname.Count(char.IsLetter);
        int digits = nickname.Count(char.IsDigit);
        int symbolLike = nickname.Count(c => !char.IsLetterOrDigit(c));
        // Underscores and hyphens are excluded here because they are ordinary in nicknames.
        int externalSymbolLike = nickname.Count(c => !char.IsLetterOrDigit(c) && c is not '_' and not '-');
        // They only count once at least two other symbols are present. For example, "john_doe"
        // gives 0 and "a_b-c!!" gives 4 (two external symbols, so all four symbols count).
        int effectiveSymbolLike = externalSymbolLike >= 2 ? symbolLike : externalSymbolLike;
        int score = 0;

        if (length >= 20) { score += 10; reasons.Add("very long nickname"); }
        else if (length >= 15) { score += 8; reasons.Add("long nickname"); }

        if (effectiveSymbolLike >= 8) { score += 20; reasons.Add("very heavy punctuation/symbol use"); }
        else if (effectiveSymbolLike >= 4) { score += 15; reasons.Add("heavy punctuation/symbol use"); }
        else if (effectiveSymbolLike >= 2) { score += 7; reasons.Add("several punctuation/symbol characters"); }

        // Uses integer percent. With length 12 and 3 symbols, 300/12 = 25, so this fires.
        if (length >= 8 && effectiveSymbolLike * 100 / length >= 25) { score += 15; reasons.Add("high symbol density"); }

        int longestSeparatorRun = 0;
        int currentSeparatorRun = 0;
        foreach (char c in nickname)
        {
            // Uses the same exclusion as externalSymbolLike, so "..." forms a run of 3 but "___"
            // resets the run each time.
            bool separator = !char.IsLetterOrDigit(c) && c != '_' && c != '-';
            if (separator) { currentSeparatorRun++; longestSeparatorRun = Math.Max(longestSeparatorRun, currentSeparatorRun); }
            else currentSeparatorRun = 0;
        }
        if (longestSeparatorRun >= 3) { score += 20; reasons.Add("repeated punctuation/separators"); }

        int trailing = 0;
        // Unlike the separator run, this counts underscores and hyphens too. Any non-alphanumeric
        // character at the end extends the run.
        for (int i = nickname.Length - 1; i >= 0 && !char.IsLetterOrDigit(nickname[i]); i--) trailing++;
        if (trailing >= 4) { score += 15; reasons.Add("long trailing symbol run"); }
        else if (trailing >= 2) { score += 7; reasons.Add("trailing symbols"); }

        if (letters > 0 && digits >= 3) { score += 10; reasons.Add("mixed letters and several digits"); }

        // Frequent switches between letters and digits are common in generated names.
        int alnumSwitches = 0;
        int previousAlnumKind = 0;
        foreach (char c in nickname)
        {
            // Symbols get kind 0 and do not reset previousAlnumKind, so "a-1" still counts as one
            // switch and "a1b2" gives 3.
            int kind = char.IsLetter(c) ? 1 : char.IsDigit(c) ? 2 : 0;
            if (kind != 0 && previousAlnumKind != 0 && kind != previousAlnumKind) alnumSwitches++;
            if (kind != 0) previousAlnumKind = kind;
        }
        if (alnumSwitches >= 3) { score += 12; reasons.Add("frequent letter/number switching"); }
        else if (alnumSwitches == 2 && digits >= 2) { score += 7; reasons.Add("mixed letter/number pattern"); }

        // Splits on every non-alphanumeric character. Adjacent separators produce no empty
        // fragment, and the last fragment is flushed after the loop.
        var fragments = new List<string>();
        var current = new System.Text.StringBuilder();
        foreach (char c in nickname)
        {
            if (char.IsLetterOrDigit(c)) current.Append(c);
            else if (current.Length > 0) { fragments.Add(current.ToString()); current.Clear(); }
        }
        if (current.Length > 0) fragments.Add(current.ToString());

        int shortFragments = fragments.Count(f => f.Length <= 3);
        if (fragments.Count >= 4 && shortFragments >= 3) { score += 22; reasons.Add("many short nickname fragments"); }
        else if (fragments.Count >= 3 && shortFragments >= 2 && effectiveSymbolLike >= 3) { score += 12; reasons.Add("fragmented nickname structure"); }

        // Applies the same rule as effectiveSymbolLike, so hyphens and underscores only join the
        // distinct set when two other symbols exist.
        int distinctSymbols = (externalSymbolLike >= 2
            ? nickname.Where(c => !char.IsLetterOrDigit(c))
            : nickname.Where(c => !char.IsLetterOrDigit(c) && c != '_' && c != '-')).Distinct().Count();
        if (effectiveSymbolLike >= 4 && distinctSymbols >= 3) { score += 12; reasons.Add("many different symbol characters"); }

        // Combined signal: lightly stylised nicknames are common, but strong stylisation
        // plus digit/symbol insertions is more suspicious than one feature alone.
        if (letters > 0 && digits >= 2 && effectiveSymbolLike >= 3) { score += 12; reasons.Add("mixed letters, numbers and symbols"); }

        // The normalized form is lowercase, has look-alike digits and symbols replaced, and drops
        // every other symbol. Because the comparison below ignores case, normalizedChanged is true
        // only when something was substituted or removed.
        string normalized = NormalizeObfuscatedNickname(nickname, out int obfuscationSubstitutions, out int embeddedSeparators);
        bool normalizedChanged = !string.Equals(normalized, nickname, StringComparison.OrdinalIgnoreCase);

        // Both counters start at 1, which is valid because the nickname is known to be non-empty.
        // Equal letters are compared case-insensitively, so "aAaAa" is a run of 5.
        int longestLetterRun = 1, currentLetterRun = 1;
        for (int i = 1; i < nickname.Length; i++)
        {
            if (char.IsLetter(nickname[i]) && char.IsLetter(nickname[i - 1]) && char.ToLowerInvariant(nickname[i]) == char.ToLowerInvariant(nickname[i - 1]))
            { currentLetterRun++; longestLetterRun = Math.Max(longestLetterRun, currentLetterRun); }
            else currentLetterRun = 1;
        }
        if (longestLetterRun >= 5 && letters >= 10)
        {
            score += 12;
            reasons.Add("deliberately elongated letter run");
        }

        bool containsAlmostForbiddenWord = ContainsAny(normalized, "handicap", "handicaped", "handicapped", "hndicap", "hndicaped", "hndicapped");
        // Elongation alone is not enough. There must also be at least one substitution or a
        // separator inside the word, and the normalized text must be at least 12 characters long.
        bool hasElongationObfuscation = longestLetterRun >= 5 && (obfuscationSubstitutions > 0 || embeddedSeparators >= 1) && normalized.Length >= 12;
        // Needs three or more combined substitutions and embedded separators, at least one of
        // which is a separator.
        bool hasLayeredObfuscation = normalized.Length >= 10 && obfuscationSubstitutions + embeddedSeparators >= 3 && embeddedSeparators >= 1;

        // Only one of these two bonuses can apply, and the elongation case takes precedence.
        if (containsAlmostForbiddenWord && hasElongationObfuscation)
        {
            score += 60;
            reasons.Add("recognisable targeted wording hidden by elongation/obfuscation");
        }
        else if (containsAlmostForbiddenWord && hasLayeredObfuscation)
        {
            score += 45;
            reasons.Add("recognisable targeted wording hidden by layered obfuscation");
        }

        // Collapsing doubled letters lets elongated spellings match the lists. Words that are
        // spelled with a doubled letter are also checked against the uncollapsed normalized text,
        // because collapsing would break them.
        string collapsed = CollapseRepeatedLetters(normalized);
        bool containsHostileWord = ContainsAny(collapsed, "stupid", "stpid", "stoopid", "idiot", "moron", "dumb") || ContainsAny(normalized, "stoopid");
        bool containsInsultWord = ContainsAny(collapsed, "jerk", "jerks", "loser", "losers", "fool", "fools") || ContainsAny(normalized, "fool", "fools");
        int caseTransitions = CountLetterCaseTransitions(nickname);
        // Mixed casing counts as a single indicator, however many case transitions there are.
        int obfuscationIndicators = obfuscationSubstitutions + embeddedSeparators + (caseTransitions >= 2 ? 1 : 0);
        if (containsHostileWord && containsInsultWord && normalizedChanged && obfuscationIndicators >= 2)
        {
            score += 82;
            reasons.Add("multiple hostile words hidden by nickname obfuscation");
        }

        // A direct phrase match takes the else branch out of play, so this bonus never adds to the
        // 85 or 75 below.
        if (ContainsAny(normalized, "nastyass", "asswipe", "asswiper", "dirtyass"))
        {
            score += 70;
            reasons.Add("recognisable abusive phrase hidden by obfuscation");
        }
        else
        {
            // This second reading maps '|' to 'l' instead of 'i', so each word list is tried under
            // both interpretations.
            string abuse = NormalizeForAbuseDetection(nickname);
            bool hasModifier = ContainsAny(normalized, "dirty", "dyrty", "nasty") || ContainsAny(abuse, "dirty", "dyrty", "nasty");
            bool hasTarget = ContainsAny(normalized, "ass", "pig", "pigs", "pgs", "wipe", "wiper") || ContainsAny(abuse, "ass", "pig", "pigs", "pgs", "wipe", "wiper");
            bool hasDirectTarget = ContainsAny(normalized, "slut") || ContainsAny(abuse, "slut");
            // Both strings are already lowercase, so an ordinal comparison is enough here.
            bool channelDirected = normalized.Contains("channel", StringComparison.Ordinal) || abuse.Contains("channel", StringComparison.Ordinal);

            if (hasModifier && hasDirectTarget)
            {
                score += 85;
                reasons.Add("combined abusive wording in the nickname");
            }
            else if (hasModifier && hasTarget && (channelDirected || normalized.Length >= 12))
            {
                score += 75;
                reasons.Add("combined hostile/insult wording in an obfuscated nickname");
            }
        }

        int upper = nickname.Count(char.IsUpper);
        int lower = nickname.Count(char.IsLower);
        int transitions = CountLetterCaseTransitions(nickname);
        // All four conditions must hold: a length of 10 or more, at least 2 effective symbols, at
        // least 3 letters of each case, and at least 4 case transitions.
        bool irregularCase = length >= 10 && effectiveSymbolLike >= 2 && upper >= 3 && lower >= 3 && transitions >= 4;
        if (irregularCase) { score += 6; reasons.Add("irregular mixed-case pattern"); }

        // Recounts seven of the earlier conditions, so a name that trips four or more of them
        // earns an extra bonus on top of the points each one already added.
        int combined = 0;
        if (effectiveSymbolLike >= 4) combined++;
        if (length >= 8 && effectiveSymbolLike * 100 / length >= 25) combined++;
        if (longestSeparatorRun >= 3) combined++;
        if (fragments.Count >= 4 && shortFragments >= 3) combined++;
        if (effectiveSymbolLike >= 4 && distinctSymbols >= 3) combined++;
        if (letters > 0 && digits >= 2 && effectiveSymbolLike >= 3) combined++;
        if (irregularCase) combined++;
        if (combined >= 5) { score += 14; reasons.Add("multiple suspicious nickname patterns combined"); }
        else if (combined == 4) { score += 8; reasons.Add("several suspicious nickname patterns combined"); }

        // Dictionary-independent word-like signal.
        var lettersOnly = nickname.Where(char.IsLetter).ToArray();
        if (lettersOnly.Length >= 9)
        {
            int vowels = lettersOnly.Count(c => "aeiouAEIOU".Contains(c));
            // Only ASCII vowels count. For example, 9 letters with 1 vowel gives 100/9 = 11, which
            // is at or under the limit and fires.
            if (vowels * 100 / lettersOnly.Length <= 11)
            {
                score += 8;
                reasons.Add("low word-like structure");
            }
        }

        // The individual bonuses can add up to well over 100, so the total is clamped here.
        return new Result { Score = Math.Min(100, score), Reasons = reasons };
    }

    private static string NormalizeObfuscatedNickname(string nickname, out int substitutions, out int embeddedSeparators)
    {
        substitutions = 0;
        embeddedSeparators = 0;
        var output = new System.Text.StringBuilder(nickname.Length);

        for (int i = 0; i < nickname.Length; i++)
        {
            char c = nickname[i];
            char? replacement = c switch
            {
                '0' => 'o',
                '1' or '!' or '|' => 'i',
                '3' => 'e',
                '4' or '@' => 'a',
                '5' or '$' => 's',
                '7' or '+' => 't',
                '8' => 'b',
                _ => null
            };

            if (replacement is char substitute)
            {
                output.Append(substitute);
                substitutions++;
                continue;
            }

            if (char.IsLetterOrDigit(c))
            {
                output.Append(char.ToLowerInvariant(c));
            }
            else
            {
                // Neighbours are checked in the original string. For example, in "st.upid" the '.'
                // lies between 't' and 'u', which counts as 1, but a leading or trailing symbol
                // never counts.
                bool between = i > 0 && char.IsLetterOrDigit(nickname[i - 1]) && i + 1 < nickname.Length && char.IsLetterOrDigit(nickname[i + 1]);
                if (between) embeddedSeparators++;
            }
        }

        return output.ToString();
    }

    /// <summary>
    /// Performs the same substitution as above except that '|' becomes 'l'. It keeps no counts and
    /// silently drops every other symbol.
    /// </summary>
    private static string NormalizeForAbuseDetection(string nickname)
    {
        var output = new System.Text.StringBuilder(nickname.Length);
        foreach (char c in nickname)
        {
            char? replacement = c switch
            {
                '0' => 'o',
                '1' or '!' => 'i',
                '|' => 'l',
                '3' => 'e',
                '4' or '@' => 'a',
                '5' or '$' => 's',
                '7' or '+' => 't',
                '8' => 'b',
                _ => null
            };

            if (replacement is char substitute) output.Append(substitute);
            else if (char.IsLetterOrDigit(c)) output.Append(char.ToLowerInvariant(c));
        }

        return output.ToString();
    }

    /// <summary>
    /// Symbols and digits are skipped, so transitions are counted between successive letters only.
    /// For example, "aB-cD" gives 3. Letters that are not uppercase are treated as lowercase.
    /// </summary>
    private static int CountLetterCaseTransitions(string value)
    {
        int transitions = 0;
        int previousKind = 0;
        foreach (char c in value)
        {
            if (!char.IsLetter(c)) continue;
            int kind = char.IsUpper(c) ? 2 : 1;
            if (previousKind != 0 && kind != previousKind) transitions++;
            previousKind = kind;
        }

        return transitions;
    }

    /// <summary>
    /// Lowercases the input and removes repeated adjacent letters, so "sttuupid" becomes "stupid".
    /// Any non-letter resets the comparison, so letters on either side of it are never merged.
    /// </summary>
    private static string CollapseRepeatedLetters(string value)
    {
        if (string.IsNullOrEmpty(value)) return value;

        var output = new System.Text.StringBuilder(value.Length);
        char previous = '\0';
        foreach (char raw in value)
        {
            char current = char.ToLowerInvariant(raw);
            if (char.IsLetter(current) && current == previous) continue;
            output.Append(current);
            previous = char.IsLetter(current) ? current : '\0';
        }

        return output.ToString();
    }

    /// <summary>
    /// This is a case-sensitive ordinal substring test, so callers pass lowercased text and
    /// lowercase needles.
    /// </summary>
    private static bool ContainsAny(string value, params string[] needles)
        => needles.Any(needle => value.Contains(needle, StringComparison.Ordinal));
}
