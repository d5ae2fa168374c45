/*
 * Produces the Fun addon's command output locally: random picks from fixed phrase tables, dice and
 * coin results, named emoticon reactions, countdown sentences and IRC-formatted text. All
 * randomness comes from Random.Shared, so the static methods need no setup and can be called in
 * any order. The countdown and text-effect methods report failure through their bool result and an
 * error string instead of throwing, and they assign every out value on both paths.
 */
using System.Globalization;
using System.Text;

namespace TorreTia.App.Services;

/// Local, dependency-free fun commands for the built-in Fun addon. No network calls.
public static class FunAddonService
{
    /// <summary>
    /// Pick draws from these tables with equal weight, so adding or removing an entry changes every
    /// answer's odds.
    /// </summary>
    private static readonly string[] EightBallAnswers = new[]
    {
        "It is certain.", "Without a doubt.", "Yes - definitely.", "You may rely on it.", "Most likely.",
        "Outlook good.", "Signs point to yes.", "Reply hazy, try again.", "Ask again later.", "Better not tell you now.",
        "Cannot predict now.", "Concentrate and ask again.", "Don't count on it.", "My reply is no.", "My sources say no.",
        "Outlook not so good.", "Very doubtful."
    };

    private static readonly string[] Fortunes = new[]
    {
        "A quiet channel can still contain excellent company.",
        "The bug you cannot reproduce will return five minutes after release.",
        "Today is a good day to make a backup before changing anything important.",
        "Someone will paste exactly the log line you needed.",
        "A small improvement now will save a surprisingly large headache later.",
        "The shortest command is not always the safest command.",
        "A familiar nickname may bring unexpected good news.",
        "Your next reconnect will go more smoothly than the last one.",
        "An old IRC habit will prove useful again.",
        "Patience with a stubborn config file will be rewarded."
    };

    private static readonly string[] Excuses = new[]
    {
        "The packets took the scenic route.",
        "DNS was having an identity crisis.",
        "The server was busy contemplating its life choices.",
        "A semicolon escaped and took the configuration with it.",
        "The cache remembered something it really should have forgotten.",
        "It worked perfectly until somebody watched it.",
        "The electrons were delayed by heavy traffic.",
        "A perfectly reasonable assumption turned out to be spectacularly wrong.",
        "The daemon needed a motivational restart.",
        "The logs insist nothing happened, which is suspicious in itself."
    };

    private static readonly string[] DadJokes = new[]
    {
        "Why do programmers prefer dark mode? Because light attracts bugs.",
        "I told my computer I needed a break. It said: No problem - I'll go to sleep.",
        "Why did the developer go broke? Because they used up all their cache.",
        "I would tell you a UDP joke, but you might not get it.",
        "There are 10 kinds of people: those who understand binary and those who don't.",
        "Why was the computer cold? It left its Windows open.",
        "I tried to make a belt out of watches. It was a waist of time.",
        "What do you call a fish wearing a bow tie? Sofishticated.",
        "Why don't skeletons fight each other? They don't have the guts.",
        "I only know 25 letters of the alphabet. I don't know y."
    };

    /// <summary>
    /// The case-insensitive comparer makes "Shrug" and "SHRUG" find the same entry as "shrug".
    /// </summary>
    private static readonly Dictionary<string, string> Reactions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["shrug"] = "¯\\_(ツ)_/¯", ["tableflip"] = "(╯°□°）╯︵ ┻━┻", ["unflip"] = "┬─┬ ノ( ゜-゜ノ)",
        ["happy"] = "(＾▽＾)", ["sad"] = "(╥﹏╥)", ["lenny"] = "( ͡° ͜ʖ ͡°)",
        ["wave"] = "(＾-＾)ノ", ["cheer"] = "ヽ(•‿•)ノ", ["facepalm"] = "(－‸ლ)", ["look"] = "ಠ_ಠ"
    };

    /// <summary>
    /// The default error in TryApplyTextEffect lists these names, so they should match the switch
    /// cases there.
    /// </summary>
    public static readonly IReadOnlyList<string> TextEffectNames = new[]
    {
        "bold", "underline", "italic", "reverse", "red", "green", "blue", "purple", "rainbow"
    };

    /// Rolls 1..20 dice, each with 2..1000 sides, using <see cref="Random.Shared"/>.
    public static (IReadOnlyList<int> Rolls, int Total) Roll(int sides, int count)
    {
        // Out-of-range input is clamped rather than rejected: Roll(1, 50) becomes 20 two-sided
        // dice.
        sides = Math.Clamp(sides, 2, 1000);
        count = Math.Clamp(count, 1, 20);
        var rolls = new int[count];
        var total = 0;
        for (var i = 0; i < count; i++)
        {
            // The upper bound of Next is exclusive, so sides + 1 gives results from 1 to sides.
            // The largest total is 20 × 1000 = 20000, which fits easily in an int.
            rolls[i] = Random.Shared.Next(1, sides + 1);
            total += rolls[i];
        }
        return (rolls, total);
    }

    public static string Coin() => Random.Shared.Next(2) == 0 ? "Heads" : "Tails";
    public static string EightBall() => Pick(EightBallAnswers);
    public static string Fortune() => Pick(Fortunes);
    public static string Excuse() => Pick(Excuses);
    public static string DadJoke() => Pick(DadJokes);

    /// <summary>
    /// A new sorted array is built on each access, so callers can't alter the dictionary's keys
    /// through it.
    /// </summary>
    public static IReadOnlyCollection<string> ReactionNames => Reactions.Keys.OrderBy(x => x).ToArray();

    /// <summary>
    /// The name is trimmed first, so " wave " matches "wave".
    /// </summary>
    public static bool TryReaction(string name, out string value) => Reactions.TryGetValue(name.Trim(), out value!);

    /// Builds a concise countdown/elapsed-time sentence from an unambiguous local date and optional time.
    /// Expected usage: /countdown <YYYY-MM-DD> [HH:mm] [label].
    public static bool TryBuildCountdown(string input, out string result, out string error)
    {
        result = "";
        // The usage text is set first so that every early return passes it back without repeating
        // it.
        error = "Usage: /countdown <YYYY-MM-DD> [HH:mm] [label]";
        // Splitting drops repeated spaces, so "2030-01-01   9:05  launch" yields three parts.
        var parts = input.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return false;

        // These are exact formats. A slash date is read day first unless it starts with the year,
        // so "02/03/2030" is 2 March.
        var formats = new[] { "yyyy-MM-dd", "dd/MM/yyyy", "yyyy/M/d", "d/M/yyyy" };
        if (!DateTime.TryParseExact(parts[0], formats, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var date))
            return false;

        var labelStart = 1;
        var time = TimeSpan.Zero;
        // The second word is treated as a time only if it has a colon. Otherwise it starts the
        // label, and the target is midnight.
        if (parts.Length > 1 && parts[1].Contains(':'))
        {
            // Both patterns are tried, so "9:05" and "09:05" both parse. A word with a colon that
            // fits neither pattern fails the whole command.
            if (!TimeSpan.TryParseExact(parts[1], ["h\\:mm", "hh\\:mm"],
                CultureInfo.InvariantCulture, TimeSpanStyles.None, out time))
                return false;
            labelStart = 2;
        }

        var target = date.Date + time;
        // With no label, the target itself is shown. Calling ToString without a culture means the
        // month name follows the current culture.
        var label = labelStart < parts.Length
            ? string.Join(" ", parts.Skip(labelStart))
            : target.ToString("d MMM yyyy HH:mm");
        // The target is taken as local time and compared with the local clock.
        var difference = target - DateTime.Now;
        var finished = difference < TimeSpan.Zero;
        // Past targets are turned positive, so the same unit formatting serves both cases.
        if (finished) difference = difference.Duration();

        // Seconds are dropped. A gap of 1 day, 0 hours and 5 minutes prints "1 day, 0 hours, 5
        // minutes". Under an hour, only minutes are shown, so 40 seconds prints "0 minutes".
        var units = new List<string>();
        if (difference.Days > 0) units.Add($"{difference.Days} day{(difference.Days == 1 ? "" : "s")}");
        if (difference.Hours > 0 || difference.Days > 0) units.Add($"{difference.Hours} hour{(difference.Hours == 1 ? "" : "s")}");
        units.Add($"{difference.Minutes} minute{(difference.Minutes == 1 ? "" : "s")}");
        var elapsed = string.Join(", ", units);
        result = finished ? $"⏳ {label}: finished {elapsed} ago." : $"⏳ {label}: {elapsed} to go.";
        error = "";
        return true;
    }

    /// <summary>
    /// Next(Length) returns 0 to Length − 1, so every entry can be drawn.
    /// </summary>
    private static string Pick(string[] items) => items[Random.Shared.Next(items.Length)];

    /// Applies a simple IRC formatting effect. Sends nothing. The returned string uses IRC colour/style controls.
    public static bool TryApplyTextEffect(string effect, string text, out string formatted, out string error)
    {
        formatted = "";
        error = "";
        if (string.IsNullOrWhiteSpace(text))
        {
            error = "Enter some text to format.";
            return false;
        }

        // The IRC reset code ends every effect, so the formatting doesn't spread into whatever
        // follows in the message.
        const string reset = "\x0F";
        // A null effect becomes empty and falls to the default case. Trimming and lowercasing make
        // " Bold " work.
        switch ((effect ?? "").Trim().ToLowerInvariant())
        {
            case "bold": formatted = "\x02" + text + reset; return true;
            case "underline": formatted = "\x1F" + text + reset; return true;
            case "italic": formatted = "\x1D" + text + reset; return true;
            case "reverse": formatted = "\x16" + text + reset; return true;
            case "red": formatted = "\u000304" + text + reset; return true;
            case "green": formatted = "\u000303" + text + reset; return true;
            case "blue": formatted = "\u000312" + text + reset; return true;
            case "purple": formatted = "\u000306" + text + reset; return true;
            case "rainbow":
            {
                // Seven colour numbers are used in turn. Each has two digits so that a digit in
                // the text can't be read as part of the colour code.
                var colours = new[] { "04", "07", "08", "03", "12", "06", "13" };
                var sb = new StringBuilder();
                var colourIndex = 0;
                foreach (var ch in text)
                {
                    // Whitespace is copied without a colour code and doesn't advance the cycle. In
                    // "hi yo", h, i, y and o get colours 04, 07, 08 and 03.
                    if (char.IsWhiteSpace(ch))
                    {
                        sb.Append(ch);
                        continue;
                    }
                    sb.Append('\x03').Append(colours[colourIndex++ % colours.Length]).Append(ch);
                }
                formatted = sb.Append(reset).ToString();
                return true;
            }
            default:
                // Reaching this case leaves formatted empty.
                error = "Unknown effect. Available: " + string.Join(", ", TextEffectNames);
                return false;
        }
    }
}
