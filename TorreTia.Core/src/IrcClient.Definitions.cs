/*
 * Holds shared settings, phrase lists and small helpers for the IRC client's connection logic.
 * Static hooks let the host supply auto-part, auto-cycle and display time zone choices, read each
 * time they are called. Capability tokens are parsed into name, value and a removal flag, and the
 * offered "sasl" value decides whether PLAIN can be used. The SASL timeout and the session-current
 * checks compare a captured connection generation with the live one, so work left over from an
 * earlier connection does nothing.
 */
namespace TorreTia.Core;

public sealed partial class IrcClient : IAsyncDisposable
{
    /// <summary>
    /// Settable delegates rather than plain values, so the host can change the answer at any time;
    /// both default to true.
    /// </summary>
    public static Func<bool> AutoPartOnBlockedNickChange { get; set; } = () => true;
    public static Func<bool> AutoCycleOnMinusH { get; set; } = () => true;

    public static Func<TimeZoneInfo> GetDisplayTimeZone { get; set; } = () => TimeZoneInfo.Local;

    private static readonly TimeSpan RecentPreviousSelfNickErrorWindow = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ExplicitZncPlaybackWindowLifetime = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Lowercase phrases, grouped into success, failure and identify-prompt sets for sorting
    /// services replies.
    /// </summary>
    private static readonly string[] IdentifySuccessKeywords = new[]
    {
        "you are now identified", "you are successfully identified", "password accepted",
        "you are now recognized", "you are now logged in", "authentication successful",
        "you are already identified", "already identified", "already logged in"
    };
    private static readonly string[] IdentifyFailureKeywords = new[]
    {
        "invalid password", "incorrect password", "authentication failed", "isn't registered",
        "is not registered", "password incorrect", "password rejected"
    };
    private static readonly string[] PleaseIdentifyKeywords = new[]
    {
        "please identify", "you need to identify", "you must identify", "this nickname is registered",
        "if this is your nickname", "identify via"
    };

    /// <summary>
    /// Full capability names, including the vendor- and draft-prefixed ones.
    /// </summary>
    private static readonly string[] DesiredCapabilities =
    {
        "multi-prefix", "sasl", "server-time", "echo-message", "away-notify",
        "account-notify", "extended-join", "chghost", "message-tags", "batch",
        "draft/chathistory", "znc.in/playback"
    };

    /// <summary>
    /// Example: "-sasl" gives ("sasl", null, true); "sasl=PLAIN,EXTERNAL" gives ("sasl",
    /// "PLAIN,EXTERNAL", false).
    /// </summary>
    internal static (string Name, string? Value, bool Remove) ParseCapabilityToken(string token)
    {
        var remove = token.StartsWith("-", StringComparison.Ordinal);
        if (remove)
        {
            token = token[1..];
        }

        // Drops every leading '=' or '~' so "~multi-prefix" becomes "multi-prefix"; the Length
        // check stops an empty token from throwing.
        while (token.Length > 0 && token[0] is '=' or '~')
        {
            token = token[1..];
        }

        // Splits on the first '=' only, so a value may itself contain '='.
        var equals = token.IndexOf('=');
        return equals < 0
            ? (token, null, remove)
            : (token[..equals], token[(equals + 1)..], remove);
    }

    private bool WantsSasl() => !string.IsNullOrEmpty(Profile.SaslUsername) || (EffectiveConnectViaBnc && Profile.BncUseSasl);

    /// <summary>
    /// A "sasl" entry with no value or a blank value counts as offering PLAIN; otherwise the list
    /// is split on commas with trimming, so "EXTERNAL, PLAIN" matches.
    /// </summary>
    private bool ServerOffersSaslPlain()
        => _offeredCaps.TryGetValue("sasl", out var value)
           && (string.IsNullOrWhiteSpace(value)
               || value!.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                   .Contains("PLAIN", StringComparer.OrdinalIgnoreCase));

    private async Task SaslTimeoutAsync(long generation, CancellationToken cancellationToken)
    {
        // Cancelling the token makes Task.Delay throw, so nothing after it runs.
        await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false);
        // Does nothing if a reconnect bumped the generation or SASL already finished.
        if (generation != _connectionGeneration || !_saslInFlight)
        {
            return;
        }

        _saslInFlight = false;
        Error?.Invoke(new ClientErrorEventArgs { Message = "SASL didn't complete in time - connecting without it." });
        // Sending CAP END ends capability negotiation so registration goes on without SASL.
        await SendAsync("CAP END", cancellationToken).ConfigureAwait(false);
    }

    private bool IsPrefixSymbol(char c) => _prefixSymbols.IndexOf(c) >= 0;
    private bool IsNickPrefixSymbol(char c) => _prefixSymbols.IndexOf(c) >= 0;
    private bool IsStatusPrefixSymbol(char c) => _prefixSymbols.IndexOf(c) >= 0;

    private record ExplicitZncPlaybackWindow(DateTimeOffset RequestedAtUtc, DateTimeOffset ExpiresAtUtc);

    /// <summary>
    /// Gathers the lines of one open batch; DroppedLines counts lines not kept in Lines.
    /// </summary>
    private sealed class OpenBatch(string type, bool historical)
    {
        public string Type { get; } = type;
        public bool Historical { get; } = historical;
        public List<IrcMessage> Lines { get; } = [];
        public int DroppedLines { get; set; }
    }

    private bool IsSessionCurrent(CancellationToken sessionToken, int generation)
        => !sessionToken.IsCancellationRequested && generation == _connectionGeneration && State == ConnectionState.Connected;
    /// <summary>
    /// Also requires that the current nick differs from the preferred one and that no channel is
    /// recorded as blocking the nick change.
    /// </summary>
    private bool ShouldRequestPreferredNick(CancellationToken sessionToken, int generation, string preferredNick)
        => !sessionToken.IsCancellationRequested && generation == _connectionGeneration && State == ConnectionState.Connected
           && !IrcEquals(CurrentNick, preferredNick)
           && string.IsNullOrWhiteSpace(_preferredNickChangeBlockedChannel);
    private bool IsOwnSessionCurrent(CancellationToken sessionToken, int myGeneration)
        => !sessionToken.IsCancellationRequested && myGeneration == _connectionGeneration && State == ConnectionState.Connected;

    public sealed record ChannelListEntry(string Channel, int UserCount, string Topic);

    private sealed record RejoinChannel(string Name, string? Key);

    private static readonly TimeSpan LagPingExpiry = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan InitialReconnectDelay = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan MaxReconnectDelay = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan OwnKillReconnectDelay = TimeSpan.FromSeconds(2);
}
