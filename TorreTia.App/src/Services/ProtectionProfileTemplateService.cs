/*
 * Produces a new protection profile by applying one of five named presets to a copy of an existing
 * profile. Apply clones the source, forces simulation mode and a fixed set of option switches,
 * then dispatches on the preset name. Each preset routine writes clone, join-flood and nick-flood
 * thresholds directly and fills takeover, text, mention, CTCP and invite settings through shared
 * Set helpers. Last, the nickname, identity and phrase protections are switched on only when the
 * copy already carries patterns for them, and the source profile itself is left unchanged.
 */
using System;
using System.Text.Json;
using TorreTia.App.Models;

namespace TorreTia.App.Services;

public static class ProtectionProfileTemplateService
{
    /// <summary>
    /// These strings must equal the case labels in Apply character for character, including case
    /// and spaces; any other name makes Apply throw ArgumentException.
    /// </summary>
    public static readonly string[] TemplateNames =
    {
        "Relaxed",
        "Normal",
        "Busy public channel",
        "Strict",
        "Bot-heavy"
    };

    public static ChannelProtectionProfile Apply(string templateName, ChannelProtectionProfile source)
    {
        // Every change below goes to this copy, so a caller can discard the result without
        // touching the source.
        var profile = Clone(source);

        // Templates are safe starter profiles. They start in Simulation,
        // preserve custom words/patterns/channel delivery keys, and enable
        // the major protections without hiding the detailed controls.
        profile.Mode = ProtectionRunMode.Simulation;
        // These switches are identical for every preset and overwrite whatever the source had;
        // none of the preset routines changes them afterwards.
        profile.Options.TextProtectionsEnabled = true;
        profile.Options.CtcpDccProtectionsEnabled = true;
        profile.Options.AllOtherProtectionsEnabled = true;
        profile.Options.EnforceBans = true;
        profile.Options.IrcOpsImmune = true;
        profile.Options.OwnersAdminsImmune = true;
        profile.Options.OpsImmune = true;
        profile.Options.HalfopsImmune = true;
        profile.Options.IgnoreBroadBans = true;
        profile.Options.DetectBansAgainstYou = true;

        // The switch compares strings ordinally, so "normal" or "Busy" falls to the default case
        // and throws.
        switch (templateName)
        {
            case "Relaxed":
                ApplyRelaxed(profile);
                break;
            case "Normal":
                ApplyNormal(profile);
                break;
            case "Busy public channel":
                ApplyBusy(profile);
                break;
            case "Strict":
                ApplyStrict(profile);
                break;
            case "Bot-heavy":
                ApplyBotHeavy(profile);
                break;
            default:
                throw new ArgumentException("Unknown protection template.", nameof(templateName));
        }

        // Enabled follows pattern presence: a source with two nickname patterns gets the check on,
        // and one with none gets it off even if it was on before.
        profile.NicknameProtection.Enabled = profile.NicknameProtection.Patterns.Count > 0;
        // Identity protection turns on if any one of its four pattern lists is non-empty.
        profile.UserIdentityProtection.Enabled = profile.UserIdentityProtection.IdentPatterns.Count > 0
            || profile.UserIdentityProtection.HostPatterns.Count > 0
            || profile.UserIdentityProtection.AccountPatterns.Count > 0
            || profile.UserIdentityProtection.RealNamePatterns.Count > 0;
        profile.PhraseProtection.Enabled = profile.PhraseProtection.Patterns.Count > 0;
        return profile;
    }

    private static ChannelProtectionProfile Clone(ChannelProtectionProfile source)
    {
        // Default serializer options are used here, so enums travel as numbers; only the
        // properties the serializer writes survive into the copy.
        string json = JsonSerializer.Serialize(source);
        return JsonSerializer.Deserialize<ChannelProtectionProfile>(json)
               ?? throw new InvalidOperationException("The selected protection profile could not be copied.");
    }

    /// <summary>
    /// Relaxed is the only preset that turns the takeover checks off, though their counts are still
    /// stored.
    /// </summary>
    private static void ApplyRelaxed(ChannelProtectionProfile p)
    {
        p.CloneProtection.Enabled = true;
        p.CloneProtection.WarnThreshold = 3;
        p.CloneProtection.MaxThreshold = 6;

        p.JoinFlood.JoinPartFloodEnabled = true;
        p.JoinFlood.JoinPartFloodCount = 6;
        p.JoinFlood.JoinPartFloodWindowSeconds = 15;
        p.JoinFlood.MassJoinEnabled = true;
        p.JoinFlood.MassJoinMinJoins = 12;
        p.JoinFlood.MassJoinMaxJoins = 16;
        p.JoinFlood.MassJoinWindowSeconds = 6;

        p.Options.NickFloodEnabled = true;
        p.Options.NickFloodCount = 6;
        p.Options.NickFloodWindowSeconds = 30;

        SetTakeover(p, enabled: false, deops: 4, kicks: 5, banUsers: 5, bans: 5);
        SetText(p, bytes: 700, lines: 8, repeat: 4, notices: 8, capsPercent: 85,
            capsMin: 18, attributeFlood: 10, attributeAbuse: 10);
        SetMention(p, enabled: true, single: 8, rolling: 12, seconds: 20);
        SetCtcp(p, enabled: true, requests: 6, seconds: 15, countActions: false, actionCount: 14);
        SetInvite(p, enabled: true, single: 4, rolling: 4, seconds: 45);
    }

    /// <summary>
    /// Normal takes middle values, for example clone warn 2 and max 4, and a join-part flood of 5
    /// in 10 seconds.
    /// </summary>
    private static void ApplyNormal(ChannelProtectionProfile p)
    {
        p.CloneProtection.Enabled = true;
        p.CloneProtection.WarnThreshold = 2;
        p.CloneProtection.MaxThreshold = 4;

        p.JoinFlood.JoinPartFloodEnabled = true;
        p.JoinFlood.JoinPartFloodCount = 5;
        p.JoinFlood.JoinPartFloodWindowSeconds = 10;
        p.JoinFlood.MassJoinEnabled = true;
        p.JoinFlood.MassJoinMinJoins = 8;
        p.JoinFlood.MassJoinMaxJoins = 12;
        p.JoinFlood.MassJoinWindowSeconds = 5;

        p.Options.NickFloodEnabled = true;
        p.Options.NickFloodCount = 4;
        p.Options.NickFloodWindowSeconds = 30;

        SetTakeover(p, enabled: true, deops: 3, kicks: 4, banUsers: 4, bans: 4);
        SetText(p, bytes: 500, lines: 6, repeat: 3, notices: 6, capsPercent: 75,
            capsMin: 12, attributeFlood: 8, attributeAbuse: 7);
        SetMention(p, enabled: true, single: 5, rolling: 8, seconds: 15);
        SetCtcp(p, enabled: true, requests: 4, seconds: 10, countActions: false, actionCount: 10);
        SetInvite(p, enabled: true, single: 3, rolling: 3, seconds: 30);
    }

    /// <summary>
    /// Busy raises volume limits above Normal, such as mass join 12 to 18 and 750 text bytes, while
    /// keeping Normal's takeover counts.
    /// </summary>
    private static void ApplyBusy(ChannelProtectionProfile p)
    {
        p.CloneProtection.Enabled = true;
        p.CloneProtection.WarnThreshold = 3;
        p.CloneProtection.MaxThreshold = 5;

        p.JoinFlood.JoinPartFloodEnabled = true;
        p.JoinFlood.JoinPartFloodCount = 6;
        p.JoinFlood.JoinPartFloodWindowSeconds = 10;
        p.JoinFlood.MassJoinEnabled = true;
        p.JoinFlood.MassJoinMinJoins = 12;
        p.JoinFlood.MassJoinMaxJoins = 18;
        p.JoinFlood.MassJoinWindowSeconds = 5;

        p.Options.NickFloodEnabled = true;
        p.Options.NickFloodCount = 5;
        p.Options.NickFloodWindowSeconds = 25;

        SetTakeover(p, enabled: true, deops: 3, kicks: 4, banUsers: 4, bans: 4);
        SetText(p, bytes: 750, lines: 8, repeat: 4, notices: 8, capsPercent: 80,
            capsMin: 14, attributeFlood: 10, attributeAbuse: 9);
        SetMention(p, enabled: true, single: 6, rolling: 10, seconds: 15);
        SetCtcp(p, enabled: true, requests: 5, seconds: 10, countActions: false, actionCount: 12);
        SetInvite(p, enabled: true, single: 3, rolling: 3, seconds: 30);
    }

    /// <summary>
    /// Strict has the lowest values of the five presets for settings such as clone max 3, join-part
    /// count 3 and text bytes 350. It is also the only preset that counts CTCP actions.
    /// </summary>
    private static void ApplyStrict(ChannelProtectionProfile p)
    {
        p.CloneProtection.Enabled = true;
        p.CloneProtection.WarnThreshold = 2;
        p.CloneProtection.MaxThreshold = 3;

        p.JoinFlood.JoinPartFloodEnabled = true;
        p.JoinFlood.JoinPartFloodCount = 3;
        p.JoinFlood.JoinPartFloodWindowSeconds = 10;
        p.JoinFlood.MassJoinEnabled = true;
        p.JoinFlood.MassJoinMinJoins = 6;
        p.JoinFlood.MassJoinMaxJoins = 8;
        p.JoinFlood.MassJoinWindowSeconds = 5;

        p.Options.NickFloodEnabled = true;
        p.Options.NickFloodCount = 3;
        p.Options.NickFloodWindowSeconds = 30;

        SetTakeover(p, enabled: true, deops: 2, kicks: 3, banUsers: 3, bans: 3);
        SetText(p, bytes: 350, lines: 5, repeat: 3, notices: 5, capsPercent: 70,
            capsMin: 10, attributeFlood: 6, attributeAbuse: 5);
        SetMention(p, enabled: true, single: 4, rolling: 6, seconds: 12);
        SetCtcp(p, enabled: true, requests: 3, seconds: 10, countActions: true, actionCount: 8);
        SetInvite(p, enabled: true, single: 2, rolling: 2, seconds: 25);
    }

    /// <summary>
    /// Bot-heavy has the highest values of the five presets for settings such as clone max 10, mass
    /// join up to 24 and text bytes 1200.
    /// </summary>
    private static void ApplyBotHeavy(ChannelProtectionProfile p)
    {
        p.CloneProtection.Enabled = true;
        p.CloneProtection.WarnThreshold = 5;
        p.CloneProtection.MaxThreshold = 10;

        p.JoinFlood.JoinPartFloodEnabled = true;
        p.JoinFlood.JoinPartFloodCount = 8;
        p.JoinFlood.JoinPartFloodWindowSeconds = 15;
        p.JoinFlood.MassJoinEnabled = true;
        p.JoinFlood.MassJoinMinJoins = 15;
        p.JoinFlood.MassJoinMaxJoins = 24;
        p.JoinFlood.MassJoinWindowSeconds = 6;

        p.Options.NickFloodEnabled = true;
        p.Options.NickFloodCount = 8;
        p.Options.NickFloodWindowSeconds = 30;

        SetTakeover(p, enabled: true, deops: 4, kicks: 5, banUsers: 5, bans: 5);
        SetText(p, bytes: 1200, lines: 12, repeat: 6, notices: 12, capsPercent: 90,
            capsMin: 20, attributeFlood: 16, attributeAbuse: 14);
        SetMention(p, enabled: true, single: 10, rolling: 16, seconds: 20);
        SetCtcp(p, enabled: true, requests: 8, seconds: 15, countActions: false, actionCount: 20);
        SetInvite(p, enabled: true, single: 4, rolling: 5, seconds: 45);
    }

    /// <summary>
    /// One enabled flag drives all four mass checks and both lockdown detections; every window is
    /// fixed at 10 seconds whatever the preset.
    /// </summary>
    private static void SetTakeover(ChannelProtectionProfile p,
        bool enabled,
        int deops,
        int kicks,
        int banUsers,
        int bans)
    {
        p.Takeover.MassDeopEnabled = enabled;
        p.Takeover.MassDeopCount = deops;
        p.Takeover.MassDeopWindowSeconds = 10;

        p.Takeover.MassKickEnabled = enabled;
        p.Takeover.MassKickCount = kicks;
        p.Takeover.MassKickWindowSeconds = 10;

        p.Takeover.MassBanUsersEnabled = enabled;
        p.Takeover.MassBanUsersCount = banUsers;
        p.Takeover.MassBanUsersWindowSeconds = 10;

        p.Takeover.MassBanEnabled = enabled;
        p.Takeover.MassBanCount = bans;
        p.Takeover.MassBanWindowSeconds = 10;

        p.Takeover.DetectLimitSetToOne = enabled;
        p.Takeover.DetectLockdownCombo = enabled;
    }

    /// <summary>
    /// All seven text checks are switched on unconditionally, and only their counts vary by preset.
    /// Flood, scroll, notice and attribute-flood windows are fixed at 5 seconds and repeating at
    /// 10, while caps and attribute abuse get no window.
    /// </summary>
    private static void SetText(ChannelProtectionProfile p,
        int bytes,
        int lines,
        int repeat,
        int notices,
        int capsPercent,
        int capsMin,
        int attributeFlood,
        int attributeAbuse)
    {
        p.TextProtection1.TextFloodEnabled = true;
        p.TextProtection1.TextFloodBytes = bytes;
        p.TextProtection1.TextFloodWindowSeconds = 5;

        p.TextProtection1.TextScrollEnabled = true;
        p.TextProtection1.TextScrollLines = lines;
        p.TextProtection1.TextScrollWindowSeconds = 5;

        p.TextProtection1.RepeatingEnabled = true;
        p.TextProtection1.RepeatingCount = repeat;
        p.TextProtection1.RepeatingWindowSeconds = 10;

        p.TextProtection1.NoticeFloodEnabled = true;
        p.TextProtection1.NoticeFloodLines = notices;
        p.TextProtection1.NoticeFloodWindowSeconds = 5;

        // The caps check pairs a percentage with a minimum letter count, for example 75 and 12
        // from Normal.
        p.TextProtection2.TooManyCapsEnabled = true;
        p.TextProtection2.TooManyCapsPercent = capsPercent;
        p.TextProtection2.TooManyCapsMinLetters = capsMin;

        p.TextProtection2.AttributeFloodEnabled = true;
        p.TextProtection2.AttributeFloodCount = attributeFlood;
        p.TextProtection2.AttributeFloodWindowSeconds = 5;

        p.TextProtection2.AttributeAbuseEnabled = true;
        p.TextProtection2.AttributeAbuseCount = attributeAbuse;
    }

    /// <summary>
    /// Every preset passes enabled: true, so only the three numbers differ between them.
    /// </summary>
    private static void SetMention(ChannelProtectionProfile p,
        bool enabled,
        int single,
        int rolling,
        int seconds)
    {
        p.MentionSpamProtection.Enabled = enabled;
        p.MentionSpamProtection.SingleMessageThreshold = single;
        p.MentionSpamProtection.RollingUniqueThreshold = rolling;
        p.MentionSpamProtection.RollingWindowSeconds = seconds;
    }

    /// <summary>
    /// Only Strict passes countActions: true, but ActionCount is written in every case, so the
    /// value is kept if the flag is later turned on.
    /// </summary>
    private static void SetCtcp(ChannelProtectionProfile p,
        bool enabled,
        int requests,
        int seconds,
        bool countActions,
        int actionCount)
    {
        p.CtcpAbuseProtection.Enabled = enabled;
        p.CtcpAbuseProtection.RequestCount = requests;
        p.CtcpAbuseProtection.WindowSeconds = seconds;
        p.CtcpAbuseProtection.CountActions = countActions;
        p.CtcpAbuseProtection.ActionCount = actionCount;
    }

    /// <summary>
    /// As with mentions, every preset enables this check and differs only in the thresholds.
    /// </summary>
    private static void SetInvite(ChannelProtectionProfile p,
        bool enabled,
        int single,
        int rolling,
        int seconds)
    {
        p.InviteSpamProtection.Enabled = enabled;
        p.InviteSpamProtection.SingleMessageChannelThreshold = single;
        p.InviteSpamProtection.RollingMessageThreshold = rolling;
        p.InviteSpamProtection.RollingWindowSeconds = seconds;
    }
}
