namespace TorreTia.App.ViewModels;

/// <summary>
/// One person in a channel's member list, as the people sidebar shows and filters it.
/// Built by <see cref="BufferViewModel.RefreshUsers"/> from the client's channel state.
/// </summary>
public sealed class NickEntry
{
    /// <summary>A finding about the user from a scan; Source names the scan.</summary>
    public sealed record Fingerprint(string Source, string Detail);

    public string Nick { get; init; } = string.Empty;
    /// <summary>The ident (the user part of user@host).</summary>
    public string? User { get; init; }
    public string? Ident => User;
    public string? Host { get; init; }
    public string? Account { get; init; }
    public string? Realname { get; init; }

    /// <summary>The highest prefix symbol the user holds (~ &amp; @ % +), or null.</summary>
    public char? PrefixSymbol { get; init; }
    /// <summary>The prefix symbol as text; empty without one.</summary>
    public string Rank => PrefixSymbol?.ToString() ?? string.Empty;

    public bool IsAway { get; init; }
    public bool IsIrcOperator { get; init; }
    public bool IsWatched { get; init; }
    public bool IsRegular { get; init; }
    public bool HasNote { get; init; }
    public bool IsBanned { get; init; }
    public bool IsMuted { get; init; }
    public bool IsDevoiced { get; init; }

    /// <summary>Other nicks seen on the user's identity, joined for display and search.</summary>
    public string AliasSummary { get; init; } = string.Empty;
    public bool HasAliases => AliasSummary.Length > 0;

    public IReadOnlyList<Fingerprint> FingerprintEntries { get; init; } = [];

    /// <summary>The role the prefix gives, in words.</summary>
    public string RoleLabel => PrefixSymbol switch
    {
        '~' => "owner",
        '&' => "admin",
        '@' => "operator",
        '%' => "half-operator",
        '+' => "voiced",
        _ => "user",
    };

    /// <summary>Markers for the status column: away, IRC operator, watched, regular, note, banned, muted.</summary>
    public IReadOnlyList<string> StatusTags
    {
        get
        {
            var tags = new List<string>();
            if (IsAway) tags.Add("💤");
            if (IsIrcOperator) tags.Add("★");
            if (IsWatched) tags.Add("👁");
            if (IsRegular) tags.Add("♥");
            if (HasNote) tags.Add("✎");
            if (IsBanned) tags.Add("🚫");
            if (IsMuted) tags.Add("🔇");
            return tags;
        }
    }

    /// <summary>The most telling status in words: IRC operator, away, watched, regular, else the role.</summary>
    public string StatusLabel => IsIrcOperator ? "IRC operator"
        : IsAway ? "away"
        : IsWatched ? "watched"
        : IsRegular ? "regular"
        : RoleLabel;

    /// <summary>The heading the grouped member list files the user under.</summary>
    public string StatusGroup => PrefixSymbol is '~' or '&' or '@' or '%' ? "Operators"
        : PrefixSymbol == '+' ? "Voiced"
        : "Users";
}
