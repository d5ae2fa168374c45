/*
 * Builds slap message text aimed at a nick. BuildRandom draws an opening, a prop and an ending
 * independently from Random.Shared and joins them with spaces, writing the nick into the opening's
 * {0} slot. BuildClassic returns the one fixed trout line.
 */
namespace TorreTia.App.Services;

public static class SlapAddonService
{
    /// <summary>
    /// Every opening has exactly one {0} for string.Format, and a new entry with stray braces would
    /// throw FormatException. Each opening ends where a prop's noun phrase can follow it directly.
    /// </summary>
    private static readonly string[] Openings =
    {
        "slaps {0} with", "wallops {0} with", "bonks {0} using", "gently menaces {0} with",
        "dramatically slaps {0} with", "launches at {0}", "swats {0} with", "bops {0} with",
        "administers a precision slap to {0} with", "surprises {0} with", "politely slaps {0} with",
        "delivers express slap-mail to {0} using", "challenges {0} to a duel with", "ambushes {0} with",
        "summons and slaps {0} with", "carefully applies to {0}", "yeets toward {0}",
        "deploys against {0}", "catapults at {0}", "gives {0} the business end of",
        "introduces {0} to", "interrupts {0} with", "reboots {0}'s attitude using",
        "debugs {0} with"
    };

    /// <summary>
    /// Props are inserted verbatim by interpolation rather than through Format, so braces here
    /// would not be treated as placeholders.
    /// </summary>
    private static readonly string[] Props =
    {
        "a large trout", "an outrageously oversized salmon", "a rubber chicken wearing sunglasses",
        "a stale baguette of questionable structural integrity", "a pool noodle certified for combat",
        "a keyboard missing only the Escape key", "a suspiciously aerodynamic turnip",
        "a squeaky inflatable hammer", "a frozen haddock from 1998",
        "a wet newspaper rolled to enterprise grade", "a tiny cactus in a party hat",
        "a cardboard tube labelled HIGH TECHNOLOGY", "a foam sword blessed by three IRCops",
        "a disco-flavoured mackerel", "a pillow full of obsolete floppy disks",
        "a 56k modem making the handshake noise", "a glitter cannon with poor impulse control",
        "a wheel of cheese with administrator privileges", "a wildly overclocked toaster",
        "a sock containing exactly one LEGO brick", "a giant novelty mouse cursor",
        "a CRT monitor screensaver", "a bucket of cold spaghetti", "a haunted USB cable",
        "a laminated copy of RFC 1459", "a baguette running Windows ME",
        "a banana with a static IP", "a packet of angry marshmallows",
        "a garden gnome promoted to senior management", "a floppy disk labelled VERY IMPORTANT",
        "an ethernet cable tied in seventeen knots", "a pineapple wearing a tiny fedora",
        "a moon-sized marshmallow", "a deprecated Java applet",
        "a fax machine from another dimension", "a suspiciously confident potato",
        "a chair that squeaks only during meetings", "an unopened box of Windows Vista",
        "a ceremonial IRC trout", "a keyboard made entirely of F1 keys"
    };

    /// <summary>
    /// Endings follow the prop and carry the sentence's closing punctuation.
    /// </summary>
    private static readonly string[] Endings =
    {
        "and declares the matter professionally resolved.", "then files the incident under 'probably fine'.",
        "before pretending absolutely nothing happened.", "and awards them +1 confusion.",
        "then blames network lag.", "while the channel provides completely unhelpful commentary.",
        "and immediately requests a replay in slow motion.", "then sends the trout an invoice for overtime.",
        "with enough enthusiasm to wake NickServ.", "and somehow earns an achievement for it.",
        "before checking whether that was covered by the AUP.", "and marks the ticket as 'works as designed'.",
        "then hides behind ChanServ.", "causing three bots to reconsider their life choices.",
        "and calls it preventative maintenance.", "then performs a completely unnecessary victory lap.",
        "while insisting this is standard troubleshooting procedure.", "and resets the slap counter back to zero.",
        "before blaming DNS, naturally.", "and waits for the inevitable 'lol'.",
        "then updates the changelog to say 'minor adjustment'.", "and claims it passed QA.",
        "before offering the trout technical support.", "and leaves behind a small cloud of dramatic punctuation.",
        "then asks everyone to remain calm.", "and receives absolutely no warranty coverage.",
        "before the helpdesk closes the ticket as user error.", "and somehow improves the ping by 2ms.",
        "then quietly puts the emergency trout back under the desk.", "and schedules a follow-up slap for version 2.0."
    };

    /// <summary>
    /// 24 openings × 40 props × 30 endings gives 28,800; the cast to long comes before the
    /// multiplication.
    /// </summary>
    public static long PossibleCombinationCount => (long)Openings.Length * Props.Length * Endings.Length;

    /// <summary>
    /// The nick is a Format argument, not the format string, so braces in a nick are harmless. For
    /// example, "bob" with "bonks {0} using", "a large trout" and "then blames network lag." gives
    /// "bonks bob using a large trout then blames network lag.". The text starts with the verb and
    /// names no sender.
    /// </summary>
    public static string BuildRandom(string nick)
    {
        var opening = Openings[Random.Shared.Next(Openings.Length)];
        var prop = Props[Random.Shared.Next(Props.Length)];
        var ending = Endings[Random.Shared.Next(Endings.Length)];
        return $"{string.Format(opening, nick)} {prop} {ending}";
    }

    /// <summary>
    /// Plain concatenation with no trailing period; a null nick leaves a double space.
    /// </summary>
    public static string BuildClassic(string nick)
        => "slaps " + nick + " around a bit with a large trout";
}
