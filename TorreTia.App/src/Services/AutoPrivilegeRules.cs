/*
 * Parses multi-line text into auto-op and auto-voice rules, one per line as Network | #channel |
 * kind:identity | op/voice. Blank lines and '#' comment lines are skipped. A malformed line adds
 * an error naming its 1-based line number and is dropped, while valid lines still become rules, so
 * one call returns both lists.
 */
using System.Text.Json;

namespace TorreTia.App.Services;

public sealed record AutoPrivilegeRule(string Network, string Channel, string Kind, string Identity, char Mode);

public static class AutoPrivilegeRules
{
    public static List<string> Parse(string? text, out List<AutoPrivilegeRule> rules)
    {
        rules = []; List<string> errors = [];
        string[] lines = (text ?? "").Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i].Trim(); if (line.Length == 0) continue;
            // A '#' line is a comment only if it has no '|'; any line containing a pipe is
            // validated as a rule.
            if (line.StartsWith('#') && !line.Contains('|')) continue;
            var parts = line.Split('|').Select(s => s.Trim()).ToArray();
            if (parts.Length != 4 || parts[0].Length == 0 || !parts[1].StartsWith('#') || parts[1].Any(char.IsWhiteSpace)) { errors.Add($"Line {i + 1}: expected Network | #channel | account:name or userhost:ident@host | op/voice."); continue; }
            char mode = parts[3].ToLowerInvariant() switch { "op" => 'o', "voice" => 'v', _ => '\0' };
            int colon = parts[2].IndexOf(':');
            string prefix = colon < 0 ? "" : parts[2][..colon].ToLowerInvariant();
            string identity = colon < 0 ? "" : parts[2][(colon + 1)..];
            // The kind must be "account" or "userhost", and a userhost identity needs exactly one
            // '@' that is not at either end, e.g. "ident@host". The identity keeps its case, while
            // mode and kind are matched case-insensitively.
            if (mode == '\0' || prefix is not ("account" or "userhost") || identity.Length == 0 || identity.Contains('*') || identity.Contains('?') || identity.Any(char.IsWhiteSpace) || (prefix=="userhost" && (identity.Count(c=>c=='@')!=1 || identity.StartsWith('@') || identity.EndsWith('@')))) { errors.Add($"Line {i + 1}: invalid action or identity; wildcards and nick-only matches are forbidden."); continue; }
            rules.Add(new(parts[0], parts[1], prefix, identity, mode));
        }
        return errors;
    }
}
