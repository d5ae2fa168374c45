/*
 * Stands in for the client during script tests. Each output call appends one line to Log, made of
 * a verb and the main arguments, and tests compare these lines exactly. Timers go into Timers
 * along with the context the engine captures when they are set. Every other query returns a fixed
 * identity value or an empty result, so scripts see a connected client named tia with no channels
 * or users.
 */
using TorreTia.Scripting;

namespace TorreTia.Tests.Scripting;

/// <summary>
/// A script host for tests: records what scripts send and echo as lines in <see cref="Log"/>, and
/// keeps timers as the program's host does, capturing the engine's event context when one is set.
/// </summary>
public sealed class RecordingScriptHost : IScriptHost
{
    /// <summary>
    /// One recorded timer. Context is what the engine captured when the timer was set, so a test
    /// can later run the command under it.
    /// </summary>
    public sealed record Timer(string? Name, int Reps, double Interval, string Command, string File, ScriptTimerContext Context);

    public List<string> Log { get; } = [];
    public List<Timer> Timers { get; } = [];
    /// <summary>
    /// This must be assigned before any script sets a timer, because SetTimer asks it for the
    /// context.
    /// </summary>
    public ScriptEngine? Engine { get; set; }

    /// <summary>
    /// The engine tests expect $me to give tia, and that value comes from here.
    /// </summary>
    public string CurrentNick => "tia";
    public string MainNick => "tia";
    public string AlternateNick => "tia_";
    public string NetworkName => "TestNet";
    public string ServerHost => "irc.test";
    public string ServerTarget => "irc.test";
    public string ServerIp => "";
    public int ServerPort => 6667;
    public bool IsTls => false;
    public string ChannelTypes => "#&";
    public string SupportedChannelModes => "";
    public string PrefixSymbols => "@+";
    public int ModesPerLine => 3;
    public string UserMode => "";
    public bool IsAway => false;
    public string AwayMessage => "";
    public long AwayTimeSeconds => 0;
    public string NickMode => "";
    public string ConnectionStatus => "connected";
    public long IdleSeconds => 0;
    public long OnlineSeconds => 0;
    public string LocalHost => "";
    public string LocalIp => "";
    public int LocalPort => 0;
    public int ConnectionId => 1;
    public long TorreTiaUptimeMilliseconds => 0;
    public long SystemUptimeMilliseconds => 0;
    public string TorreTiaDirectory => "";
    public string LogDirectory => "";

    public void SendMessage(string target, string text) => Log.Add($"msg {target} {text}");
    public void SendNotice(string target, string text) => Log.Add($"notice {target} {text}");
    public void SendAction(string target, string text) => Log.Add($"action {target} {text}");
    /// <summary>
    /// Join, Part and Kick leave the key or reason out of the log line, so tests cannot check them.
    /// </summary>
    public void Join(string channel, string? key) => Log.Add($"join {channel}");
    public void Part(string channel, string? reason) => Log.Add($"part {channel}");
    public void Kick(string channel, string nick, string? reason) => Log.Add($"kick {channel} {nick}");
    public void SetMode(string target, string modes) => Log.Add($"mode {target} {modes}");
    public void SetNick(string newNick) => Log.Add($"nick {newNick}");
    public void SetTopic(string channel, string topic) => Log.Add($"topic {channel} {topic}");
    public void Echo(string text) => Log.Add($"echo {text}");
    public void SendRaw(string line) => Log.Add($"raw {line}");

    public void SetTimer(string? name, int repeatCount, double intervalSeconds, string commandToRun, string sourceScriptFile)
        => Timers.Add(new Timer(name, repeatCount, intervalSeconds, commandToRun, sourceScriptFile, Engine!.CaptureTimerContext()));

    public void RequestConfirmation(string title, string message, string yesCommand, string noCommand, string sourceScriptFile) { }
    /// <summary>
    /// Removes every timer with this name; unnamed timers are removed only by StopAllTimers.
    /// </summary>
    public void StopTimer(string name) => Timers.RemoveAll(t => t.Name == name);
    public void PauseTimer(string name) { }
    public void ResumeTimer(string name) { }
    public void StopAllTimers() => Timers.Clear();
    public IReadOnlyList<ScriptTimerInfo> GetTimers()
        => [.. Timers.Where(t => t.Name is not null).Select(t => new ScriptTimerInfo(t.Name!, t.Reps, t.Interval, t.Command, false))];

    /// <summary>
    /// The lookups below report no address, channel, user, mark or mode, so scripts under test see
    /// an empty network apart from what they send.
    /// </summary>
    public string GetAddress(string nick) => "";
    public IReadOnlyList<string> GetJoinedChannels() => [];
    public void AddNotify(string nick) { }
    public void RemoveNotify(string nick) { }
    public bool IsNotifyListed(string nick) => false;
    public void AddIgnore(string mask) { }
    public void RemoveIgnore(string mask) { }
    public bool IsIgnored(string value) => false;
    public void GoAway(string reason) { }
    public void ComeBack() { }
    public void PlaySound(string path) { }
    public void OpenQuery(string nick) { }
    public void CloseQuery(string nick) { }
    public void ClearCurrentWindow() { }
    public void SetTimestampsEnabled(bool enabled) { }
    public void SetTitleBar(string? text) { }
    public void Beep() { }
    public string GetNickAt(int index, string channel) => "";
    public int GetNickCount(string channel) => 0;
    public bool IsOnChannel(string nick, string channel) => false;
    public IReadOnlyList<string> GetCommonChannels(string nick) => [];
    public bool HasOwnChannelStatus(string channel, string status) => false;
    public IReadOnlyList<string> GetChannelNicks(string channel, string includeFlags, string excludeFlags) => [];
    /// <summary>
    /// The nick comes back without a prefix, since no one has channel status here.
    /// </summary>
    public string GetChannelPrefixedNick(string channel, string nick) => nick;
    public long GetChannelNickIdleSeconds(string channel, string nick) => 0;
    public IReadOnlyList<string> GetKnownAddresses(string? channel = null) => [];
    public string GetKnownAddressMetadata(string nick, string property, string? channel = null) => "";
    public IReadOnlyList<KeyValuePair<string, string>> GetIalMarks(string nick) => [];
    public void SetIalMark(string nick, string name, string text) { }
    public void RemoveIalMarks(string nick, string name, bool wildcardName) { }
    public string GetChannelTopic(string channel) => "";
    public string GetChannelMode(string channel) => "";
    public string GetChannelKey(string channel) => "";
    public int? GetChannelLimit(string channel) => null;
}
