using TorreTia.App;
using TorreTia.App.Services;
using TorreTia.Core.Dcc;
using TorreTia.Core.Networking;
using TorreTia.Core.Preferences;
using System.Collections.Concurrent;
using System.Media;
using System.Net.Http;
using System.Text.Json;
using IrcChannel = TorreTia.Core.Networking.IrcChannel;

namespace TorreTia.App.Services;
/// <summary>
/// Per-channel overrides, each tri-state: true or false sets the behavior for this channel, null
/// leaves it unset.
/// </summary>
public sealed class ChannelBehaviorProfile
{
    public bool? NotificationsEnabled { get; set; }
    public bool? SoundEnabled { get; set; }
    public bool? FlashEnabled { get; set; }
    public bool? ToastEnabled { get; set; }
    public bool? TextToSpeechEnabled { get; set; }
    public bool? LoggingEnabled { get; set; }
    public bool? TranslationEnabled { get; set; }
}
