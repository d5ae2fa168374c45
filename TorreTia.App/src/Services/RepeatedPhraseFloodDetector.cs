namespace TorreTia.App.Services;

/// <summary>
/// Detects a message made almost entirely of one short phrase repeated many
/// times in a row, typed with nothing separating them - each repetition is an
/// exact substring of a longer single message.
/// Pure function, no networking/state - safe to unit test.
/// </summary>
public static class RepeatedPhraseFloodDetector
{
    public readonly record struct Match(string Phrase, int Repetitions, int StartOffset);

    /// <summary>
    /// Finds the strongest repeated-phrase run in <paramref name="text"/>, or
    /// null when none clears the thresholds. Phrase lengths from
    /// <paramref name="minimumPhraseLength"/> to <paramref name="maximumPhraseLength"/>
    /// are tried; the first (shortest) qualifying phrase found wins at the
    /// earliest possible offset. Deliberately case-insensitive and limited to
    /// phrases holding at least two different letters, so stretched words and
    /// keyboard art or graphic punctuation are not enough to trigger on their own.
    /// </summary>
    public static Match? Find(string text, int minimumPhraseLength, int maximumPhraseLength,
                              int minimumRepetitions, int minimumMessageLength)
    {
        if (string.IsNullOrEmpty(text)) return null;
        // Inputs are clamped as follows: phrases 8–48 characters, repetitions 5–30, message length
        // 160–4000. The maximum phrase length is never below the minimum.
        minimumPhraseLength = Math.Clamp(minimumPhraseLength, 8, 48);
        maximumPhraseLength = Math.Clamp(maximumPhraseLength, minimumPhraseLength, 48);
        minimumRepetitions = Math.Clamp(minimumRepetitions, 5, 30);
        minimumMessageLength = Math.Clamp(minimumMessageLength, 160, 4000);
        if (text.Length < minimumMessageLength) return null;

        // Cap how much of an enormous message is examined, so one giant input
        // can't turn this into an unbounded scan.
        string scan = text.Length > 4_096
            ? text[..4_096]
            : text;

        for (int length = minimumPhraseLength; length <= maximumPhraseLength; length++)
        {
            // For example, an 8-character phrase repeated 5 times needs 40 characters of scan.
            int spanNeeded = length * minimumRepetitions;
            if (spanNeeded > scan.Length) continue;

            // Every offset is tried for a shorter length before any longer length, so a shorter
            // phrase beats a longer one found earlier in the text.
            for (int start = 0; start <= scan.Length - spanNeeded; start++)
            {
                if (!HasTwoDistinctLetters(scan, start, length)) continue;

                int repetitions = 1;
                // Each following block is compared with the first. Counting stops at the first
                // mismatch or when the scan ends; six back-to-back copies give 6.
                while (start + (repetitions + 1) * length <= scan.Length
                       && string.Compare(scan, start, scan, start + repetitions * length, length,
                                         StringComparison.OrdinalIgnoreCase) == 0)
                    repetitions++;

                if (repetitions >= minimumRepetitions)
                    return new Match(scan.Substring(start, length), repetitions, start);
            }
        }

        return null;
    }

    private static bool HasTwoDistinctLetters(string text, int start, int length)
    {
        // '\0' is not a letter, so it cannot collide with a real first letter.
        char letter = '\0';
        for (int i = 0; i < length; i++)
        {
            // Lower-casing makes "A" and "a" one letter, consistent with the ignore-case
            // comparison.
            char c = char.ToLowerInvariant(text[start + i]);
            if (char.IsLetter(c))
            {
                if (letter == 0)
                {
                    letter = c;
                }
                else if (letter != c)
                {
                    return true;
                }
            }
        }

        return false;
    }
}
