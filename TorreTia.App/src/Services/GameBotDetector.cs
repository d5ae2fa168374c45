/*
 * Scans one chat line for signs that it came from a game bot and sets a separate flag for each
 * kind of sign found: a game name, a question, an answer, a score, round or turn control, and a
 * player prompt. Classify only collects these flags. DistinctSignalCount counts how many are set,
 * so a caller can require several kinds together instead of trusting a single match.
 */
using System.Text.RegularExpressions;

namespace TorreTia.App.Services;

/// Flags combinations of generic IRC game-bot signs.
internal static class GameBotDetector
{
    /// <summary>
    /// Matches "q5", "q #12" or "question 3" at the start of the line or after whitespace. The
    /// closing \b rejects "q12a", because the number must end at a word boundary.
    /// </summary>
    private static readonly Regex NumberedQuestionRegex = new(@"(?:^|\s)(?:q(?:uestion)?\s*#?\d+|question\s+\d+)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex RoundRegex = new(@"(?:^|\s)(?:round|level)\s*#?\d+\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    internal static GameBotSignal Classify(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return GameBotSignal.None;

        // The input is lowercased with the invariant culture so the lowercase needles below match.
        // string.Contains compares ordinally.
        var lower = text.Trim().ToLowerInvariant();
        var signal = GameBotSignal.None;

        if (ContainsAny(lower, "trivia", "hangman", "scrabble", "duckhunt", "duck hunt",
            "word scramble", "unscramble", "quiz game", "uno game", "ludo", "coinflip",
            "coin flip", "expedition"))
            signal |= GameBotSignal.NamedGame;

        if (NumberedQuestionRegex.IsMatch(lower) || ContainsAny(lower,
            "next question", "here is your question", "question:", "category:"))
            signal |= GameBotSignal.Question;

        if (ContainsAny(lower, "correct answer", "the answer was", "answer was", "incorrect answer",
            "wrong answer", "time's up", "times up", "no one got it", "correct!", "is correct"))
            signal |= GameBotSignal.Answer;

        // The leading spaces stop " points" from matching inside words like "checkpoints".
        if (ContainsAny(lower, "leaderboard", "high score", "top players", "top scores", " points",
            " point)", " points)", "score:", "scores:", "wins the game", "winner:", "winner is"))
            signal |= GameBotSignal.Score;

        if (RoundRegex.IsMatch(lower) || ContainsAny(lower, "game started", "game has started",
            "starting game", "game over", "game ended", "next round", "round over", "new round",
            "your turn", "turn:", "drawing a card", "draw a card"))
            signal |= GameBotSignal.RoundOrControl;

        if (ContainsAny(lower, "join the game", "type !join", "use !join", "players:", "player joined",
            "has joined the game", "ready to play", "type !play", "use !play", "guess the",
            "submit your answer"))
            signal |= GameBotSignal.PlayerPrompt;

        return signal;
    }

    /// <summary>
    /// Counts the set bits in the flag value by shifting it right one bit at a time. A value with
    /// bits 0b101 gives 2.
    /// </summary>
    internal static int DistinctSignalCount(GameBotSignal signal)
    {
        int value = (int)signal;
        int count = 0;
        for (; value != 0; value >>= 1)
            count += value & 1;
        return count;
    }

    /// <summary>
    /// Returns true as soon as one needle is found, so each check stops at its first match.
    /// </summary>
    private static bool ContainsAny(string haystack, params string[] needles)
        => needles.Any(haystack.Contains);
}
