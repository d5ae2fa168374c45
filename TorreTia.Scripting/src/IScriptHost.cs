/*
 * Defines what the script interpreter needs from the chat client that hosts it. Read-only
 * properties report the current connection, identity, away and uptime state. Methods let scripts
 * send messages and raw lines, change channels, modes and nick, manage timers, notify and ignore
 * lists and windows, and query channel members, topics and known addresses. ScriptEngine hands the
 * host to its Interpreter and reads CurrentNick as the fallback event target. Only two members
 * have default bodies, so an implementation can leave those two out.
 */
using System.Collections.Generic;

namespace TorreTia.Scripting;

public interface IScriptHost
{
    string CurrentNick { get; }

    string MainNick { get; }

    string AlternateNick { get; }

    string NetworkName { get; }

    string ServerHost { get; }

    string ServerTarget { get; }

    string ServerIp { get; }

    int ServerPort { get; }

    bool IsTls { get; }

    string ChannelTypes { get; }

    string SupportedChannelModes { get; }

    string PrefixSymbols { get; }

    int ModesPerLine { get; }

    string UserMode { get; }

    bool IsAway { get; }

    string AwayMessage { get; }

    long AwayTimeSeconds { get; }

    string NickMode { get; }

    string ConnectionStatus { get; }

    long IdleSeconds { get; }

    long OnlineSeconds { get; }

    string LocalHost { get; }

    string LocalIp { get; }

    int LocalPort { get; }

    int ConnectionId { get; }

    long TorreTiaUptimeMilliseconds { get; }

    long SystemUptimeMilliseconds { get; }

    string TorreTiaDirectory { get; }

    string LogDirectory { get; }

    /// <summary>
    /// By default this reports zero; a host that keeps unnamed timers overrides it to give a real
    /// count.
    /// </summary>
    int GetUnnamedTimerCount()
        => 0;

    /// <summary>
    /// The default comparison is ordinal and ignores case, so "Nick" equals "NICK"; it applies no
    /// culture-specific rules.
    /// </summary>
    bool IrcIdentifierEquals(string left, string right)
        => string.Equals(left, right, System.StringComparison.OrdinalIgnoreCase);

    void SendMessage(string target, string text);

    void SendNotice(string target, string text);

    void SendAction(string target, string text);

    void Join(string channel, string? key);

    void Part(string channel, string? reason);

    void Kick(string channel, string nick, string? reason);

    void SetMode(string target, string modes);

    void SetNick(string newNick);

    void SetTopic(string channel, string topic);

    void Echo(string text);

    void SendRaw(string line);

    /// <summary>
    /// The name may be null. sourceScriptFile travels with commandToRun, the same pair that
    /// ScriptEngine.RunTimerCommand later accepts.
    /// </summary>
    void SetTimer(
        string? name,
        int repeatCount,
        double intervalSeconds,
        string commandToRun,
        string sourceScriptFile);

    /// <summary>
    /// Like SetTimer, this carries command lines to run later together with the script file they
    /// came from.
    /// </summary>
    void RequestConfirmation(
        string title,
        string message,
        string yesCommand,
        string noCommand,
        string sourceScriptFile);

    void StopTimer(string name);

    void PauseTimer(string name);

    void ResumeTimer(string name);

    void StopAllTimers();

    /// <summary>
    /// Returns ScriptTimerInfo records, which are snapshots rather than live timers.
    /// </summary>
    IReadOnlyList<ScriptTimerInfo> GetTimers();

    string GetAddress(string nick);

    IReadOnlyList<string> GetJoinedChannels();

    void AddNotify(string nick);

    void RemoveNotify(string nick);

    bool IsNotifyListed(string nick);

    void AddIgnore(string mask);

    void RemoveIgnore(string mask);

    bool IsIgnored(string value);

    void GoAway(string reason);

    void ComeBack();

    void PlaySound(string path);

    void OpenQuery(string nick);

    void CloseQuery(string nick);

    void ClearCurrentWindow();

    void SetTimestampsEnabled(bool enabled);

    void SetTitleBar(string? text);

    void Beep();

    /// <summary>
    /// The index comes before the channel here, which is the reverse of the channel-first order
    /// used by the other channel queries.
    /// </summary>
    string GetNickAt(int index, string channel);

    int GetNickCount(string channel);

    bool IsOnChannel(string nick, string channel);

    IReadOnlyList<string> GetCommonChannels(string nick);

    bool HasOwnChannelStatus(string channel, string status);

    /// <summary>
    /// Both flag strings are passed through unchanged, so their meaning is left to the host.
    /// </summary>
    IReadOnlyList<string> GetChannelNicks(string channel, string includeFlags, string excludeFlags);

    string GetChannelPrefixedNick(string channel, string nick);

    long GetChannelNickIdleSeconds(string channel, string nick);

    /// <summary>
    /// The channel defaults to null, so callers can omit it.
    /// </summary>
    IReadOnlyList<string> GetKnownAddresses(string? channel = null);

    string GetKnownAddressMetadata(string nick, string property, string? channel = null);

    IReadOnlyList<KeyValuePair<string, string>> GetIalMarks(string nick);

    void SetIalMark(string nick, string name, string text);

    void RemoveIalMarks(string nick, string name, bool wildcardName);

    string GetChannelTopic(string channel);

    string GetChannelMode(string channel);

    string GetChannelKey(string channel);

    /// <summary>
    /// Nullable so that the host can report a channel without a limit as null instead of as a
    /// number.
    /// </summary>
    int? GetChannelLimit(string channel);
}
