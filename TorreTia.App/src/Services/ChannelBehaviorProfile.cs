/*
 * Holds one channel's behaviour settings as plain read-write properties, with no logic of its own.
 */
using TorreTia.App;
using TorreTia.App.Services;
using System.Collections.Concurrent;
using System.Media;
using System.Net.Http;
using System.Text.Json;

namespace TorreTia.App.Services;
public sealed class ChannelBehaviorProfile
{
    /// <summary>
    /// Each switch here is a nullable bool, so a profile can leave a setting unset as well as turn
    /// it on or off.
    /// </summary>
    public bool? NotificationsEnabled { get; set; }
    public bool? SoundEnabled { get; set; }
    public bool? FlashEnabled { get; set; }
    public bool? ToastEnabled { get; set; }
    public bool? TextToSpeechEnabled { get; set; }
    public bool? LoggingEnabled { get; set; }
    public bool? TranslationEnabled { get; set; }
    /// <summary>Colour the channel's tab takes on activity; None leaves the default.</summary>
    public ChannelTabColor TabColour { get; set; }
}
