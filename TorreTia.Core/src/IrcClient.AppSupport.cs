namespace TorreTia.Core;

/// <summary>
/// Members the App's join-message scan and ChanServ drop call: setting up a client for one direct
/// connection, quiet sends, every received line as text, and dropping the kept NAMES snapshots.
/// </summary>
public sealed partial class IrcClient
{
    /// <summary>
    /// Sets up the next ConnectAsync to go straight to <paramref name="host"/>:<paramref name="port"/>
    /// (no gateway, BNC or alternate servers) under the given identity. The settings go into a copy
    /// of the profile, so the saved network profile keeps its own nick and passwords. Core's SASL
    /// is always the smart kind: PLAIN only when the server offers it, else registration goes on
    /// without it, which is what <paramref name="smartSasl"/> asks for.
    /// </summary>
    public void Configure(string host, int port, string nick, string user, string? password, bool tls,
        string? saslUser, string? saslPassword, bool smartSasl)
    {
        var profile = Profile.Clone();
        profile.Host = host;
        profile.Port = port;
        profile.UseTls = tls;
        profile.Nickname = nick;
        profile.Username = user;
        profile.ServerPassword = password ?? "";
        profile.SaslUsername = saslUser ?? "";
        profile.SaslPassword = saslPassword ?? "";
        Profile = profile;
        SetRuntimeServerOverride(host, port, tls, directServer: true);
    }

    /// <summary>
    /// Sends a raw line without waiting; a failure is reported through Error, never thrown.
    /// </summary>
    public void SendQuiet(string line) => _ = ObserveBackgroundAsync(SendAsync(line));

    /// <summary>
    /// Raised with the text of every line received from the server.
    /// </summary>
    public event Action<string>? PrivateLineReceived
    {
        add => AddDerived(nameof(PrivateLineReceived), value, (Action<RawLineEventArgs>)(e =>
        {
            if (!e.Outgoing) value!(e.Line);
        }), h => RawLine += h);
        remove => RemoveDerived<Action<RawLineEventArgs>>(nameof(PrivateLineReceived), value, h => RawLine -= h);
    }

    /// <summary>
    /// Forgets the NAMES lists kept from earlier replies, so only a fresh NAMES reply counts as the
    /// channel's membership again.
    /// </summary>
    public void InvalidateRuntimeSnapshot() => _lastNamesSnapshots.Clear();
}
