/*
 * Holds every user preference of the app as one process-wide instance and keeps it on disk as JSON
 * in the active profile folder. The static constructor builds the file paths, runs Load, applies
 * the test-profile folder overrides and then reconciles the client identifier with the per-user
 * registry, so all of this has happened before Instance is first read. Loading reads settings.json
 * with bounded retries. On a missing or unreadable file it tries a ranked set of recovery copies,
 * and when none validates on an existing profile it hands out defaults and turns on write
 * protection, which makes TrySave refuse until the user accepts a reset. Property setters raise
 * PropertyChanged only on a real change, and a few also call Save. Saving writes the same JSON to
 * the live file and a last-good copy under a shared lock, with the stored API key replaced by its
 * protected form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using Microsoft.Win32;
using TorreTia.App.Models;

namespace TorreTia.App.Services
{
    /// <summary>
    /// One sealed type serves as the in-memory model, the JSON shape of settings.json and the
    /// change source for bindings. Its public read-write instance properties become JSON members of
    /// the same name, except those marked JsonIgnore.
    /// </summary>
    public sealed class AppSettings : INotifyPropertyChanged, IJsonOnDeserializing, IJsonOnDeserialized
    {
        /// <summary>
        /// Live settings file, settings.json in the profile root. LoadInternal reads it, while
        /// TrySave and a successful recovery write it.
        /// </summary>
        private static readonly string SettingsPath;
        /// <summary>
        /// Second copy that TrySave writes with the same JSON right after each successful live
        /// write. When write times tie, recovery ranks it above every other copy.
        /// </summary>
        private static readonly string SettingsLastGoodPath;
        /// <summary>
        /// Folder of timestamped snapshots made by PreserveRecoverySnapshot, of which the ten
        /// newest are kept. Files under it get recovery priority 1.
        /// </summary>
        private static readonly string SettingsRecoveryDirectory;
        /// <summary>
        /// Marker file whose presence tells LooksLikeExistingProfile that this profile has loaded
        /// or saved settings before. That answer decides between plain fresh defaults and protected
        /// defaults when settings.json is missing.
        /// </summary>
        private static readonly string ProfileInitializedMarkerPath;
        /// <summary>
        /// Lock object taken by TrySave, so only one save at a time in this process serializes and
        /// writes the two files.
        /// </summary>
        private static readonly object SaveGate = new();
        /// <summary>
        /// Set on the first snapshot attempt of the process, so later loads in the same run add no
        /// further snapshots.
        /// </summary>
        private static bool _recoverySnapshotCreatedThisRun;
        /// <summary>
        /// 16 MiB, that is 16 × 1024 × 1024 = 16,777,216 bytes. It is passed as the limit to the
        /// bounded reads, and recovery candidates larger than this are skipped before reading.
        /// </summary>
        private const long MaxSettingsFileBytes = 16L * 1024 * 1024;

        /// <summary>
        /// One possible recovery source: its path, its last write time in UTC (DateTime.MinValue
        /// when that could not be read) and a rank of 2 for the last-good file, 1 for a snapshot
        /// and 0 for any other copy. OrderRecoveryCandidatesForSelection uses all three.
        /// </summary>
        internal readonly record struct SettingsRecoveryCandidate(
            string Path,
            DateTime LastWriteUtc,
            int Priority);

        /// <summary>
        /// Plain auto-properties: they are serialized with the rest of the settings, but setting
        /// them raises no PropertyChanged and saves nothing.
        /// </summary>
        public bool AutoPrivilegesEnabled { get; set; } = false;
        public bool AutoPartChannelsForNickChange { get; set; } = true;
        public bool AutoCycleChannelsForMinusH { get; set; } = true;
        public string AutoPrivilegesRules { get; set; } = "";

        /// <summary>
        /// Runs once, before the first use of any static member. The order matters: the paths come
        /// first because Load needs them, and the profile folder next so that snapshots and saves
        /// have somewhere to go. Then come Load, the test-profile overrides and the registry
        /// reconciliation, which may itself save.
        /// </summary>
        static AppSettings()
        {
            string profileRoot = AppProfilePaths.RootPath;
            SettingsPath = Path.Combine(profileRoot, "settings.json");
            SettingsLastGoodPath = SettingsPath + ".lastgood";
            SettingsRecoveryDirectory = Path.Combine(profileRoot, "settings-recovery");
            ProfileInitializedMarkerPath = Path.Combine(profileRoot, ".profile-initialized");
            // A failure to create the folder is only logged. Load still runs and meets the same
            // problem through its own probes and reads.
            try { Directory.CreateDirectory(profileRoot); } catch (Exception ex) { ErrorLogService.Write("Settings folder", ex); }
            Instance = Load();
            // In the test profile the log and download folders always point at the
            // test profile's own folders, so test use never writes into the
            // production tree.
            if (AppProfilePaths.IsTestProfile)
            {
                // Written to the fields rather than through the setters, so no PropertyChanged is
                // raised and nothing is saved at this point. A later save stores these paths.
                Instance._logFolder = AppProfilePaths.LogsPath;
                Instance._downloadFolder = AppProfilePaths.DownloadsPath;
            }
            // Runs after Instance is assigned and after the test-profile overrides, so any save it
            // triggers writes the settings in their final start-up state.
            ReconcileClientIdWithRegistry(Instance);
        }

        /// <summary>
        /// The one shared instance, assigned only in the static constructor. Every Load path
        /// returns an object, so it is never null.
        /// </summary>
        public static AppSettings Instance { get; }

        /// <summary>
        /// Start-up outcome flags, set while loading. Only AcceptRecoveryDefaultsAndEnableSaving
        /// and ConsumeLoadRecoveryBackupPath change them later. They record the backup of an
        /// unreadable file, whether recovery used the last-good copy or restored a missing file,
        /// and which file it used. They also record whether saving is blocked, whether the file
        /// vanished from an existing profile, and the message that explains the block.
        /// </summary>
        public static string? SettingsLoadFailedBackupPath { get; private set; }
        public static bool SettingsRecoveredFromLastGood { get; private set; }
        public static bool SettingsRecoveredFromMissingLiveFile { get; private set; }
        public static string? SettingsRecoverySourcePath { get; private set; }
        public static bool SettingsWriteProtectionActive { get; private set; }
        public static bool SettingsMissingFromExistingProfile { get; private set; }
        public static string? SettingsRecoveryReason { get; private set; }

        /// <summary>
        /// The backup of an unreadable settings.json, handed out once so the start-up warning
        /// shows only one time; null when the file loaded normally.
        /// </summary>
        public static string? ConsumeLoadRecoveryBackupPath()
        {
            // Calling any static member runs the static constructor first if it has not yet run,
            // so the load has already decided this value.
            var path = SettingsLoadFailedBackupPath;
            // Cleared so a second call returns null. The backup file itself stays on disk.
            SettingsLoadFailedBackupPath = null;
            return path;
        }

        /// <summary>
        /// Remembers that the missing-file recovery was already handed out, because
        /// SettingsRecoverySourcePath itself is left set.
        /// </summary>
        private static bool _missingFileRecoveryReported;

        /// <summary>
        /// Where settings.json came back from when it was missing at start-up, handed out once;
        /// null when it was not missing.
        /// </summary>
        public static string? ConsumeMissingFileRecoverySourcePath()
        {
            // Returns null when the recovery was for an unreadable rather than a missing file,
            // when no recovery happened, or when the path was already handed out.
            if (!SettingsRecoveredFromMissingLiveFile || _missingFileRecoveryReported) return null;
            _missingFileRecoveryReported = true;
            return SettingsRecoverySourcePath;
        }
        /// <summary>
        /// Each of these makes its log line appear once per process, one for the first blocked save
        /// and one for the first successful save.
        /// </summary>
        private static bool _blockedSaveLogged;
        private static bool _successfulSaveLogged;

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so a setter that calls
        /// OnChanged() announces itself. Passing a name raises the event for another property
        /// instead.
        /// </summary>
        private void OnChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        // True while the serializer is populating this instance, so Save, which the saving setters
        // call, does not write a partly built object.
        private bool _isDeserializing;
        /// <summary>
        /// The serializer calls these before and after filling the properties, so the flag is true
        /// for the whole population.
        /// </summary>
        void IJsonOnDeserializing.OnDeserializing() => _isDeserializing = true;
        void IJsonOnDeserialized.OnDeserialized() => _isDeserializing = false;

        private string _messageFontFamily = "Cascadia Code";
        private IrcColorReadabilityMode _ircColorReadability = IrcColorReadabilityMode.ImproveContrast;
        public string MessageFontFamily
        {
            get => _messageFontFamily;
            // Raises a second notification because EffectiveMessageFontFamily is built from this
            // field. Without it, bindings to the effective value would keep the old font stack.
            set { if (_messageFontFamily != value) { _messageFontFamily = value; OnChanged(); OnChanged(nameof(EffectiveMessageFontFamily)); } }
        }
        // Pairs the configured chat font with Segoe UI Emoji as a per-glyph fallback, so
        // emoji and other symbols that the chosen font lacks render in colour from
        // Segoe UI Emoji rather than as blank boxes. A comma-separated font stack on a
        // font family gives exactly this per-glyph fallback behaviour.
        public string EffectiveMessageFontFamily => _messageFontFamily + ", Segoe UI Emoji";

        public IrcColorReadabilityMode IrcColorReadability
        {
            get => _ircColorReadability;
            set { if (_ircColorReadability != value) { _ircColorReadability = value; OnChanged(); } }
        }

        /// <summary>
        /// Both preview toggles start false.
        /// </summary>
        private bool _smartInlinePreviewsEnabled = false;
        public bool SmartInlinePreviewsEnabled
        {
            get => _smartInlinePreviewsEnabled;
            set { if (_smartInlinePreviewsEnabled != value) { _smartInlinePreviewsEnabled = value; OnChanged(); } }
        }

        private bool _mediaPreviewsEnabled = false;
        public bool MediaPreviewsEnabled
        {
            get => _mediaPreviewsEnabled;
            set { if (_mediaPreviewsEnabled != value) { _mediaPreviewsEnabled = value; OnChanged(); } }
        }

        /// <summary>
        /// The initializer uses the public default constant declared just below it. Constants are
        /// compile-time values, so the declaration order does not matter.
        /// </summary>
        private int _mediaPreviewMaxSize = MediaPreviewMaxSizeDefault;
        public const int MediaPreviewMaxSizeDefault = 300;
        public int MediaPreviewMaxSize
        {
            get => _mediaPreviewMaxSize;
            set
            {
                // Values under 50 are raised to 50, so 20 is stored as 50. The inequality check is
                // made against the raw value, before the clamp.
                if (_mediaPreviewMaxSize != value) { _mediaPreviewMaxSize = Math.Max(50, value); OnChanged(); }
            }
        }

        /// <summary>
        /// Nick-watch flags: each raises PropertyChanged only on a real change. Of the five,
        /// channel polling is the only one that starts false.
        /// </summary>
        private bool _nickWatchNotifyOnline = true;
        public bool NickWatchNotifyOnline
        {
            get => _nickWatchNotifyOnline;
            set { if (_nickWatchNotifyOnline != value) { _nickWatchNotifyOnline = value; OnChanged(); } }
        }

        private bool _nickWatchNotifyOffline = true;
        public bool NickWatchNotifyOffline
        {
            get => _nickWatchNotifyOffline;
            set { if (_nickWatchNotifyOffline != value) { _nickWatchNotifyOffline = value; OnChanged(); } }
        }

        private bool _nickWatchNotifyNickChanges = true;
        public bool NickWatchNotifyNickChanges
        {
            get => _nickWatchNotifyNickChanges;
            set { if (_nickWatchNotifyNickChanges != value) { _nickWatchNotifyNickChanges = value; OnChanged(); } }
        }

        private bool _nickWatchChannelPollingEnabled = false;
        public bool NickWatchChannelPollingEnabled
        {
            get => _nickWatchChannelPollingEnabled;
            set { if (_nickWatchChannelPollingEnabled != value) { _nickWatchChannelPollingEnabled = value; OnChanged(); } }
        }

        private bool _nickWatchNotifySharedChannel = true;
        public bool NickWatchNotifySharedChannel
        {
            get => _nickWatchNotifySharedChannel;
            set { if (_nickWatchNotifySharedChannel != value) { _nickWatchNotifySharedChannel = value; OnChanged(); } }
        }

        private bool _threadedConversationsEnabled = false;
        public bool ThreadedConversationsEnabled
        {
            get => _threadedConversationsEnabled;
            set { if (_threadedConversationsEnabled != value) { _threadedConversationsEnabled = value; OnChanged(); } }
        }

        /// <summary>
        /// There is no initializer, so the enum starts at its zero value until settings.json
        /// supplies one.
        /// </summary>
        private QuoteReplyStyle _quoteReplyStyle;
        public QuoteReplyStyle QuoteReplyStyle
        {
            get => _quoteReplyStyle;
            set { if (_quoteReplyStyle != value) { _quoteReplyStyle = value; OnChanged(); } }
        }

        /// <summary>
        /// The setter's fallback below uses the same default text, so both places must change
        /// together.
        /// </summary>
        private string _quoteReplyCustomTemplate = "{nick}: > {text}";
        public string QuoteReplyCustomTemplate
        {
            get => _quoteReplyCustomTemplate;
            set
            {
                // Null, empty or all-space input restores the default template, so "  " stores the
                // default. Any other text is kept exactly as given, without trimming.
                var normalized = string.IsNullOrWhiteSpace(value) ? "{nick}: > {text}" : value;
                if (_quoteReplyCustomTemplate != normalized)
                {
                    _quoteReplyCustomTemplate = normalized;
                    OnChanged();
                }
            }
        }

        private bool _quoteReplyAppendToDraft = true;
        public bool QuoteReplyAppendToDraft
        {
            get => _quoteReplyAppendToDraft;
            set { if (_quoteReplyAppendToDraft != value) { _quoteReplyAppendToDraft = value; OnChanged(); } }
        }

        /// <summary>
        /// Translation itself starts false, while hover preview and replying from the badge start
        /// true.
        /// </summary>
        private bool _translationEnabled = false;
        public bool TranslationEnabled
        {
            get => _translationEnabled;
            set { if (_translationEnabled != value) { _translationEnabled = value; OnChanged(); } }
        }

        private bool _translationHoverPreview = true;
        public bool TranslationHoverPreview
        {
            get => _translationHoverPreview;
            set { if (_translationHoverPreview != value) { _translationHoverPreview = value; OnChanged(); } }
        }

        private bool _translationReplyFromBadge = true;
        public bool TranslationReplyFromBadge
        {
            get => _translationReplyFromBadge;
            set { if (_translationReplyFromBadge != value) { _translationReplyFromBadge = value; OnChanged(); } }
        }

        private bool _translationTranslateSingleWords = false;
        public bool TranslationTranslateSingleWords
        {
            get => _translationTranslateSingleWords;
            set { if (_translationTranslateSingleWords != value) { _translationTranslateSingleWords = value; OnChanged(); } }
        }

        /// <summary>
        /// Taken from the current UI culture when the instance is built, so an en-GB interface
        /// gives "en". A value read from the file replaces it.
        /// </summary>
        private string _translationTargetLanguage = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        public string TranslationTargetLanguage
        {
            get => _translationTargetLanguage;
            set { if (_translationTargetLanguage != value) { _translationTargetLanguage = value; OnChanged(); } }
        }

        private bool _translationUseLocalAiWhenAvailable = true;
        public bool TranslationUseLocalAiWhenAvailable
        {
            get => _translationUseLocalAiWhenAvailable;
            set { if (_translationUseLocalAiWhenAvailable != value) { _translationUseLocalAiWhenAvailable = value; OnChanged(); } }
        }

        /// <summary>
        /// Local translation starts true and the online fallback false.
        /// </summary>
        private bool _translationAllowOnlineFallback = false;
        public bool TranslationAllowOnlineFallback
        {
            get => _translationAllowOnlineFallback;
            set { if (_translationAllowOnlineFallback != value) { _translationAllowOnlineFallback = value; OnChanged(); } }
        }

        private string _translationOllamaModel = "translategemma";
        public string TranslationOllamaModel
        {
            get => _translationOllamaModel;
            set { if (_translationOllamaModel != value) { _translationOllamaModel = value; OnChanged(); } }
        }

        /// <summary>
        /// Keys are "network|channel" and values are source language codes.
        /// GetTranslationSourceLanguage finds keys by a case-insensitive scan and does not depend
        /// on the dictionary's own comparer.
        /// </summary>
        public Dictionary<string, string> TranslationChannelSourceLanguages { get; set; } = new();

        public string GetTranslationSourceLanguage(string network, string channel)
        {
            // Network "Net" and channel "#Room" give the key "Net|#Room", which also matches a
            // stored "net|#room". The first matching entry in enumeration order wins.
            string key = network + "|" + channel;
            foreach (var kv in TranslationChannelSourceLanguages)
                if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase))
                    return string.IsNullOrWhiteSpace(kv.Value) ? "auto" : kv.Value;
            return "auto";
        }
        public void SetTranslationSourceLanguage(string network, string channel, string source)
        {
            // Key building and storage are left to ConversationTranslationPreferences. This method
            // only adds the change notification and does not save.
            ConversationTranslationPreferences.Set(TranslationChannelSourceLanguages, network, channel, source);
            OnChanged(nameof(TranslationChannelSourceLanguages));
        }
        /// <summary>
        /// Marks the one-time rewrite done by MigrateLegacyTranslationPreferencesIfNeeded. Fresh
        /// defaults set it to true, so the rewrite never runs on them.
        /// </summary>
        private bool _translationSouthAsianPreferenceMigrationDone = false;
        public bool TranslationSouthAsianPreferenceMigrationDone
        {
            get => _translationSouthAsianPreferenceMigrationDone;
            set { if (_translationSouthAsianPreferenceMigrationDone != value) { _translationSouthAsianPreferenceMigrationDone = value; OnChanged(); } }
        }
        public Dictionary<string, string> TranslationPrivateMessageSourceLanguages { get; set; } = new();
        /// <summary>
        /// Unlike the channel lookup above, this lookup is done entirely by
        /// ConversationTranslationPreferences.Get.
        /// </summary>
        public string GetPrivateMessageTranslationSourceLanguage(string network, string nick)
            => ConversationTranslationPreferences.Get(TranslationPrivateMessageSourceLanguages, network, nick);

        public void SetPrivateMessageTranslationSourceLanguage(string network, string nick, string source)
        {
            ConversationTranslationPreferences.Set(TranslationPrivateMessageSourceLanguages, network, nick, source);
            OnChanged(nameof(TranslationPrivateMessageSourceLanguages));
        }
        /// <summary>
        /// Moves the stored choice from oldNick to newNick. The notification is raised only when
        /// Move reports that it moved something, and that result is returned to the caller.
        /// </summary>
        public bool MovePrivateMessageTranslationSourceLanguage(string network, string oldNick, string newNick)
        {
            if (!ConversationTranslationPreferences.Move(TranslationPrivateMessageSourceLanguages, network, oldNick, newNick))
                return false;
            OnChanged(nameof(TranslationPrivateMessageSourceLanguages));
            return true;
        }
        /// <summary>
        /// Keys are "network|channel", matched without regard to case by the get and set methods
        /// below.
        /// </summary>
        public Dictionary<string, ChannelBehaviorProfile> ChannelBehaviorProfiles { get; set; } = new();

        /// <summary>
        /// When there is no entry, or the stored value is null, this returns a new default profile.
        /// That new object is not stored, so changes made to it are lost unless the caller passes
        /// it to SetChannelBehaviorProfile.
        /// </summary>
        public ChannelBehaviorProfile GetChannelBehaviorProfile(string network, string channel)
        {
            string key = network + "|" + channel;
            foreach (var kv in ChannelBehaviorProfiles)
                if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase))
                    return kv.Value ?? new ChannelBehaviorProfile();
            return new ChannelBehaviorProfile();
        }

        /// <summary>
        /// Stores the profile under network|channel, replacing any entry whose key differs only in
        /// case. Saving is left to the caller.
        /// </summary>
        public void SetChannelBehaviorProfile(string network, string channel, ChannelBehaviorProfile profile)
        {
            string key = network + "|" + channel;
            // ToList copies the matching keys first, because removing from a Dictionary while
            // enumerating its keys throws. For example, stored "Net|#A" and "net|#a" are both
            // removed, and then the profile is stored once under the caller's casing.
            foreach (var existing in ChannelBehaviorProfiles.Keys.Where(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase)).ToList())
                ChannelBehaviorProfiles.Remove(existing);
            ChannelBehaviorProfiles[key] = profile;
            OnChanged(nameof(ChannelBehaviorProfiles));
        }

        /// <summary>
        /// A null per-channel setting inherits the global value.
        /// </summary>
        /// <summary>
        /// The services login saved with the network profile of this server host, read from the
        /// saved profiles at the time of asking; null when no saved profile has that host.
        /// </summary>
        public CredentialEntry? ResolveCredential(string? server)
        {
            // Null, empty or blank server names return null without reading the profile store.
            if (string.IsNullOrWhiteSpace(server)) return null;
            // Loads the saved groups on every call, flattens their servers and takes the first
            // whose trimmed host equals the trimmed server name, ignoring case. A server with a
            // null host never matches.
            var profile = new ProfileStore().Load()
                .SelectMany(group => group.Servers)
                .FirstOrDefault(p => string.Equals(p.Host?.Trim(), server.Trim(), StringComparison.OrdinalIgnoreCase));
            // The login is built from the matched server's services fields even when those are
            // empty, so a non-null result does not promise a usable login.
            return profile is null ? null : new CredentialEntry(profile.ServicesAccount, profile.ServicesPassword);
        }

        /// <summary>
        /// A null per-channel value inherits the global one. LoggingEnabled null with EnableLogging
        /// true gives true, while an explicit false turns logging off for that channel alone.
        /// </summary>
        public bool IsChannelLoggingEnabled(string network, string channel)
            => GetChannelBehaviorProfile(network, channel).LoggingEnabled ?? EnableLogging;

        /// <summary>
        /// Translation follows the same fallback rule, so a channel set to true translates even
        /// when TranslationEnabled is false.
        /// </summary>
        public bool IsChannelTranslationEnabled(string network, string channel)
            => GetChannelBehaviorProfile(network, channel).TranslationEnabled ?? TranslationEnabled;

        /// <summary>
        /// The proxy mode is a free string with no normalization, and the address is kept as typed,
        /// as host:port text.
        /// </summary>
        private string _mediaPreviewProxyMode = "None";
        public string MediaPreviewProxyMode
        {
            get => _mediaPreviewProxyMode;
            set { if (_mediaPreviewProxyMode != value) { _mediaPreviewProxyMode = value; OnChanged(); } }
        }

        private string _mediaPreviewProxyAddress = "127.0.0.1:9050";
        public string MediaPreviewProxyAddress
        {
            get => _mediaPreviewProxyAddress;
            set { if (_mediaPreviewProxyAddress != value) { _mediaPreviewProxyAddress = value; OnChanged(); } }
        }

        /// <summary>
        /// Upload, voice-input and image-service settings notify on a real change but do not save.
        /// </summary>
        private bool _screenshotUploadEnabled = false;
        public bool ScreenshotUploadEnabled
        {
            get => _screenshotUploadEnabled;
            set { if (_screenshotUploadEnabled != value) { _screenshotUploadEnabled = value; OnChanged(); } }
        }

        private bool _voiceInputEnabled = false;
        public bool VoiceInputEnabled
        {
            get => _voiceInputEnabled;
            set { if (_voiceInputEnabled != value) { _voiceInputEnabled = value; OnChanged(); } }
        }

        private string _imageUploadService = "torretia";
        public string ImageUploadService
        {
            get => _imageUploadService;
            set { if (_imageUploadService != value) { _imageUploadService = value; OnChanged(); } }
        }

        /// <summary>
        /// Update behaviour and the skipped version are free strings, compared and stored exactly
        /// as given.
        /// </summary>
        private string _updateBehavior = "NotifyOnly";
        public string UpdateBehavior
        {
            get => _updateBehavior;
            set { if (_updateBehavior != value) { _updateBehavior = value; OnChanged(); } }
        }

        private string _skippedUpdateVersion = "";
        public string SkippedUpdateVersion
        {
            get => _skippedUpdateVersion;
            set { if (_skippedUpdateVersion != value) { _skippedUpdateVersion = value; OnChanged(); } }
        }

        /// <summary>
        /// A fresh identifier in "N" format, 32 hex digits without hyphens, is made for every new
        /// instance. A value from the file replaces it on load, and ReconcileClientIdWithRegistry
        /// replaces it with the registry value when one exists.
        /// </summary>
        private string _clientId = Guid.NewGuid().ToString("N");
        private const string ClientIdRegistryKeyPath = @"Software\TorreTia";
        private const string ClientIdRegistryValueName = "ClientId";

        public string ClientId
        {
            get => _clientId;
            // The notification uses the registry value-name constant, whose text equals this
            // property's own name.
            set { if (_clientId != value) { _clientId = value; OnChanged(ClientIdRegistryValueName); } }
        }

        /// <summary>
        /// Acceptance counts only while the stored version string equals this constant, so changing
        /// the constant makes every earlier acceptance no longer current.
        /// </summary>
        public const string MossUploadsSafetyAgreementVersion = "2026-09-04";
        private string _mossUploadsSafetyAcceptedVersion = "";
        private DateTime? _mossUploadsSafetyAcceptedUtc;

        public string MossUploadsSafetyAcceptedVersion
        {
            get => _mossUploadsSafetyAcceptedVersion;
            set
            {
                if (_mossUploadsSafetyAcceptedVersion == value) return;
                // Null is stored as an empty string, which never equals the agreement constant.
                _mossUploadsSafetyAcceptedVersion = value ?? "";
                OnChanged();
            }
        }

        public DateTime? MossUploadsSafetyAcceptedUtc
        {
            get => _mossUploadsSafetyAcceptedUtc;
            set
            {
                if (_mossUploadsSafetyAcceptedUtc == value) return;
                _mossUploadsSafetyAcceptedUtc = value;
                OnChanged();
            }
        }

        /// <summary>
        /// Ordinal comparison, so any difference in case or culture in the stored text counts as
        /// not accepted.
        /// </summary>
        public bool HasAcceptedCurrentMossUploadsSafetyAgreement
            => string.Equals(
                MossUploadsSafetyAcceptedVersion,
                MossUploadsSafetyAgreementVersion,
                StringComparison.Ordinal);

        private bool _confirmBeforeImageUpload = true;
        public bool ConfirmBeforeImageUpload
        {
            get => _confirmBeforeImageUpload;
            set { if (_confirmBeforeImageUpload != value) { _confirmBeforeImageUpload = value; OnChanged(); } }
        }

        private bool _openLinksViaTorBrowser = false;
        public bool OpenLinksViaTorBrowser
        {
            get => _openLinksViaTorBrowser;
            set { if (_openLinksViaTorBrowser != value) { _openLinksViaTorBrowser = value; OnChanged(); } }
        }

        public const int BuiltInTorSocksPort = 19050;

        private string _torBrowserPathOverride = "";
        public string TorBrowserPathOverride
        {
            get => _torBrowserPathOverride;
            set { if (_torBrowserPathOverride != value) { _torBrowserPathOverride = value; OnChanged(); } }
        }

        private bool _videoPreviewsEnabled = false;
        public bool VideoPreviewsEnabled
        {
            get => _videoPreviewsEnabled;
            set { if (_videoPreviewsEnabled != value) { _videoPreviewsEnabled = value; OnChanged(); } }
        }

        private bool _openMediaInApp = true;
        public bool OpenMediaInApp
        {
            get => _openMediaInApp;
            set { if (_openMediaInApp != value) { _openMediaInApp = value; OnChanged(); } }
        }

        private bool _isRegistered = false;
        public bool IsRegistered
        {
            get => _isRegistered;
            set { if (_isRegistered != value) { _isRegistered = value; OnChanged(); } }
        }

        private string _registeredNick = "";
        public string RegisteredNick
        {
            get => _registeredNick;
            set { if (_registeredNick != value) { _registeredNick = value; OnChanged(); } }
        }

        /// <summary>
        /// Changes of 0.01 or less are ignored, so 13 to 13.005 keeps 13 and raises nothing. Tiny
        /// floating-point differences therefore never re-raise the event.
        /// </summary>
        private double _messageFontSize = 13;
        public double MessageFontSize
        {
            get => _messageFontSize;
            set { if (Math.Abs(_messageFontSize - value) > 0.01) { _messageFontSize = value; OnChanged(); } }
        }

        /// <summary>
        /// Uses the same 0.01 tolerance as the message font size.
        /// </summary>
        private double _interfaceFontSize = 12;
        public double InterfaceFontSize
        {
            get => _interfaceFontSize;
            set { if (Math.Abs(_interfaceFontSize - value) > 0.01) { _interfaceFontSize = value; OnChanged(); } }
        }

        // Captured on close and restored on next launch. Left/Top are nullable so an
        // unset (never-saved) value can be distinguished from a genuine 0,0 position.
        public double? MainWindowLeft { get; set; }
        public double? MainWindowTop { get; set; }
        public double? MainWindowWidth { get; set; }
        public double? MainWindowHeight { get; set; }
        /// <summary>
        /// These two window values are plain auto-properties with no notification, like the four
        /// nullable ones above.
        /// </summary>
        public bool MainWindowMaximized { get; set; }
        public string MainWindowMonitorDevice { get; set; } = string.Empty;

        private double _nickListWidth = 190;
        public double NickListWidth
        {
            get => _nickListWidth;
            set
            {
                // The width is kept between 130 and 900, so 1000 becomes 900 and 100 becomes 130.
                // A change of 0.5 or less after clamping is ignored.
                var clamped = Math.Clamp(value, 130, 900);
                if (Math.Abs(_nickListWidth - clamped) > 0.5)
                {
                    _nickListWidth = clamped;
                    OnChanged();
                }
            }
        }

        private string _nickListGrouping = "None";
        public string NickListGrouping
        {
            get => _nickListGrouping;
            set
            {
                // Only "Status" in any casing is kept, and it is stored as "Status". Every other
                // value, null included, becomes "None".
                string normalized = string.Equals(value, "Status", StringComparison.OrdinalIgnoreCase)
                    ? "Status" : "None";
                if (_nickListGrouping == normalized) return;
                _nickListGrouping = normalized;
                OnChanged();
            }
        }

        // Restored position within the workspace tree (which group and which
        // profile/server were open), so the app can come back to the same place.
        public string LastActiveGroupName { get; set; } = "";
        /// <summary>
        /// These three auto-properties have no notification and reach the file only when something
        /// else saves.
        /// </summary>
        public string LastActiveProfileId { get; set; } = "";
        public string LastActiveBufferName { get; set; } = "";

        private bool _playNotificationSound = true;
        public bool PlayNotificationSound
        {
            get => _playNotificationSound;
            set { if (_playNotificationSound != value) { _playNotificationSound = value; OnChanged(); } }
        }

        /// <summary>
        /// Tray options are plain auto-properties: no PropertyChanged and no save when set.
        /// </summary>
        public bool MinimizeToSystemTray { get; set; } = false;
        public bool StartMinimizedToTray { get; set; } = false;
        public bool CloseToSystemTray { get; set; } = false;
        /// <summary>
        /// There is no initializer, so connection alerts start false, while private-message and
        /// mention alerts start true.
        /// </summary>
        public bool TrayConnectionAlerts { get; set; }
        public bool TrayPrivateMessageAlerts { get; set; } = true;
        public bool TrayMentionAlerts { get; set; } = true;
        public bool TrayHideMessagePreviews { get; set; } = false;
        /// <summary>
        /// When set (e.g. by the tray's Snooze submenu), tray balloons are suppressed
        /// until this moment passes.
        /// </summary>
        public DateTime TraySnoozeUntilUtc { get; set; } = DateTime.MinValue;

        private bool _flashTaskbar = true;
        public bool FlashTaskbar
        {
            get => _flashTaskbar;
            set { if (_flashTaskbar != value) { _flashTaskbar = value; OnChanged(); } }
        }
        private bool _textToSpeechEnabled = false;
        public bool TextToSpeechEnabled
        {
            get => _textToSpeechEnabled;
            set { if (_textToSpeechEnabled != value) { _textToSpeechEnabled = value; OnChanged(); } }
        }

        private string _textToSpeechVoiceName = "";
        public string TextToSpeechVoiceName
        {
            get => _textToSpeechVoiceName;
            set { if (_textToSpeechVoiceName != value) { _textToSpeechVoiceName = value; OnChanged(); } }
        }

        /// <summary>
        /// Kept between -10 and 10, so 15 becomes 10. The inequality check is made before the
        /// clamp.
        /// </summary>
        private int _textToSpeechRate = 0;
        public int TextToSpeechRate
        {
            get => _textToSpeechRate;
            set { if (_textToSpeechRate != value) { _textToSpeechRate = Math.Clamp(value, -10, 10); OnChanged(); } }
        }

        private bool _textToSpeechReadAllMessages = false;
        public bool TextToSpeechReadAllMessages
        {
            get => _textToSpeechReadAllMessages;
            set { if (_textToSpeechReadAllMessages != value) { _textToSpeechReadAllMessages = value; OnChanged(); } }
        }

        private bool _toastNotificationEnabled = false;
        public bool ToastNotificationEnabled
        {
            get => _toastNotificationEnabled;
            set { if (_toastNotificationEnabled != value) { _toastNotificationEnabled = value; OnChanged(); } }
        }
        /// <summary>
        /// Highlight words and kick reason presets are plain lists, so changes to their contents
        /// raise no notification.
        /// </summary>
        public List<string> HighlightWords { get; set; } = new();
        private bool _funnyKickMessagesEnabled = false;
        public bool FunnyKickMessagesEnabled
        {
            get => _funnyKickMessagesEnabled;
            set { if (_funnyKickMessagesEnabled != value) { _funnyKickMessagesEnabled = value; OnChanged(); } }
        }

        public List<string> KickReasonPresets { get; set; } = new();

        private bool _showSplashScreen = true;
        public bool ShowSplashScreen
        {
            get => _showSplashScreen;
            set { if (_showSplashScreen != value) { _showSplashScreen = value; OnChanged(); } }
        }

        // Whether to prefix chat messages with a [HH:mm:ss] timestamp.
        private bool _showTimestamps = true;
        public bool ShowTimestamps
        {
            get => _showTimestamps;
            set { if (_showTimestamps != value) { _showTimestamps = value; OnChanged(); } }
        }

        // Format string used by ConversationBuffer.FormatTime (e.g. "HH:nn:ss", "hh:nn AM/PM").
        private string _timestampFormat = "HH:nn:ss";
        public string TimestampFormat
        {
            get => _timestampFormat;
            set { if (_timestampFormat != value) { _timestampFormat = value; OnChanged(); } }
        }

        /// <summary>
        /// Empty means the machine's local time zone; otherwise the value is an identifier for
        /// TimeZoneInfo lookup.
        /// </summary>
        private string _displayTimeZoneId = "";
        public string DisplayTimeZoneId
        {
            get => _displayTimeZoneId;
            set { if (_displayTimeZoneId != value) { _displayTimeZoneId = value; OnChanged(); } }
        }

        public TimeZoneInfo EffectiveTimeZone
        {
            get
            {
                if (string.IsNullOrEmpty(_displayTimeZoneId))
                    return TimeZoneInfo.Local;
                // Looks the zone up on every read. An identifier the system does not know, or any
                // other lookup error, falls back to local time instead of throwing.
                try { return TimeZoneInfo.FindSystemTimeZoneById(_displayTimeZoneId); }
                catch { return TimeZoneInfo.Local; }
            }
        }

        // Optional custom quit message. Blank or whitespace falls back to
        // "Using TorreTia" at /QUIT time rather than sending an empty quit reason.
        private string _quitMessage = "Using TorreTia";
        public string QuitMessage
        {
            get => _quitMessage;
            // Null is stored as an empty string, which EffectiveQuitMessage then replaces with the
            // default text.
            set { if (_quitMessage != value) { _quitMessage = value ?? ""; OnChanged(); } }
        }

        public string EffectiveQuitMessage
        {
            get
            {
                // Line breaks become spaces because a quit reason travels inside a single IRC
                // protocol line, which a CR or LF would end early. After that the text is trimmed.
                var normalized = (_quitMessage ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
                if (normalized.Length == 0)
                    return "Using TorreTia";
                // Longer text is cut to its first 240 characters, so a 300-character message loses
                // its last 60. Blank text was already replaced just above.
                return normalized.Length > 240 ? normalized[..240] : normalized;
            }
        }

        // Whether to show the in-channel "X has joined/left ..." lines in conversation
        // buffers.
        private bool _showJoinPartQuit = true;
        public bool ShowJoinPartQuit
        {
            get => _showJoinPartQuit;
            set { if (_showJoinPartQuit != value) { _showJoinPartQuit = value; OnChanged(); } }
        }

        private bool _enableUserLocationLookup = false;

        /// <summary>
        /// Unlike most setters, this one saves at once. During deserialization Save does nothing,
        /// so reading the value from the file does not rewrite the file.
        /// </summary>
        public bool EnableUserLocationLookup
        {
            get => _enableUserLocationLookup;
            set
            {
                if (_enableUserLocationLookup == value) return;
                _enableUserLocationLookup = value;
                OnChanged();
                Save();
            }
        }

        // Replaces swear word matches with asterisks that reveal the original word
        // on hover (see ConversationBuffer.MaskWordsInChat).
        private bool _maskFilteredWordsInChat = true;
        public bool MaskFilteredWordsInChat
        {
            get => _maskFilteredWordsInChat;
            set { if (_maskFilteredWordsInChat != value) { _maskFilteredWordsInChat = value; OnChanged(); } }
        }

        /// <summary>
        /// Default list used until the file supplies its own; a list read from settings.json
        /// replaces this one as a whole. Some entries end in an asterisk and are kept as written.
        /// </summary>
        public List<string> GlobalSwearMaskWords { get; set; } =
            new() { "bitch", "bastard", "dickhead", "asshole", "cock", "nigger", "nigga", "chigga", "faggot", "fag", "slut", "wanker", "fuck*", "shit*", "cunt*" };

        private bool _hideIgnoredUserChannelEvents = false;
        public bool HideIgnoredUserChannelEvents
        {
            get => _hideIgnoredUserChannelEvents;
            set { if (_hideIgnoredUserChannelEvents != value) { _hideIgnoredUserChannelEvents = value; OnChanged(); } }
        }

        private bool _autoIgnoreGameBotsInChannels = false;
        public bool AutoIgnoreGameBotsInChannels
        {
            get => _autoIgnoreGameBotsInChannels;
            set { if (_autoIgnoreGameBotsInChannels != value) { _autoIgnoreGameBotsInChannels = value; OnChanged(); } }
        }

        /// <summary>
        /// Of the whois-related flags from here through WhoisShowExtraLines, five start false: the
        /// dedicated window, account, secure connection, real host/IP and modes. All the others
        /// start true.
        /// </summary>
        private bool _useDedicatedWhoisWindow = false;
        public bool UseDedicatedWhoisWindow
        {
            get => _useDedicatedWhoisWindow;
            set { if (_useDedicatedWhoisWindow != value) { _useDedicatedWhoisWindow = value; OnChanged(); } }
        }

        private bool _whoisShowHostMask = true;
        public bool WhoisShowHostMask
        {
            get => _whoisShowHostMask;
            set { if (_whoisShowHostMask != value) { _whoisShowHostMask = value; OnChanged(); } }
        }

        private bool _whoisShowRealName = true;
        public bool WhoisShowRealName
        {
            get => _whoisShowRealName;
            set { if (_whoisShowRealName != value) { _whoisShowRealName = value; OnChanged(); } }
        }

        private bool _whoisShowServer = true;
        public bool WhoisShowServer
        {
            get => _whoisShowServer;
            set { if (_whoisShowServer != value) { _whoisShowServer = value; OnChanged(); } }
        }

        private bool _whoisShowChannels = true;
        public bool WhoisShowChannels
        {
            get => _whoisShowChannels;
            set { if (_whoisShowChannels != value) { _whoisShowChannels = value; OnChanged(); } }
        }

        private bool _showSharedChannelPrivileges = true;
        public bool ShowSharedChannelPrivileges
        {
            get => _showSharedChannelPrivileges;
            set { if (_showSharedChannelPrivileges != value) { _showSharedChannelPrivileges = value; OnChanged(); } }
        }

        private bool _whoisShowAccount = false;
        public bool WhoisShowAccount
        {
            get => _whoisShowAccount;
            set { if (_whoisShowAccount != value) { _whoisShowAccount = value; OnChanged(); } }
        }

        private bool _whoisShowOperatorStatus = true;
        public bool WhoisShowOperatorStatus
        {
            get => _whoisShowOperatorStatus;
            set { if (_whoisShowOperatorStatus != value) { _whoisShowOperatorStatus = value; OnChanged(); } }
        }

        private bool _whoisShowAway = true;
        public bool WhoisShowAway
        {
            get => _whoisShowAway;
            set { if (_whoisShowAway != value) { _whoisShowAway = value; OnChanged(); } }
        }

        private bool _whoisShowRestriction = true;
        public bool WhoisShowRestriction
        {
            get => _whoisShowRestriction;
            set { if (_whoisShowRestriction != value) { _whoisShowRestriction = value; OnChanged(); } }
        }

        private bool _whoisShowConnectedAt = true;
        public bool WhoisShowConnectedAt
        {
            get => _whoisShowConnectedAt;
            set { if (_whoisShowConnectedAt != value) { _whoisShowConnectedAt = value; OnChanged(); } }
        }

        private bool _whoisShowIdle = true;
        public bool WhoisShowIdle
        {
            get => _whoisShowIdle;
            set { if (_whoisShowIdle != value) { _whoisShowIdle = value; OnChanged(); } }
        }

        private bool _whoisShowSecureConnection = false;
        public bool WhoisShowSecureConnection { get => _whoisShowSecureConnection; set { if (_whoisShowSecureConnection != value) { _whoisShowSecureConnection = value; OnChanged(); } } }

        private bool _whoisShowRealHostIp = false;
        public bool WhoisShowRealHostIp { get => _whoisShowRealHostIp; set { if (_whoisShowRealHostIp != value) { _whoisShowRealHostIp = value; OnChanged(); } } }

        private bool _whoisShowModes = false;
        public bool WhoisShowModes { get => _whoisShowModes; set { if (_whoisShowModes != value) { _whoisShowModes = value; OnChanged(); } } }

        private bool _whoisShowLocation = true;
        public bool WhoisShowLocation
        {
            get => _whoisShowLocation;
            set { if (_whoisShowLocation != value) { _whoisShowLocation = value; OnChanged(); } }
        }

        private bool _whoisShowExtraLines = true;
        public bool WhoisShowExtraLines
        {
            get => _whoisShowExtraLines;
            set { if (_whoisShowExtraLines != value) { _whoisShowExtraLines = value; OnChanged(); } }
        }

        /// <summary>
        /// Hostmask and people-list host display flags both start true.
        /// </summary>
        private bool _showHostmasks = true;
        public bool ShowHostmasks
        {
            get => _showHostmasks;
            set { if (_showHostmasks != value) { _showHostmasks = value; OnChanged(); } }
        }

        private bool _showPeopleListHosts = true;
        public bool ShowPeopleListHosts
        {
            get => _showPeopleListHosts;
            set { if (_showPeopleListHosts != value) { _showPeopleListHosts = value; OnChanged(); } }
        }

        private bool _autoWhoisOnMessage = true;
        public bool AutoWhoisOnMessage
        {
            get => _autoWhoisOnMessage;
            set { if (_autoWhoisOnMessage != value) { _autoWhoisOnMessage = value; OnChanged(); } }
        }

        /// <summary>
        /// Legacy flat clone-protection switch. MigrateCloneProtectionIfNeeded copies it once,
        /// together with the two legacy thresholds, into DefaultProtectionProfile.
        /// </summary>
        private bool _cloneProtectionEnabled = false;
        public bool CloneProtectionEnabled
        {
            get => _cloneProtectionEnabled;
            set { if (_cloneProtectionEnabled != value) { _cloneProtectionEnabled = value; OnChanged(); } }
        }

        /// <summary>
        /// Enforcement rejoin alerts start false, while the kline, akill, history-exclusion and
        /// duplicate-suppression flags start true.
        /// </summary>
        private bool _networkEnforcementRejoinAlertsEnabled = false;
        public bool NetworkEnforcementRejoinAlertsEnabled
        {
            get => _networkEnforcementRejoinAlertsEnabled;
            set { if (_networkEnforcementRejoinAlertsEnabled != value) { _networkEnforcementRejoinAlertsEnabled = value; OnChanged(); } }
        }

        private bool _networkEnforcementIncludeKlines = true;
        public bool NetworkEnforcementIncludeKlines
        {
            get => _networkEnforcementIncludeKlines;
            set { if (_networkEnforcementIncludeKlines != value) { _networkEnforcementIncludeKlines = value; OnChanged(); } }
        }

        private bool _networkEnforcementIncludeAkills = true;
        public bool NetworkEnforcementIncludeAkills
        {
            get => _networkEnforcementIncludeAkills;
            set { if (_networkEnforcementIncludeAkills != value) { _networkEnforcementIncludeAkills = value; OnChanged(); } }
        }

        private bool _networkEnforcementHistoryExclusionsEnabled = true;
        public bool NetworkEnforcementHistoryExclusionsEnabled
        {
            get => _networkEnforcementHistoryExclusionsEnabled;
            set { if (_networkEnforcementHistoryExclusionsEnabled != value) { _networkEnforcementHistoryExclusionsEnabled = value; OnChanged(); } }
        }

        /// <summary>
        /// Excluded actors are held as one string with a single default entry. Null is stored as
        /// empty.
        /// </summary>
        private string _networkEnforcementExcludedActors = "eonBOPM";
        public string NetworkEnforcementExcludedActors
        {
            get => _networkEnforcementExcludedActors;
            set { if (_networkEnforcementExcludedActors != value) { _networkEnforcementExcludedActors = value ?? ""; OnChanged(); } }
        }

        private bool _hideExcludedEnforcementOperNotices = false;
        public bool HideExcludedEnforcementOperNotices
        {
            get => _hideExcludedEnforcementOperNotices;
            set { if (_hideExcludedEnforcementOperNotices != value) { _hideExcludedEnforcementOperNotices = value; OnChanged(); } }
        }

        private bool _hideCorrelatedExcludedKlineActiveNotices = false;
        public bool HideCorrelatedExcludedKlineActiveNotices
        {
            get => _hideCorrelatedExcludedKlineActiveNotices;
            set { if (_hideCorrelatedExcludedKlineActiveNotices != value) { _hideCorrelatedExcludedKlineActiveNotices = value; OnChanged(); } }
        }

        private bool _networkEnforcementSuppressDuplicateAlerts = true;
        public bool NetworkEnforcementSuppressDuplicateAlerts
        {
            get => _networkEnforcementSuppressDuplicateAlerts;
            set { if (_networkEnforcementSuppressDuplicateAlerts != value) { _networkEnforcementSuppressDuplicateAlerts = value; OnChanged(); } }
        }

        private bool _autoWhoisOnJoinEnabled = false;
        public bool AutoWhoisOnJoinEnabled
        {
            get => _autoWhoisOnJoinEnabled;
            set { if (_autoWhoisOnJoinEnabled != value) { _autoWhoisOnJoinEnabled = value; OnChanged(); } }
        }

        private bool _autoWhoisOnJoinAllChannels = true;
        public bool AutoWhoisOnJoinAllChannels
        {
            get => _autoWhoisOnJoinAllChannels;
            set { if (_autoWhoisOnJoinAllChannels != value) { _autoWhoisOnJoinAllChannels = value; OnChanged(); } }
        }

        /// <summary>
        /// A plain list, so changes to its contents raise no notification.
        /// </summary>
        public List<string> AutoWhoisOnJoinSelectedChannels { get; set; } = new();

        private bool _ircOpAlertsEnabled = false;
        public bool IrcOpAlertsEnabled
        {
            get => _ircOpAlertsEnabled;
            set { if (_ircOpAlertsEnabled != value) { _ircOpAlertsEnabled = value; OnChanged(); } }
        }

        private bool _servicesCommandsEnabled = true;
        public bool ServicesCommandsEnabled
        {
            get => _servicesCommandsEnabled;
            set { if (_servicesCommandsEnabled != value) { _servicesCommandsEnabled = value; OnChanged(); } }
        }

        private bool _ircOpCommandsEnabled = false;
        public bool IrcOpCommandsEnabled
        {
            get => _ircOpCommandsEnabled;
            set { if (_ircOpCommandsEnabled != value) { _ircOpCommandsEnabled = value; OnChanged(); } }
        }

        private bool _selfProtectionEnabled = false;
        public bool SelfProtectionEnabled
        {
            get => _selfProtectionEnabled;
            set { if (_selfProtectionEnabled != value) { _selfProtectionEnabled = value; OnChanged(); } }
        }

        private bool _channelProtectionEnabled = false;
        public bool ChannelProtectionEnabled
        {
            get => _channelProtectionEnabled;
            set { if (_channelProtectionEnabled != value) { _channelProtectionEnabled = value; OnChanged(); } }
        }

        /// <summary>
        /// The threshold and the window are each at least 1, so 0 or -3 becomes 1. The public
        /// constants hold the defaults.
        /// </summary>
        public const int SelfProtectionThresholdDefault = 5;
        private int _selfProtectionThreshold = SelfProtectionThresholdDefault;
        public int SelfProtectionThreshold
        {
            get => _selfProtectionThreshold;
            set { if (_selfProtectionThreshold != value) { _selfProtectionThreshold = Math.Max(1, value); OnChanged(); } }
        }

        public const int SelfProtectionWindowSecondsDefault = 10;
        private int _selfProtectionWindowSeconds = SelfProtectionWindowSecondsDefault;
        public int SelfProtectionWindowSeconds
        {
            get => _selfProtectionWindowSeconds;
            set { if (_selfProtectionWindowSeconds != value) { _selfProtectionWindowSeconds = Math.Max(1, value); OnChanged(); } }
        }

        private bool _autoReplyToCtcp = true;
        public bool AutoReplyToCtcp
        {
            get => _autoReplyToCtcp;
            set { if (_autoReplyToCtcp != value) { _autoReplyToCtcp = value; OnChanged(); } }
        }

        private bool _showCtcpInTranscript = false;
        /// <summary>Whether incoming CTCP requests and replies are also written to the sender's query.</summary>
        public bool ShowCtcpInTranscript
        {
            get => _showCtcpInTranscript;
            set { if (_showCtcpInTranscript != value) { _showCtcpInTranscript = value; OnChanged(); } }
        }

        private string _ctcpTranscriptTypes = "VERSION,PING";
        /// <summary>Comma-separated CTCP request types (case-insensitive) that the transcript shows.</summary>
        public string CtcpTranscriptTypes
        {
            get => _ctcpTranscriptTypes;
            // Null becomes an empty string before the comparison, so null and "" count as the same
            // value.
            set { value ??= string.Empty; if (_ctcpTranscriptTypes != value) { _ctcpTranscriptTypes = value; OnChanged(); } }
        }

        private bool _changeNickRandomlyOnProtectionTrigger = false;
        public bool ChangeNickRandomlyOnProtectionTrigger
        {
            get => _changeNickRandomlyOnProtectionTrigger;
            set { if (_changeNickRandomlyOnProtectionTrigger != value) { _changeNickRandomlyOnProtectionTrigger = value; OnChanged(); } }
        }

        private bool _ctcpFloodProtectionEnabled = false;
        public bool CtcpFloodProtectionEnabled
        {
            get => _ctcpFloodProtectionEnabled;
            set { if (_ctcpFloodProtectionEnabled != value) { _ctcpFloodProtectionEnabled = value; OnChanged(); } }
        }

        public const int CtcpFloodCountDefault = 5;
        private int _ctcpFloodCount = CtcpFloodCountDefault;
        public int CtcpFloodCount
        {
            get => _ctcpFloodCount;
            // CTCP flood count and window are each at least 1, matching the other flood settings.
            set { if (_ctcpFloodCount != value) { _ctcpFloodCount = Math.Max(1, value); OnChanged(); } }
        }

        public const int CtcpFloodWindowSecondsDefault = 10;
        private int _ctcpFloodWindowSeconds = CtcpFloodWindowSecondsDefault;
        public int CtcpFloodWindowSeconds
        {
            get => _ctcpFloodWindowSeconds;
            set { if (_ctcpFloodWindowSeconds != value) { _ctcpFloodWindowSeconds = Math.Max(1, value); OnChanged(); } }
        }

        private string _dccSecurityProfile = "Protected";
        public string DccSecurityProfile
        {
            get => _dccSecurityProfile;
            set
            {
                // Only the exact strings "Standard" and "Maximum" are kept. Anything else,
                // including "standard" or null, becomes "Protected".
                string normalized = value is "Standard" or "Maximum" ? value : "Protected";
                if (_dccSecurityProfile != normalized) { _dccSecurityProfile = normalized; OnChanged(); }
            }
        }

        private string _dccTransferNotificationMode = "All";
        public string DccTransferNotificationMode
        {
            get => _dccTransferNotificationMode;
            set
            {
                // Only "Completion" and "None" (the Security Centre's choices) with that exact
                // casing are kept. Anything else becomes "All".
                string normalized = value is "Completion" or "None" ? value : "All";
                if (_dccTransferNotificationMode != normalized) { _dccTransferNotificationMode = normalized; OnChanged(); }
            }
        }

        private bool _dccUseSendPortRange = false;
        public bool DccUseSendPortRange
        {
            get => _dccUseSendPortRange;
            set { if (_dccUseSendPortRange != value) { _dccUseSendPortRange = value; OnChanged(); } }
        }

        private int _dccSendPortRangeStart = 50000;
        public int DccSendPortRangeStart
        {
            get => _dccSendPortRangeStart;
            set { if (_dccSendPortRangeStart != value) { _dccSendPortRangeStart = value; OnChanged(); } }
        }

        private int _dccSendPortRangeEnd = 50020;
        public int DccSendPortRangeEnd
        {
            get => _dccSendPortRangeEnd;
            set { if (_dccSendPortRangeEnd != value) { _dccSendPortRangeEnd = value; OnChanged(); } }
        }

        private string _dccSendPolicy = "Ask";
        public string DccSendPolicy
        {
            get => _dccSendPolicy;
            set
            {
                // Only the exact strings "Reject" and "AllowList" survive, and every other value
                // becomes "Ask". The chat policy below follows the same rule.
                string normalized = value is "Reject" or "AllowList" ? value : "Ask";
                if (_dccSendPolicy != normalized) { _dccSendPolicy = normalized; OnChanged(); }
            }
        }

        private string _dccChatPolicy = "Ask";
        public string DccChatPolicy
        {
            get => _dccChatPolicy;
            set
            {
                string normalized = value is "Reject" or "AllowList" ? value : "Ask";
                if (_dccChatPolicy != normalized) { _dccChatPolicy = normalized; OnChanged(); }
            }
        }

        private string _dccAllowedSenders = "";
        public string DccAllowedSenders
        {
            get => _dccAllowedSenders;
            set
            {
                // Null becomes empty. The allow list is stored as one string.
                value ??= "";
                if (_dccAllowedSenders != value) { _dccAllowedSenders = value; OnChanged(); }
            }
        }

        private bool _dccFloodProtectionEnabled = false;
        public bool DccFloodProtectionEnabled
        {
            get => _dccFloodProtectionEnabled;
            set { if (_dccFloodProtectionEnabled != value) { _dccFloodProtectionEnabled = value; OnChanged(); } }
        }

        public const int DccFloodOfferCountDefault = 3;
        private int _dccFloodOfferCount = DccFloodOfferCountDefault;
        public int DccFloodOfferCount
        {
            get => _dccFloodOfferCount;
            // The offer count and window are each at least 1, so 0 is stored as 1.
            set { if (_dccFloodOfferCount != value) { _dccFloodOfferCount = Math.Max(1, value); OnChanged(); } }
        }

        public const int DccFloodWindowSecondsDefault = 10;
        private int _dccFloodWindowSeconds = DccFloodWindowSecondsDefault;
        public int DccFloodWindowSeconds
        {
            get => _dccFloodWindowSeconds;
            set { if (_dccFloodWindowSeconds != value) { _dccFloodWindowSeconds = Math.Max(1, value); OnChanged(); } }
        }

        private bool _noticeFloodProtectionEnabled = false;
        public bool NoticeFloodProtectionEnabled
        {
            get => _noticeFloodProtectionEnabled;
            set { if (_noticeFloodProtectionEnabled != value) { _noticeFloodProtectionEnabled = value; OnChanged(); } }
        }

        public const int NoticeFloodCountDefault = 5;
        private int _noticeFloodCount = NoticeFloodCountDefault;
        public int NoticeFloodCount
        {
            get => _noticeFloodCount;
            // The notice flood count and window are each at least 1.
            set { if (_noticeFloodCount != value) { _noticeFloodCount = Math.Max(1, value); OnChanged(); } }
        }

        public const int NoticeFloodWindowSecondsDefault = 10;
        private int _noticeFloodWindowSeconds = NoticeFloodWindowSecondsDefault;
        public int NoticeFloodWindowSeconds
        {
            get => _noticeFloodWindowSeconds;
            set { if (_noticeFloodWindowSeconds != value) { _noticeFloodWindowSeconds = Math.Max(1, value); OnChanged(); } }
        }

        private bool _verifyInvitedChannels = false;
        public bool VerifyInvitedChannels
        {
            get => _verifyInvitedChannels;
            set { if (_verifyInvitedChannels != value) { _verifyInvitedChannels = value; OnChanged(); } }
        }

        private bool _selfLagCheckEnabled = false;
        public bool SelfLagCheckEnabled
        {
            get => _selfLagCheckEnabled;
            set { if (_selfLagCheckEnabled != value) { _selfLagCheckEnabled = value; OnChanged(); } }
        }

        public const int SelfLagCheckIntervalSecondsDefault = 30;
        private int _selfLagCheckIntervalSeconds = SelfLagCheckIntervalSecondsDefault;
        public int SelfLagCheckIntervalSeconds
        {
            get => _selfLagCheckIntervalSeconds;
            // The check interval is at least 5 seconds, so 2 becomes 5. The two warning levels
            // below are each at least 1.
            set { if (_selfLagCheckIntervalSeconds != value) { _selfLagCheckIntervalSeconds = Math.Max(5, value); OnChanged(); } }
        }

        public const int SelfLagWarnSeconds1Default = 30;
        private int _selfLagWarnSeconds1 = SelfLagWarnSeconds1Default;
        public int SelfLagWarnSeconds1
        {
            get => _selfLagWarnSeconds1;
            set { if (_selfLagWarnSeconds1 != value) { _selfLagWarnSeconds1 = Math.Max(1, value); OnChanged(); } }
        }

        public const int SelfLagWarnSeconds2Default = 60;
        private int _selfLagWarnSeconds2 = SelfLagWarnSeconds2Default;
        public int SelfLagWarnSeconds2
        {
            get => _selfLagWarnSeconds2;
            set { if (_selfLagWarnSeconds2 != value) { _selfLagWarnSeconds2 = Math.Max(1, value); OnChanged(); } }
        }

        public const int ChannelFloodWarnThresholdDefault = 6;
        private int _channelFloodWarnThreshold = ChannelFloodWarnThresholdDefault;
        public int ChannelFloodWarnThreshold
        {
            get => _channelFloodWarnThreshold;
            // The warn threshold, kick threshold and window are each at least 1.
            set { if (_channelFloodWarnThreshold != value) { _channelFloodWarnThreshold = Math.Max(1, value); OnChanged(); } }
        }

        public const int ChannelFloodKickThresholdDefault = 12;
        private int _channelFloodKickThreshold = ChannelFloodKickThresholdDefault;
        public int ChannelFloodKickThreshold
        {
            get => _channelFloodKickThreshold;
            set { if (_channelFloodKickThreshold != value) { _channelFloodKickThreshold = Math.Max(1, value); OnChanged(); } }
        }

        public const int ChannelFloodWindowSecondsDefault = 8;
        private int _channelFloodWindowSeconds = ChannelFloodWindowSecondsDefault;
        public int ChannelFloodWindowSeconds
        {
            get => _channelFloodWindowSeconds;
            set { if (_channelFloodWindowSeconds != value) { _channelFloodWindowSeconds = Math.Max(1, value); OnChanged(); } }
        }

        private bool _autoRejoinOnKick = false;
        public bool AutoRejoinOnKick
        {
            get => _autoRejoinOnKick;
            set { if (_autoRejoinOnKick != value) { _autoRejoinOnKick = value; OnChanged(); } }
        }

        private int _autoRejoinOnKickDelaySeconds = 7;
        public int AutoRejoinOnKickDelaySeconds
        {
            get => _autoRejoinOnKickDelaySeconds;
            set
            {
                // Clamped to 1 to 60 seconds before the comparison, so 90 stores 60 and raises
                // nothing if 60 was already stored.
                var clamped = Math.Clamp(value, 1, 60);
                if (_autoRejoinOnKickDelaySeconds != clamped) { _autoRejoinOnKickDelaySeconds = clamped; OnChanged(); }
            }
        }

        public const int CloneWarnThresholdDefault = 2;
        private int _cloneWarnThreshold = CloneWarnThresholdDefault;
        public int CloneWarnThreshold
        {
            get => _cloneWarnThreshold;
            // Both clone thresholds are at least 2, so 1 becomes 2.
            set { if (_cloneWarnThreshold != value) { _cloneWarnThreshold = Math.Max(2, value); OnChanged(); } }
        }

        public const int CloneMaxThresholdDefault = 4;
        private int _cloneMaxThreshold = CloneMaxThresholdDefault;
        public int CloneMaxThreshold
        {
            get => _cloneMaxThreshold;
            set { if (_cloneMaxThreshold != value) { _cloneMaxThreshold = Math.Max(2, value); OnChanged(); } }
        }

        /// <summary>
        /// Set once MigrateCloneProtectionIfNeeded has run. Fresh defaults start with it true.
        /// </summary>
        public bool CloneProtectionMigratedToNewSystem { get; set; }
        public int TotalKickCount { get; set; }

        public List<string> CloneProtectionIgnoredHosts { get; set; } = new();
        /// <summary>The clone-protection ignore list, read and replaced as a whole.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public IReadOnlyList<string> IgnoredHosts
        {
            // JsonIgnore keeps this view out of the file, because it exposes the same list as
            // CloneProtectionIgnoredHosts. The setter stores a new list copied from the given
            // sequence, so later changes to the caller's collection do not reach the settings.
            get => CloneProtectionIgnoredHosts;
            set => CloneProtectionIgnoredHosts = value.ToList();
        }
        public List<string> ChannelProtectionIgnoredCommandPrefixes { get; set; } = new();
        public List<string> AliasTrackerIgnoredHosts { get; set; } = new();
        public List<string> GlobalIgnoredNicks { get; set; } = new();
        public List<string> GlobalFullyIgnoredNicks { get; set; } = new();
        public List<string> GlobalIgnoredInviteNicks { get; set; } = new();
        public List<string> GlobalNotifyOnlineNicks { get; set; } = new();
        public Dictionary<string, string> GlobalIgnoreReasons { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> GlobalPrivateIgnoreReasons { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> GlobalFullIgnoreReasons { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public List<string> PermanentBanList { get; set; } = new();
        public List<string> TrustedOpMasks { get; set; } = new();
        /// <summary>
        /// The protection profile, per-channel overrides, default action chain and saved actions
        /// are nested objects stored whole in settings.json.
        /// </summary>
        public ChannelProtectionProfile DefaultProtectionProfile { get; set; } = new();
        public List<ChannelProtectionProfile> ChannelProtectionOverrides { get; set; } = new();
        public ProtectionActionChain DefaultProtectionActions { get; set; } = new();
        public List<ProtectionAction> SavedActionLibrary { get; set; } = new();

        private bool _autoAwayEnabled = false;
        public bool AutoAwayEnabled
        {
            get => _autoAwayEnabled;
            set { if (_autoAwayEnabled != value) { _autoAwayEnabled = value; OnChanged(); } }
        }

        private bool _autoBackOnChatAfterIdleAway = false;
        public bool AutoBackOnChatAfterIdleAway
        {
            get => _autoBackOnChatAfterIdleAway;
            set { if (_autoBackOnChatAfterIdleAway != value) { _autoBackOnChatAfterIdleAway = value; OnChanged(); } }
        }

        private int _autoAwayIdleMinutes = 10;
        public int AutoAwayIdleMinutes
        {
            get => _autoAwayIdleMinutes;
            set
            {
                // At least one minute, so 0 becomes 1.
                var clamped = Math.Max(1, value);
                if (_autoAwayIdleMinutes != clamped) { _autoAwayIdleMinutes = clamped; OnChanged(); }
            }
        }

        /// <summary>
        /// ToList gives each instance its own copy of the preset lists, so editing them never
        /// changes AwayPresetLibrary's lists. LoadInternal swaps these presets back in when a saved
        /// list matches the legacy stock.
        /// </summary>
        public List<string> SavedAwayMessages { get; set; } = AwayPresetLibrary.FunnyAway.ToList();
        public List<string> SavedSleepMessages { get; set; } = AwayPresetLibrary.FunnySleep.ToList();
        public List<string> UsedRandomAwayMessages { get; set; } = new();
        public List<string> UsedRandomSleepMessages { get; set; } = new();

        private string _autoAwayMessage = "Auto-away (idle)";
        public string AutoAwayMessage
        {
            get => _autoAwayMessage;
            set { if (_autoAwayMessage != value) { _autoAwayMessage = value; OnChanged(); } }
        }

        private int _autoAwayWarnSeconds = 0;
        public int AutoAwayWarnSeconds
        {
            get { return _autoAwayWarnSeconds; }
            set {
                // Negative values become 0.
                int clamped = Math.Max(0, value);
                if (_autoAwayWarnSeconds != clamped) { _autoAwayWarnSeconds = clamped; OnChanged(); }
            }
        }

        private bool _autoAwaySuppressNotifications = true;
        public bool AutoAwaySuppressNotifications
        {
            get { return _autoAwaySuppressNotifications; }
            set { if (_autoAwaySuppressNotifications != value) { _autoAwaySuppressNotifications = value; OnChanged(); } }
        }

        private bool _autoAwayChangeNick = false;
        public bool AutoAwayChangeNick
        {
            get { return _autoAwayChangeNick; }
            set { if (_autoAwayChangeNick != value) { _autoAwayChangeNick = value; OnChanged(); } }
        }

        private string _autoAwayNickTemplate = "{nick}|Away";
        public string AutoAwayNickTemplate
        {
            get { return _autoAwayNickTemplate; }
            set { if (_autoAwayNickTemplate != value) { _autoAwayNickTemplate = value; OnChanged(); } }
        }

        private bool _autoAwaySetOnAllConnections = false;
        public bool AutoAwaySetOnAllConnections
        {
            get { return _autoAwaySetOnAllConnections; }
            set { if (_autoAwaySetOnAllConnections != value) { _autoAwaySetOnAllConnections = value; OnChanged(); } }
        }

        private bool _autoAwayDeopSelf = false;
        public bool AutoAwayDeopSelf
        {
            get { return _autoAwayDeopSelf; }
            set { if (_autoAwayDeopSelf != value) { _autoAwayDeopSelf = value; OnChanged(); } }
        }

        private bool _autoAwayReopOnReturn = false;
        public bool AutoAwayReopOnReturn
        {
            get { return _autoAwayReopOnReturn; }
            set { if (_autoAwayReopOnReturn != value) { _autoAwayReopOnReturn = value; OnChanged(); } }
        }

        private bool _autoAwayOpSelectedChannelsOnly = false;
        public bool AutoAwayOpSelectedChannelsOnly
        {
            get { return _autoAwayOpSelectedChannelsOnly; }
            set { if (_autoAwayOpSelectedChannelsOnly != value) { _autoAwayOpSelectedChannelsOnly = value; OnChanged(); } }
        }

        /// <summary>
        /// Plain channel lists for the auto-away op handling, with no notification on content
        /// changes.
        /// </summary>
        public List<string> AutoAwayOpExcludedChannels { get; set; } = new();
        public List<string> AutoAwayOpIncludedChannels { get; set; } = new();

        private bool _awayReplyEnabled = false;
        public bool AwayReplyEnabled
        {
            get => _awayReplyEnabled;
            set { if (_awayReplyEnabled != value) { _awayReplyEnabled = value; OnChanged(); } }
        }

        // "{reason}" anywhere in the template gets replaced with " (reason)" (with the
        // surrounding space) when there is a manually-supplied away reason, or an empty
        // string when there isn't - so the one template works for both.
        private string _awayReplyMessage = "I'm away right now{reason} - I'll see your message when I'm back.";
        public string AwayReplyMessage
        {
            get => _awayReplyMessage;
            set { if (_awayReplyMessage != value) { _awayReplyMessage = value; OnChanged(); } }
        }

        private bool _awayReplyAsAction = false;
        public bool AwayReplyAsAction
        {
            get => _awayReplyAsAction;
            set { if (_awayReplyAsAction != value) { _awayReplyAsAction = value; OnChanged(); } }
        }

        // Whether the away reply fires on a direct private message.
        private bool _awayReplyOnPrivateMessage = true;
        public bool AwayReplyOnPrivateMessage
        {
            get => _awayReplyOnPrivateMessage;
            set { if (_awayReplyOnPrivateMessage != value) { _awayReplyOnPrivateMessage = value; OnChanged(); } }
        }

        // Extra words/phrases that also trigger an away reply, on top of being
        // mentioned by your nick - e.g. "gn", "see you", "night".
        public List<string> AwayReplyTriggerWords { get; set; } = new();

        private bool _awayReplyOnMention = false;
        public bool AwayReplyOnMention
        {
            get => _awayReplyOnMention;
            set { if (_awayReplyOnMention != value) { _awayReplyOnMention = value; OnChanged(); } }
        }

        private int _awayReplyRepeatMinutes = 30;
        public int AwayReplyRepeatMinutes
        {
            get => _awayReplyRepeatMinutes;
            set
            {
                // Negative values become 0.
                var clamped = Math.Max(0, value);
                if (_awayReplyRepeatMinutes != clamped) { _awayReplyRepeatMinutes = clamped; OnChanged(); }
            }
        }

        public List<string> AwayReplyIgnoredChannels { get; set; } = new();

        private bool _awayLoggingEnabled = true;
        public bool AwayLoggingEnabled
        {
            get => _awayLoggingEnabled;
            set { if (_awayLoggingEnabled != value) { _awayLoggingEnabled = value; OnChanged(); } }
        }

        private bool _awayLogChannelMentions = false;
        public bool AwayLogChannelMentions
        {
            get => _awayLogChannelMentions;
            set { if (_awayLogChannelMentions != value) { _awayLogChannelMentions = value; OnChanged(); } }
        }

        /// <summary>Messages logged while away (newest last), kept with the settings.</summary>
        public List<TorreTia.App.ViewModels.AwayLogEntry> AwayLog { get; set; } = new();

        public const int AliasTrackerMaxPerHostDefault = 20;
        private int _aliasTrackerMaxPerHost = AliasTrackerMaxPerHostDefault;
        public int AliasTrackerMaxPerHost
        {
            get => _aliasTrackerMaxPerHost;
            // At least 2 per host, so 1 becomes 2.
            set { if (_aliasTrackerMaxPerHost != value) { _aliasTrackerMaxPerHost = Math.Max(2, value); OnChanged(); } }
        }

        private bool _channelProtectionSystemEnabled = true;
        public bool ChannelProtectionSystemEnabled
        {
            get => _channelProtectionSystemEnabled;
            set { if (_channelProtectionSystemEnabled != value) { _channelProtectionSystemEnabled = value; OnChanged(); } }
        }

        private bool _aliasTrackerEnabled = false;
        public bool AliasTrackerEnabled
        {
            get => _aliasTrackerEnabled;
            set { if (_aliasTrackerEnabled != value) { _aliasTrackerEnabled = value; OnChanged(); } }
        }

        private bool _channelRegularsAutoLearnEnabled = true;
        public bool ChannelRegularsAutoLearnEnabled
        {
            get => _channelRegularsAutoLearnEnabled;
            set { if (_channelRegularsAutoLearnEnabled != value) { _channelRegularsAutoLearnEnabled = value; OnChanged(); } }
        }

        /// <summary>
        /// Thresholds for learning channel regulars, stored as given with no clamping or
        /// notification.
        /// </summary>
        public int ChannelRegularsLookbackDays { get; set; } = 30;
        public int ChannelRegularsMinimumDays { get; set; } = 5;
        public int ChannelRegularsMinimumJoins { get; set; } = 5;
        public int ChannelRegularsMinimumMessages { get; set; } = 20;

        private bool _channelRegularsAddonEnabled = false;
        public bool ChannelRegularsAddonEnabled
        {
            get => _channelRegularsAddonEnabled;
            set { if (_channelRegularsAddonEnabled != value) { _channelRegularsAddonEnabled = value; OnChanged(); } }
        }

        private bool _slapAddonEnabled = false;
        public bool SlapAddonEnabled
        {
            get => _slapAddonEnabled;
            set { if (_slapAddonEnabled != value) { _slapAddonEnabled = value; OnChanged(); } }
        }

        private bool _nowPlayingAddonEnabled = false;
        public bool NowPlayingAddonEnabled
        {
            get => _nowPlayingAddonEnabled;
            set { if (_nowPlayingAddonEnabled != value) { _nowPlayingAddonEnabled = value; OnChanged(); } }
        }

        /// <summary>
        /// Now-playing options are plain auto-properties with no notification.
        /// </summary>
        public bool NowPlayingIncludeAlbum { get; set; } = true;
        public bool NowPlayingIncludeProgress { get; set; } = true;
        public bool NowPlayingIncludePlayer { get; set; } = true;
        public bool NowPlayingIncludeLink { get; set; } = true;
        public string NowPlayingPreferredPlayer { get; set; } = "";
        public int NowPlayingAutoMinimumSeconds { get; set; } = 20;
        public List<string> NowPlayingPlaybackUsers { get; set; } = new();
        public List<string> NowPlayingAutoChannels { get; set; } = new();

        private bool _funAddonsEnabled = false;
        public bool FunAddonsEnabled
        {
            get => _funAddonsEnabled;
            set { if (_funAddonsEnabled != value) { _funAddonsEnabled = value; OnChanged(); } }
        }

        /// <summary>
        /// The per-feature fun flags all start true, while FunAddonsEnabled starts false.
        /// </summary>
        public bool FunDiceEnabled { get; set; } = true;
        public bool FunCoinEnabled { get; set; } = true;
        public bool FunEightBallEnabled { get; set; } = true;
        public bool FunFortuneEnabled { get; set; } = true;
        public bool FunExcuseEnabled { get; set; } = true;
        public bool FunDadJokeEnabled { get; set; } = true;
        public bool FunReactionsEnabled { get; set; } = true;
        public bool FunBirthdaysEnabled { get; set; } = true;
        public bool FunCountdownEnabled { get; set; } = true;
        public bool FunMePacksEnabled { get; set; } = true;
        public bool FunTextEffectsEnabled { get; set; } = true;

        private bool _scriptingEnabled = false;
        public bool ScriptingEnabled
        {
            get => _scriptingEnabled;
            set { if (_scriptingEnabled != value) { _scriptingEnabled = value; OnChanged(); } }
        }

        private string _ollamaBaseUrl = "http://127.0.0.1:11434";
        public string OllamaBaseUrl
        {
            get => _ollamaBaseUrl;
            set { if (_ollamaBaseUrl != value) { _ollamaBaseUrl = value; OnChanged(); } }
        }

        private string _ollamaSummaryModel = "llama3.2";
        public string OllamaSummaryModel
        {
            get => _ollamaSummaryModel;
            set { if (_ollamaSummaryModel != value) { _ollamaSummaryModel = value; OnChanged(); } }
        }

        /// <summary>
        /// Held in memory as plain text. TrySave writes the protected form, and LoadInternal turns
        /// a stored value back into plain text.
        /// </summary>
        private string _anthropicApiKey = "";
        public string AnthropicApiKey
        {
            get => _anthropicApiKey;
            set { if (_anthropicApiKey != value) { _anthropicApiKey = value; OnChanged(); } }
        }

        private string _addonCatalogUrl = "https://catalog.example/addons/catalog.json";
        public string AddonCatalogUrl
        {
            get => _addonCatalogUrl;
            set { if (_addonCatalogUrl != value) { _addonCatalogUrl = value; OnChanged(); } }
        }

        public List<string> DisabledScriptFiles { get; set; } = new();

        private string _currentStatusProfile = "Available";
        public string CurrentStatusProfile
        {
            get => _currentStatusProfile;
            set
            {
                // Input is trimmed and blank becomes "Available", so "  Busy " is stored as
                // "Busy".
                var normalized = string.IsNullOrWhiteSpace(value) ? "Available" : value.Trim();
                if (_currentStatusProfile != normalized)
                {
                    _currentStatusProfile = normalized;
                    OnChanged();
                }
            }
        }

        private bool _spellCheckEnabled = true;
        public bool SpellCheckEnabled
        {
            get => _spellCheckEnabled;
            set { if (_spellCheckEnabled != value) { _spellCheckEnabled = value; OnChanged(); } }
        }

        private bool _spellCheckAutoCorrect = false;
        public bool SpellCheckAutoCorrect
        {
            get { return _spellCheckAutoCorrect; }
            set { if (_spellCheckAutoCorrect != value) { _spellCheckAutoCorrect = value; OnChanged(); } }
        }

        private string _spellCheckAutoCorrectExceptions = "irc";
        public string SpellCheckAutoCorrectExceptions
        {
            get { return _spellCheckAutoCorrectExceptions; }
            set
            {
                // Null becomes an empty string before the comparison, and the ignored-prefix
                // setter below does the same.
                value ??= string.Empty;
                if (_spellCheckAutoCorrectExceptions != value)
                {
                    _spellCheckAutoCorrectExceptions = value;
                    OnChanged();
                }
            }
        }

        private string _spellCheckAutoCorrectIgnoredLinePrefixes = "/ ! . #";
        public string SpellCheckAutoCorrectIgnoredLinePrefixes
        {
            get { return _spellCheckAutoCorrectIgnoredLinePrefixes; }
            set
            {
                value ??= string.Empty;
                if (_spellCheckAutoCorrectIgnoredLinePrefixes != value)
                {
                    _spellCheckAutoCorrectIgnoredLinePrefixes = value;
                    OnChanged();
                }
            }
        }

        private int _scrollbackLimit = 800;
        public int ScrollbackLimit
        {
            get => _scrollbackLimit;
            set
            {
                // 50 is stored as 100, and 1000 stays 1000. There is no upper bound.
                if (_scrollbackLimit != value)
                {
                    // Clamp to a sane minimum so a user can't accidentally set 0 or negative.
                    _scrollbackLimit = Math.Max(100, value);
                    OnChanged();
                }
            }
        }

        private bool _mentionsBufferEnabled = true;
        public bool MentionsBufferEnabled
        {
            get => _mentionsBufferEnabled;
            set { if (_mentionsBufferEnabled != value) { _mentionsBufferEnabled = value; OnChanged(); } }
        }

        private bool _showTopUtilityBufferShortcuts = false;
        public bool ShowTopUtilityBufferShortcuts
        {
            get => _showTopUtilityBufferShortcuts;
            set { if (_showTopUtilityBufferShortcuts != value) { _showTopUtilityBufferShortcuts = value; OnChanged(); } }
        }

        /// <summary>
        /// These enum settings, like the services-reply and oper-notice destinations below, have no
        /// initializer and start at the enum's zero value.
        /// </summary>
        private TopUtilityBufferScope _topUtilityBufferScope;
        public TopUtilityBufferScope TopUtilityBufferScope
        {
            get => _topUtilityBufferScope;
            set { if (_topUtilityBufferScope != value) { _topUtilityBufferScope = value; OnChanged(); } }
        }

        private TopUtilityBufferGrouping _topUtilityBufferGrouping;
        public TopUtilityBufferGrouping TopUtilityBufferGrouping
        {
            get => _topUtilityBufferGrouping;
            set { if (_topUtilityBufferGrouping != value) { _topUtilityBufferGrouping = value; OnChanged(); } }
        }

        /// <summary>
        /// Starts explicitly at WhereTyped, unlike the two destination settings that follow.
        /// </summary>
        private NoticeDestination _noticeDestination = NoticeDestination.WhereTyped;
        public NoticeDestination NoticeDestination
        {
            get => _noticeDestination;
            set { if (_noticeDestination != value) { _noticeDestination = value; OnChanged(); } }
        }

        private ServicesReplyDestination _servicesReplyDestination;
        public ServicesReplyDestination ServicesReplyDestination
        {
            get => _servicesReplyDestination;
            set { if (_servicesReplyDestination != value) { _servicesReplyDestination = value; OnChanged(); } }
        }

        private OperNoticeDestination _operNoticeDestination;
        public OperNoticeDestination OperNoticeDestination
        {
            get => _operNoticeDestination;
            set { if (_operNoticeDestination != value) { _operNoticeDestination = value; OnChanged(); } }
        }

        /// <summary>
        /// Oper notice category flags, all starting true.
        /// </summary>
        private bool _showOperAuthNotices = true;
        public bool ShowOperAuthNotices
        {
            get => _showOperAuthNotices;
            set { if (_showOperAuthNotices != value) { _showOperAuthNotices = value; OnChanged(); } }
        }

        private bool _showOperWhoisNotices = true;
        public bool ShowOperWhoisNotices
        {
            get => _showOperWhoisNotices;
            set { if (_showOperWhoisNotices != value) { _showOperWhoisNotices = value; OnChanged(); } }
        }

        private bool _showOperKillBanNotices = true;
        public bool ShowOperKillBanNotices
        {
            get => _showOperKillBanNotices;
            set { if (_showOperKillBanNotices != value) { _showOperKillBanNotices = value; OnChanged(); } }
        }

        private bool _showOperConnectNotices = true;
        public bool ShowOperConnectNotices
        {
            get => _showOperConnectNotices;
            set { if (_showOperConnectNotices != value) { _showOperConnectNotices = value; OnChanged(); } }
        }

        private bool _showOperCommunicationsNotices = true;
        public bool ShowOperCommunicationsNotices
        {
            get => _showOperCommunicationsNotices;
            set { if (_showOperCommunicationsNotices != value) { _showOperCommunicationsNotices = value; OnChanged(); } }
        }

        private bool _separateWallopsWindow = true;
        public bool SeparateWallopsWindow
        {
            get => _separateWallopsWindow;
            set { if (_separateWallopsWindow != value) { _separateWallopsWindow = value; OnChanged(); } }
        }

        private bool _splitOperLogByCategory = false;
        public bool SplitOperLogByCategory
        {
            get => _splitOperLogByCategory;
            set { if (_splitOperLogByCategory != value) { _splitOperLogByCategory = value; OnChanged(); } }
        }

        private bool _showOtherOperNotices = true;
        public bool ShowOtherOperNotices
        {
            get => _showOtherOperNotices;
            set { if (_showOtherOperNotices != value) { _showOtherOperNotices = value; OnChanged(); } }
        }

        private bool _notifyOnPm = true;
        /// <summary>Private messages mark their tab and call for attention.</summary>
        public bool NotifyOnPm
        {
            get => _notifyOnPm;
            set { if (_notifyOnPm != value) { _notifyOnPm = value; OnChanged(); } }
        }

        private bool _playSoundOnPm = true;
        public bool PlaySoundOnPm
        {
            get => _playSoundOnPm;
            set { if (_playSoundOnPm != value) { _playSoundOnPm = value; OnChanged(); } }
        }

        private bool _flashOnPm = true;
        public bool FlashOnPm
        {
            get => _flashOnPm;
            set { if (_flashOnPm != value) { _flashOnPm = value; OnChanged(); } }
        }

        private bool _flashOnNotice = true;
        public bool FlashOnNotice
        {
            get => _flashOnNotice;
            set { if (_flashOnNotice != value) { _flashOnNotice = value; OnChanged(); } }
        }

        private bool _showMotd = true;
        public bool ShowMotd
        {
            get => _showMotd;
            set { if (_showMotd != value) { _showMotd = value; OnChanged(); } }
        }

        private bool _showDesktopChannelActivity = true;
        public bool ShowDesktopChannelActivity
        {
            get => _showDesktopChannelActivity;
            set
            {
                // Saves on change, like EnableUserLocationLookup, so the panel state is kept
                // without a separate save call.
                if (_showDesktopChannelActivity == value) return;
                _showDesktopChannelActivity = value;
                OnChanged();
                Save();
            }
        }

        private double _desktopChannelActivityHeight = 245;
        public double DesktopChannelActivityHeight
        {
            get => _desktopChannelActivityHeight;
            set
            {
                // Kept between 90 and 600, so 40 becomes 90. A change of 0.5 or less after
                // clamping returns early without notifying or saving.
                var clamped = Math.Clamp(value, 90, 600);
                if (Math.Abs(_desktopChannelActivityHeight - clamped) <= 0.5) return;
                _desktopChannelActivityHeight = clamped;
                OnChanged();
                Save();
            }
        }

        private int _desktopChannelActivityRange = 0;
        public int DesktopChannelActivityRange
        {
            get => _desktopChannelActivityRange;
            set
            {
                // Only 0, 1 or 2 are stored, so 5 becomes 2 and -1 becomes 0. A real change is
                // saved at once.
                var clamped = Math.Clamp(value, 0, 2);
                if (_desktopChannelActivityRange == clamped) return;
                _desktopChannelActivityRange = clamped;
                OnChanged();
                Save();
            }
        }

        private bool _showRoutineZncHistoryEvents = false;
        public bool ShowRoutineZncHistoryEvents
        {
            get => _showRoutineZncHistoryEvents;
            set { if (_showRoutineZncHistoryEvents != value) { _showRoutineZncHistoryEvents = value; OnChanged(); } }
        }

        /// <summary>
        /// These two flags and the list of explicitly closed private conversations are plain
        /// properties with no notification.
        /// </summary>
        public bool KeepClosedPmTabsClosedDuringZncPlayback { get; set; } = true;

        public bool ReopenClosedPmTabsForLiveMessages { get; set; } = true;

        public List<string> ExplicitlyClosedPrivateMessages { get; set; } = new();

        private bool _showNickList = true;
        public bool ShowNickList
        {
            get => _showNickList;
            set { if (_showNickList != value) { _showNickList = value; OnChanged(); } }
        }

        private bool _useNickColors = true;
        public bool UseNickColors
        {
            get => _useNickColors;
            set { if (_useNickColors != value) { _useNickColors = value; OnChanged(); } }
        }

        private NicknameColourScheme _nickColourMode = NicknameColourScheme.RoleBased;
        public NicknameColourScheme NickColourMode
        {
            get => _nickColourMode;
            set { if (_nickColourMode != value) { _nickColourMode = value; OnChanged(); } }
        }

        private bool _nickAwayOverridesRole = true;
        public bool NickAwayOverridesRole
        {
            get => _nickAwayOverridesRole;
            set { if (_nickAwayOverridesRole != value) { _nickAwayOverridesRole = value; OnChanged(); } }
        }

        /// <summary>
        /// Role colours are #RRGGBB strings kept exactly as given, with no format check in the
        /// setters.
        /// </summary>
        private string _nickColourIrcOper = "#FF7070";
        public string NickColourIrcOper
        {
            get => _nickColourIrcOper;
            set { if (_nickColourIrcOper != value) { _nickColourIrcOper = value; OnChanged(); } }
        }

        private string _nickColourOwner = "#C99BFF";
        public string NickColourOwner
        {
            get => _nickColourOwner;
            set { if (_nickColourOwner != value) { _nickColourOwner = value; OnChanged(); } }
        }

        private string _nickColourChannelOper = "#76DB95";
        public string NickColourChannelOper
        {
            get => _nickColourChannelOper;
            set { if (_nickColourChannelOper != value) { _nickColourChannelOper = value; OnChanged(); } }
        }

        private string _nickColourHalfOp = "#FFBC75";
        public string NickColourHalfOp
        {
            get => _nickColourHalfOp;
            set { if (_nickColourHalfOp != value) { _nickColourHalfOp = value; OnChanged(); } }
        }

        private string _nickColourVoice = "#7CBFFF";
        public string NickColourVoice
        {
            get => _nickColourVoice;
            set { if (_nickColourVoice != value) { _nickColourVoice = value; OnChanged(); } }
        }

        private string _nickColourRegular = "#F5CD73";
        public string NickColourRegular
        {
            get => _nickColourRegular;
            set { if (_nickColourRegular != value) { _nickColourRegular = value; OnChanged(); } }
        }

        private string _nickColourAway = "#9DA4AD";
        public string NickColourAway
        {
            get => _nickColourAway;
            set { if (_nickColourAway != value) { _nickColourAway = value; OnChanged(); } }
        }

        private string _nickColourNormal = "#D7E4D5";
        public string NickColourNormal
        {
            get => _nickColourNormal;
            set { if (_nickColourNormal != value) { _nickColourNormal = value; OnChanged(); } }
        }

        private string _nickColourPmSelf = "#7CBFFF";
        public string NickColourPmSelf
        {
            get => _nickColourPmSelf;
            set { if (_nickColourPmSelf != value) { _nickColourPmSelf = value; OnChanged(); } }
        }

        private string _nickColourPmOther = "#C99BFF";
        public string NickColourPmOther
        {
            get => _nickColourPmOther;
            set { if (_nickColourPmOther != value) { _nickColourPmOther = value; OnChanged(); } }
        }

        private bool _showDateSeparators = true;
        public bool ShowDateSeparators
        {
            get => _showDateSeparators;
            set { if (_showDateSeparators != value) { _showDateSeparators = value; OnChanged(); } }
        }

        private bool _showUnreadMessageDivider = true;
        public bool ShowUnreadMessageDivider
        {
            get => _showUnreadMessageDivider;
            set { if (_showUnreadMessageDivider != value) { _showUnreadMessageDivider = value; OnChanged(); } }
        }

        /// <summary>
        /// Of the status-widget flags, now-playing is the only one that starts false.
        /// </summary>
        private bool _statusWidgetLatency = true;
        public bool StatusWidgetLatency { get => _statusWidgetLatency; set { if (_statusWidgetLatency != value) { _statusWidgetLatency = value; OnChanged(); } } }

        private bool _statusWidgetTls = true;
        public bool StatusWidgetTls { get => _statusWidgetTls; set { if (_statusWidgetTls != value) { _statusWidgetTls = value; OnChanged(); } } }

        private bool _statusWidgetProfile = true;
        public bool StatusWidgetProfile { get => _statusWidgetProfile; set { if (_statusWidgetProfile != value) { _statusWidgetProfile = value; OnChanged(); } } }

        private bool _statusWidgetUnread = true;
        public bool StatusWidgetUnread { get => _statusWidgetUnread; set { if (_statusWidgetUnread != value) { _statusWidgetUnread = value; OnChanged(); } } }
        private bool _statusWidgetNowPlaying = false;
        public bool StatusWidgetNowPlaying { get => _statusWidgetNowPlaying; set { if (_statusWidgetNowPlaying != value) { _statusWidgetNowPlaying = value; OnChanged(); } } }

        private bool _statusWidgetConnection = true;
        public bool StatusWidgetConnection { get => _statusWidgetConnection; set { if (_statusWidgetConnection != value) { _statusWidgetConnection = value; OnChanged(); } } }

        private DateTimeOffset _mentionsInboxClearedBeforeUtc = DateTimeOffset.MinValue;
        public DateTimeOffset MentionsInboxClearedBeforeUtc
        {
            get => _mentionsInboxClearedBeforeUtc;
            set
            {
                // Stored with a zero offset, so 12:00 at +02:00 becomes 10:00 at +00:00 and the
                // saved value is always UTC. The comparison uses the normalized value.
                var normalized = value.ToUniversalTime();
                if (_mentionsInboxClearedBeforeUtc == normalized)
                    return;
                _mentionsInboxClearedBeforeUtc = normalized;
                OnChanged();
            }
        }

        private int _activityHistoryRetentionDays = 90;
        public int ActivityHistoryRetentionDays
        {
            get => _activityHistoryRetentionDays;
            set
            {
                // 1 to 3650 days (about ten years), so 0 becomes 1 and 5000 becomes 3650. The two
                // retention settings below use the same range.
                var clamped = Math.Clamp(value, 1, 3650);
                if (_activityHistoryRetentionDays == clamped)
                    return;
                _activityHistoryRetentionDays = clamped;
                OnChanged();
            }
        }

        private int _protectionEvidenceRetentionDays = 90;
        public int ProtectionEvidenceRetentionDays
        {
            get => _protectionEvidenceRetentionDays;
            set
            {
                var clamped = Math.Clamp(value, 1, 3650);
                if (_protectionEvidenceRetentionDays == clamped)
                    return;
                _protectionEvidenceRetentionDays = clamped;
                OnChanged();
            }
        }

        private int _linkLibraryRetentionDays = 365;
        public int LinkLibraryRetentionDays
        {
            get => _linkLibraryRetentionDays;
            set
            {
                var clamped = Math.Clamp(value, 1, 3650);
                if (_linkLibraryRetentionDays == clamped)
                    return;
                _linkLibraryRetentionDays = clamped;
                OnChanged();
            }
        }

        private bool _enableLogging = true;
        public bool EnableLogging
        {
            get => _enableLogging;
            set { if (_enableLogging != value) { _enableLogging = value; OnChanged(); } }
        }

        private bool _encryptLocalLogs = false;
        public bool EncryptLocalLogs
        {
            get => _encryptLocalLogs;
            set { if (_encryptLocalLogs != value) { _encryptLocalLogs = value; OnChanged(); } }
        }

        /// <summary>
        /// Defaults to the profile's logs folder. In the test profile, the static constructor
        /// overwrites whatever was loaded, and it does the same for the download folder.
        /// </summary>
        private string _logFolder = AppProfilePaths.LogsPath;
        public string LogFolder
        {
            get => _logFolder;
            set { if (_logFolder != value) { _logFolder = value; OnChanged(); } }
        }

        private string _downloadFolder = AppProfilePaths.DownloadsPath;
        public string DownloadFolder
        {
            get => _downloadFolder;
            set { if (_downloadFolder != value) { _downloadFolder = value; OnChanged(); } }
        }

        /// <summary>Keeps the installation identity stable across configuration profiles. An identifier
        /// already stored in the registry wins over the one in the profile's settings file.</summary>
        private static void ReconcileClientIdWithRegistry(AppSettings settings)
        {
            try
            {
                // CreateSubKey opens the key in the current user's hive, creating it if it is
                // absent. Any registry error is swallowed by the catch below, leaving the
                // identifier the settings already had.
                using var key = Registry.CurrentUser.CreateSubKey(ClientIdRegistryKeyPath);
                string? registered = key?.GetValue(ClientIdRegistryValueName) as string;
                // A non-blank registry identifier wins: it is copied into the settings and saved
                // when it differs.
                if (!string.IsNullOrWhiteSpace(registered))
                {
                    if (settings._clientId != registered)
                    {
                        settings._clientId = registered;
                        // While write protection is on, TrySave returns false and only this
                        // message is logged. The in-memory identifier still comes from the
                        // registry.
                        if (!settings.TrySave())
                            ErrorLogService.WriteMessage("Client ID reconciliation", "TorreTia could not save the reconciled client identifier to settings.json.");
                    }
                    return;
                }

                // No identifier is stored yet, so this profile's identifier becomes the one for
                // the whole installation.
                key?.SetValue(ClientIdRegistryValueName, settings._clientId);
            }
            catch { }
        }

        /// <summary>
        /// Not applied in this class; the history lists below are stored as given.
        /// </summary>
        public const int InputHistoryMaxEntries = 500;

        // Per-conversation input history (arrow-up/down recall in the message box), kept
        // per conversation keyed by a stable "network|target" key rather than in one
        // shared list - otherwise recalling a previous message would fill in text
        // addressed to whatever conversation happened to be active then.
        public Dictionary<string, List<string>> InputHistoryByConversation { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);

        // Older single, unscoped history list - kept only so profiles saved before
        // per-conversation history existed still have some history to draw on
        // (see ConversationBuffer.HistoryCanNavigate's fallback).
        public List<string> InputHistory { get; set; } = new();

        /// <summary>
        /// True when there is a live file to read or the profile already holds data. Only a missing
        /// file on a profile with no data yields false, which LoadInternal treats as a first start.
        /// </summary>
        internal static bool ShouldAttemptPrimarySettingsRead(bool liveFileExists, bool existingProfile)
            => liveFileExists || existingProfile;

        /// <summary>
        /// True only for an existing profile that recovery could not restore. Defaults may then be
        /// shown, but they must not be written over data that might still be recoverable.
        /// </summary>
        internal static bool ShouldProtectTemporaryDefaults(bool existingProfile, bool recoverySucceeded)
            => existingProfile && !recoverySucceeded;

        /// <summary>
        /// TrySave checks this flag on every call, and the reason is what it logs when a save is
        /// blocked.
        /// </summary>
        private static void ActivateSettingsWriteProtection(string reason)
        {
            SettingsWriteProtectionActive = true;
            SettingsRecoveryReason = reason;
            SettingsDiagnosticsService.Write("PROTECTION state=active reason=" + reason);
        }

        /// <summary>
        /// Called only from an explicit user action after the warning has been shown. It deliberately
        /// clears the fail-closed marker so the next Save can intentionally initialize a fresh profile.
        /// </summary>
        public static bool AcceptRecoveryDefaultsAndEnableSaving()
        {
            // The old reason is kept so it can be put back if the save fails.
            string? previousReason = SettingsRecoveryReason;
            SettingsWriteProtectionActive = false;
            SettingsRecoveryReason = null;
            SettingsMissingFromExistingProfile = false;
            // Reset so that, if saving is blocked again later, that block is logged too.
            _blockedSaveLogged = false;
            // Writes the current in-memory settings, usually the temporary defaults, to the live
            // and last-good files and creates the profile marker.
            if (Instance.TrySave())
            {
                SettingsDiagnosticsService.Write("PROTECTION state=cleared-by-explicit-reset-acceptance");
                return true;
            }

            // When the save fails, protection comes back with the earlier reason or a new one, so
            // automatic saves stay blocked.
            SettingsWriteProtectionActive = true;
            SettingsRecoveryReason = previousReason ??
                "TorreTia could not save the explicitly accepted reset, so settings protection was re-enabled.";
            return false;
        }

        /// <summary>
        /// The first load may try recovery. The nested reload after a restore passes false, so a
        /// restored file that still fails cannot start another recovery round.
        /// </summary>
        private static AppSettings Load() => LoadInternal(allowRecovery: true);

        /// <summary>
        /// Reads, upgrades and returns the settings. Every failure ends either in a restore
        /// followed by a reload or in defaults, so the result is never null.
        /// </summary>
        private static AppSettings LoadInternal(bool allowRecovery)
        {
            // Both probes are taken before reading. They decide whether a read is tried at all and
            // how a missing file is treated.
            bool profileAppearsInitialized = LooksLikeExistingProfile();
            bool liveFileProbeExists = File.Exists(SettingsPath);
            // With no settings.json and no marker, data files, scripts or plugins, this is a first
            // start. Defaults are returned without protection, and the first save creates the
            // file.
            if (!ShouldAttemptPrimarySettingsRead(liveFileProbeExists, profileAppearsInitialized))
            {
                SettingsDiagnosticsService.Write($"START result=fresh-install profile={AppProfilePaths.ProfileLabel} live=missing root={AppProfilePaths.RootPath}");
                return LoadFreshInstallDefaults();
            }

            string json;
            try
            {
                // The file-existence probe from a moment ago is advisory only. A lock or a
                // transient sharing failure must still flow into retry + recovery, so the
                // primary read always goes through the bounded retrying read.
                json = JsonFileSafety.ReadAllTextWithRetryBounded(SettingsPath, MaxSettingsFileBytes);
                SettingsDiagnosticsService.Write($"PRIMARY_READ result=success probeExists={liveFileProbeExists} bytes={System.Text.Encoding.UTF8.GetByteCount(json)} modifiedUtc={TryGetSettingsCandidateWriteTimeUtc(SettingsPath):O}");
            }
            catch (FileNotFoundException fnfEx)
            {
                SettingsDiagnosticsService.Write($"PRIMARY_READ result=missing-after-retries type={fnfEx.GetType().Name} profileExisting={profileAppearsInitialized}");
                // A missing file is first met with recovery. A success writes the chosen copy to
                // settings.json, and the reload reads it like a normal file.
                bool recovered = allowRecovery && TryRestoreBestRecoveryCandidate(liveWasMissing: true);
                if (recovered) return LoadInternal(allowRecovery: false);
                // With no recovery on an existing profile, saving is blocked. On a profile with no
                // other data, the defaults are returned unprotected.
                if (ShouldProtectTemporaryDefaults(profileAppearsInitialized, recovered))
                {
                    SettingsMissingFromExistingProfile = true;
                    ActivateSettingsWriteProtection(
                        "settings.json is missing from an existing TorreTia profile and no validated recovery copy could be restored. " +
                        "TorreTia is using temporary defaults but will not overwrite the profile until you explicitly accept a reset.");
                    ErrorLogService.WriteMessage("Settings missing", "settings.json was absent even though this profile contains existing TorreTia data. Automatic settings saves are blocked to prevent a silent reset.");
                }
                return LoadFreshInstallDefaults();
            }
            catch (DirectoryNotFoundException dirNotFound)
            {
                // A missing profile folder gets the same handling as a missing file.
                SettingsDiagnosticsService.Write($"PRIMARY_READ result=missing-directory-after-retries type={dirNotFound.GetType().Name} profileExisting={profileAppearsInitialized}");
                bool recovered = allowRecovery && TryRestoreBestRecoveryCandidate(liveWasMissing: true);
                if (recovered) return LoadInternal(allowRecovery: false);
                if (ShouldProtectTemporaryDefaults(profileAppearsInitialized, recovered))
                {
                    SettingsMissingFromExistingProfile = true;
                    ActivateSettingsWriteProtection(
                        "settings.json is missing from an existing TorreTia profile and no validated recovery copy could be restored. " +
                        "TorreTia is using temporary defaults but will not overwrite the profile until you explicitly accept a reset.");
                    ErrorLogService.WriteMessage("Settings missing", "The TorreTia profile directory/settings path was unavailable after retries. Automatic settings saves are blocked to prevent a silent reset.");
                }
                return LoadFreshInstallDefaults();
            }
            catch (Exception ex)
            {
                // Any other read failure counts as an unreadable file and goes to backup and
                // recovery.
                return HandleUnreadablePrimarySettings(ex, allowRecovery);
            }

            try
            {
                // Parsed as a node first so the stored API key can be rewritten before the object
                // is built.
                var loaded = JsonNode.Parse(json) as JsonObject;
                bool shouldMigrateSecrets = false;
                if (loaded != null)
                {
                    // A stored non-empty key is turned back into plain text, and wasProtected
                    // tells whether the file held it in protected form.
                    if (loaded["AnthropicApiKey"] is JsonValue v && v.TryGetValue<string>(out var stored) && !string.IsNullOrEmpty(stored))
                    {
                        // If the stored value cannot be turned back, the key is blanked so that
                        // the rest of the settings still load.
                        if (LocalSecretProtector.TryUnprotect(stored, out var plain, out bool wasProtected))
                        {
                            loaded["AnthropicApiKey"] = plain;
                            // A key found in plain text marks the file for a rewrite in protected
                            // form further down.
                            shouldMigrateSecrets = !wasProtected;
                        }
                        else loaded["AnthropicApiKey"] = string.Empty;
                    }
                }
                // A root that is not an object is parsed again and passed on unchanged. A
                // top-level null makes this expression throw, an array fails to deserialize, and
                // the catch below treats both as unreadable.
                var sanitizedJson = (loaded ?? JsonNode.Parse(json))!.ToJsonString();
                // The deserializing callbacks set _isDeserializing for this step, so setters that
                // save do nothing while the file is being read.
                var result = JsonSerializer.Deserialize<AppSettings>(sanitizedJson);
                if (result == null)
                    throw new JsonException("settings.json parsed to null.");

                // The snapshot holds the raw file text just validated, not the rewritten copy, and
                // it is made at most once per process.
                PreserveRecoverySnapshot(json);
                // From this point, a missing settings.json on this profile leads to protection
                // rather than a silent fresh start.
                WriteProfileMarkerBestEffort();
                // Non-empty only when recovery restored the file earlier in this same start-up.
                string source = string.IsNullOrWhiteSpace(SettingsRecoverySourcePath) ? "primary" : "recovered";
                SettingsDiagnosticsService.Write($"START result={source} profile={AppProfilePaths.ProfileLabel} modifiedUtc={TryGetSettingsCandidateWriteTimeUtc(SettingsPath):O}" + (SettingsRecoverySourcePath == null ? "" : $" source={Path.GetFileName(SettingsRecoverySourcePath)}"));
                // When a saved away or sleep list equals the legacy stock list, as IsLegacyStock
                // judges it, that list is replaced with the current presets. Edited lists are left
                // alone.
                bool hadLegacyAway = AwayPresetLibrary.IsLegacyStock(result.SavedAwayMessages, AwayPresetLibrary.LegacyAway);
                bool hadLegacySleep = AwayPresetLibrary.IsLegacyStock(result.SavedSleepMessages, AwayPresetLibrary.LegacySleep);
                if (hadLegacyAway || hadLegacySleep)
                {
                    if (hadLegacyAway) result.SavedAwayMessages = AwayPresetLibrary.FunnyAway.ToList();
                    if (hadLegacySleep) result.SavedSleepMessages = AwayPresetLibrary.FunnySleep.ToList();
                    // The used-message lists are normalized and then keep only entries found in
                    // the new lists, ignoring case, so they match the new presets.
                    result.UsedRandomAwayMessages = AwayPresetLibrary.Normalize(result.UsedRandomAwayMessages).Where(x => result.SavedAwayMessages.Contains(x, StringComparer.OrdinalIgnoreCase)).ToList();
                    result.UsedRandomSleepMessages = AwayPresetLibrary.Normalize(result.UsedRandomSleepMessages).Where(x => result.SavedSleepMessages.Contains(x, StringComparer.OrdinalIgnoreCase)).ToList();
                    if (!result.TrySave())
                        ErrorLogService.WriteMessage("Away presets upgrade", "Could not persist the restored funny presets; the original settings file was not intentionally replaced.");
                }
                // Both migrations return early once their flag is set, and each tries to save the
                // first time it runs.
                MigrateCloneProtectionIfNeeded(result);
                MigrateLegacyTranslationPreferencesIfNeeded(result);
                // Only a key found in plain text triggers this save, which writes the key back in
                // protected form.
                if (shouldMigrateSecrets && !result.TrySave())
                    ErrorLogService.WriteMessage("Settings secret migration", "TorreTia loaded settings but could not save the updated protected-secret format.");

                return result;
            }
            catch (Exception ex)
            {
                // Any exception from parsing, deserializing or the upgrade steps above sends the
                // load down the unreadable-file path.
                return HandleUnreadablePrimarySettings(ex, allowRecovery);
            }
        }

        /// <summary>
        /// Shared failure path for a settings file that could not be read or understood. It keeps a
        /// copy, logs, tries recovery and otherwise falls back to protected defaults.
        /// </summary>
        private static AppSettings HandleUnreadablePrimarySettings(Exception ex, bool allowRecovery)
        {
            try
            {
                // A copy of the unreadable file is kept beside it, named
                // settings.json.bak-yyyyMMdd-HHmmss in local time. A failed copy is ignored, so
                // recovery still runs.
                if (File.Exists(SettingsPath))
                {
                    var backup = SettingsPath + $".bak-{DateTimeOffset.Now:yyyyMMdd-HHmmss}";
                    JsonFileSafety.CopyFileAtomic(SettingsPath, backup);
                    // Set only after the copy succeeded, and ConsumeLoadRecoveryBackupPath hands
                    // it out once.
                    SettingsLoadFailedBackupPath = backup;
                }
            }
            catch { }

            ErrorLogService.Write("Settings load", ex);
            SettingsDiagnosticsService.Write("PRIMARY_LOAD result=failed type=" + ex.GetType().Name + " message=" + ex.Message);

            // Recovery candidates include settings.json.bak-* files, so the copy just made is
            // considered too. If it fails the same checks, it is skipped like any other rejected
            // candidate.
            if (allowRecovery && TryRestoreBestRecoveryCandidate(liveWasMissing: false))
                return LoadInternal(allowRecovery: false);

            // Unlike the missing-file path, an unreadable file always turns on protection when
            // recovery fails, whether or not the profile holds other data.
            ActivateSettingsWriteProtection(
                "settings.json could not be loaded and no validated recovery copy was available. " +
                "TorreTia is using temporary defaults but automatic settings saves are blocked so those defaults cannot overwrite recoverable profile data.");

            SettingsDiagnosticsService.Write("START result=protected-defaults reason=no-valid-recovery");
            return LoadFreshInstallDefaults();
        }

        /// <summary>
        /// Newest write time comes first, ties go to higher priority, and then to path in
        /// case-insensitive order. A last-good copy at 10:00 and a snapshot at 10:05 put the
        /// snapshot first. At equal times, last-good (2) comes before a snapshot (1) and a .bak
        /// file (0).
        /// </summary>
        internal static IReadOnlyList<SettingsRecoveryCandidate> OrderRecoveryCandidatesForSelection(IEnumerable<SettingsRecoveryCandidate> candidates) =>
            candidates
                .OrderByDescending(x => x.LastWriteUtc)
                .ThenByDescending(x => x.Priority)
                .ThenBy(x => x.Path, StringComparer.OrdinalIgnoreCase)
                .ToList();

        /// <summary>
        /// Tries the candidates best first and stops at the first one that validates. The return
        /// value says whether settings.json was replaced.
        /// </summary>
        private static bool TryRestoreBestRecoveryCandidate(bool liveWasMissing)
        {
            // Candidate sources are the last-good copy, the recovery snapshots, a
            // settings.json.pre-session file and any settings.json.bak-* files in the profile
            // root.
            var probePaths = new List<string>();
            if (File.Exists(SettingsLastGoodPath)) probePaths.Add(SettingsLastGoodPath);
            // A listing error is logged, and the candidates found up to that point are still
            // tried.
            try
            {
                if (Directory.Exists(SettingsRecoveryDirectory))
                    probePaths.AddRange(Directory.EnumerateFiles(SettingsRecoveryDirectory, "settings-*.json", SearchOption.TopDirectoryOnly));
                string pendingRestoreSource = SettingsPath + ".pre-session";
                if (File.Exists(pendingRestoreSource)) probePaths.Add(pendingRestoreSource);
                var parent = Path.GetDirectoryName(SettingsPath);
                if (!string.IsNullOrWhiteSpace(parent) && Directory.Exists(parent))
                    probePaths.AddRange(Directory.EnumerateFiles(parent, "settings.json.bak-*", SearchOption.TopDirectoryOnly));
            }
            catch (Exception ex) { ErrorLogService.Write("Settings recovery listing", ex); }

            // Paths are deduplicated ignoring case before ranking. Priority 2 goes to the
            // last-good path, 1 to anything under the recovery folder, and 0 to the rest.
            var candidates = OrderRecoveryCandidatesForSelection(probePaths
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(path => new SettingsRecoveryCandidate(
                    path,
                    TryGetSettingsCandidateWriteTimeUtc(path),
                    string.Equals(path, SettingsLastGoodPath, StringComparison.OrdinalIgnoreCase) ? 2 :
                    path.StartsWith(SettingsRecoveryDirectory, StringComparison.OrdinalIgnoreCase) ? 1 : 0)));
            // The diagnostic line names at most the first six candidates, in ranked order.
            SettingsDiagnosticsService.Write($"RECOVERY_SCAN reason={(liveWasMissing ? "missing" : "unreadable")} candidates={candidates.Count} " +
                string.Join("; ", candidates.Take(6).Select(x => $"{Path.GetFileName(x.Path)}@{x.LastWriteUtc:O}")));

            foreach (var candidate in candidates)
            {
                string candidatePath = candidate.Path;
                try
                {
                    // Oversized candidates are skipped before reading. Each remaining one must
                    // read, parse to a non-null node and deserialize to a non-null object, and any
                    // exception logs the rejection and moves on to the next.
                    if (new FileInfo(candidatePath).Length > MaxSettingsFileBytes) continue;
                    string candidateJson = JsonFileSafety.ReadAllTextWithRetryBounded(candidatePath, MaxSettingsFileBytes);
                    var root = JsonNode.Parse(candidateJson);
                    if (root == null) continue;
                    var parsed = JsonSerializer.Deserialize<AppSettings>(root.ToJsonString());
                    if (parsed == null) continue;
                    // The candidate's original text, not a reserialized form, becomes
                    // settings.json, so the reload in LoadInternal sees exactly the validated
                    // content.
                    JsonFileSafety.WriteAllTextAtomic(SettingsPath, candidateJson);
                    SettingsRecoverySourcePath = candidatePath;
                    // These flags, read by the Consume methods and the start-up log, record where
                    // the restore came from and why.
                    SettingsRecoveredFromLastGood = string.Equals(candidatePath, SettingsLastGoodPath, StringComparison.OrdinalIgnoreCase);
                    SettingsRecoveredFromMissingLiveFile = liveWasMissing;
                    ErrorLogService.WriteMessage("Settings recovery", $"Recovered settings.json from {candidatePath} because the live settings file was {(liveWasMissing ? "missing" : "unreadable")}.");
                    SettingsDiagnosticsService.Write($"RECOVERY_SELECTED source={Path.GetFileName(candidatePath)} modifiedUtc={candidate.LastWriteUtc:O} " +
                        $"reason={(liveWasMissing ? "missing" : "unreadable")}");
                    return true;
                }
                catch (Exception ex) { ErrorLogService.Write("Settings recovery candidate: " + Path.GetFileName(candidatePath), ex); SettingsDiagnosticsService.Write("RECOVERY_REJECTED source=" + Path.GetFileName(candidatePath) + " type=" + ex.GetType().Name); }
            }

            // Reached when there were no candidates or every one was rejected.
            SettingsDiagnosticsService.Write("RECOVERY_RESULT none-valid");
            return false;
        }

        private static DateTime TryGetSettingsCandidateWriteTimeUtc(string path)
        {
            // An unreadable write time becomes DateTime.MinValue, which sorts that candidate last.
            try { return File.GetLastWriteTimeUtc(path); } catch { return DateTime.MinValue; }
        }

        private static bool LooksLikeExistingProfile()
        {
            try
            {
                // The marker alone is enough. Otherwise any of the listed data files, or a
                // non-empty scripts or plugins folder, marks the profile as existing.
                if (File.Exists(ProfileInitializedMarkerPath)) return true;
                string root = AppProfilePaths.RootPath;
                if (new[]{"servers.json","ui-state.json","workspaces.json","usernotes.json","conversation-bookmarks.json","quick-snippets.json","fun-me-packs.json"}
                    .Any(name => File.Exists(Path.Combine(root, name)))) return true;
                foreach (string folder in new[] { "scripts", "plugins" })
                {
                    string path = Path.Combine(root, folder);
                    if (Directory.Exists(path) && Directory.EnumerateFiles(path).Any()) return true;
                }
            }
            catch { return true; }
            // If probing throws, the catch above answers true and chooses protection over a silent
            // fresh start. False comes only after every probe found nothing.
            return false;
        }

        private static void PreserveRecoverySnapshot(string validatedJson)
        {
            // Runs at most once per process and never for blank text.
            if (_recoverySnapshotCreatedThisRun || string.IsNullOrWhiteSpace(validatedJson)) return;
            _recoverySnapshotCreatedThisRun = true;
            try
            {
                string recoveryJson = validatedJson;
                // If the stored key is in plain text, the snapshot gets the protected form and is
                // re-indented. A key that is already protected, or one that cannot be read back,
                // leaves the text as it was.
                if (JsonNode.Parse(validatedJson) is JsonObject parsed && parsed["AnthropicApiKey"] is JsonValue secretValue
                    && secretValue.TryGetValue<string>(out var storedSecret) && !string.IsNullOrEmpty(storedSecret)
                    && LocalSecretProtector.TryUnprotect(storedSecret, out var legacySecret, out bool wasProtected))
                {
                    // A recovery snapshot must not keep an API key in plaintext.
                    if (!wasProtected)
                    {
                        parsed["AnthropicApiKey"] = LocalSecretProtector.Protect(legacySecret);
                        recoveryJson = parsed.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
                    }
                }
                Directory.CreateDirectory(SettingsRecoveryDirectory);
                // Snapshot names carry local time to the millisecond and match the settings-*.json
                // pattern that recovery enumerates.
                JsonFileSafety.WriteAllTextAtomic(Path.Combine(SettingsRecoveryDirectory, $"settings-{DateTimeOffset.Now:yyyyMMdd-HHmmss-fff}.json"), recoveryJson);
                // Keeps the ten newest snapshots by write time and deletes the rest, so with 12
                // files the two oldest go. A failed delete is ignored.
                foreach (var old in Directory.EnumerateFiles(SettingsRecoveryDirectory, "settings-*.json", SearchOption.TopDirectoryOnly)
                    .OrderByDescending(path => File.GetLastWriteTimeUtc(path)).Skip(10).ToList())
                {
                    try { JsonFileSafety.DeleteWithRetry(old); } catch { }
                }
            }
            catch (Exception ex) { ErrorLogService.Write("Settings recovery snapshot", ex); }
        }

        private static void WriteProfileMarkerBestEffort()
        {
            try
            {
                // Written once. Only its presence is checked, never its content.
                if (!File.Exists(ProfileInitializedMarkerPath))
                    JsonFileSafety.WriteAllTextAtomic(ProfileInitializedMarkerPath, "TorreTia profile initialized\n");
            }
            catch { }
        }

        /// <summary>
        /// Defaults come from the embedded resource whose name ends in
        /// DefaultProtectionSettings.json, when it is found and deserializes. Otherwise, or on any
        /// error, a plain new instance is used.
        /// </summary>
        private static AppSettings LoadFreshInstallDefaults()
        {
            try
            {
                var assembly = typeof(AppSettings).Assembly;
                var resourceName = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("DefaultProtectionSettings.json", StringComparison.OrdinalIgnoreCase));
                if (resourceName != null)
                {
                    using var stream = assembly.GetManifestResourceStream(resourceName);
                    if (stream != null)
                    {
                        using var reader = new StreamReader(stream);
                        var json = reader.ReadToEnd();
                        var result = JsonSerializer.Deserialize<AppSettings>(json);
                        if (result != null)
                        {
                            // Both migration flags are set, so fresh defaults never run the legacy
                            // migrations, which would copy the legacy clone fields over the
                            // resource's protection profile.
                            result.CloneProtectionMigratedToNewSystem = true;
                            result.TranslationSouthAsianPreferenceMigrationDone = true;
                            return result;
                        }
                    }
                }
            }
            catch { }
            // Nothing is saved here. Whether these defaults reach disk depends on the protection
            // state at the next save.
            return new AppSettings { CloneProtectionMigratedToNewSystem = true, TranslationSouthAsianPreferenceMigrationDone = true };
        }

        private static void MigrateCloneProtectionIfNeeded(AppSettings settings)
        {
            if (settings.CloneProtectionMigratedToNewSystem) return;
            // The three legacy flat values are copied into the clone section of the default
            // protection profile.
            settings.DefaultProtectionProfile.CloneProtection.Enabled = settings.CloneProtectionEnabled;
            settings.DefaultProtectionProfile.CloneProtection.WarnThreshold = settings.CloneWarnThreshold;
            settings.DefaultProtectionProfile.CloneProtection.MaxThreshold = settings.CloneMaxThreshold;
            settings.CloneProtectionMigratedToNewSystem = true;
            // Persist the migration flag immediately so the migrated values are not
            // overwritten later by a second migration pass.
            if (!settings.TrySave())
                ErrorLogService.WriteMessage("Clone Protection settings migration", "TorreTia migrated the Clone Protection settings in memory but could not save them to settings.json.");
        }

        private static void MigrateLegacyTranslationPreferencesIfNeeded(AppSettings settings)
        {
            // Runs once: the flag is set even when neither map held legacy codes, so the scan is
            // not repeated.
            if (settings.TranslationSouthAsianPreferenceMigrationDone) return;
            bool changed =
                ConversationTranslationPreferences.MigrateLegacySouthAsianNativeCodesToRoman(settings.TranslationChannelSourceLanguages);
            // Both maps are always scanned. The changed flag only picks which message is logged if
            // the save fails.
            changed |=
                ConversationTranslationPreferences.MigrateLegacySouthAsianNativeCodesToRoman(settings.TranslationPrivateMessageSourceLanguages);
            settings.TranslationSouthAsianPreferenceMigrationDone = true;
            if (!settings.TrySave())
                ErrorLogService.WriteMessage("Translation preference migration", changed
                    ? "TorreTia migrated legacy South Asian channel preferences to Roman/Latin modes in memory but could not save them."
                    : "TorreTia marked the South Asian translation preference migration complete in memory but could not save settings.");
        }

        /// <summary>
        /// The result is discarded. Callers that must react to a blocked or failed save call
        /// TrySave. Nothing is written while the serializer is still populating this instance.
        /// </summary>
        public void Save()
        {
            if (!_isDeserializing) TrySave();
        }

        /// <summary>
        /// Returns false without writing when protection is on or any step fails, and true only
        /// after both files were written.
        /// </summary>
        public bool TrySave()
        {
            if (SettingsWriteProtectionActive)
            {
                // Only the first blocked save is logged, until
                // AcceptRecoveryDefaultsAndEnableSaving resets the flag.
                if (!_blockedSaveLogged)
                {
                    _blockedSaveLogged = true;
                    string reason = SettingsRecoveryReason ??
                        "TorreTia blocked a settings save because startup recovery protection is active.";
                    ErrorLogService.WriteMessage("Settings save blocked", reason);
                    SettingsDiagnosticsService.Write("SAVE result=blocked reason=" + reason);
                }
                return false;
            }

            try
            {
                // One save at a time: serialization and both writes happen under SaveGate, so the
                // files from two concurrent saves cannot interleave.
                lock (SaveGate)
                {
                    var options = new JsonSerializerOptions { WriteIndented = true };
                    // Serialized to a node so the key can be swapped before the text is produced.
                    // A non-object result ends with false.
                    var node = JsonSerializer.SerializeToNode(this, options) as JsonObject;
                    if (node == null)
                        return false;
                    // Only the written JSON holds the protected key, and the property keeps the
                    // plain value in memory. An empty key is written as it is.
                    if (!string.IsNullOrEmpty(AnthropicApiKey))
                        node["AnthropicApiKey"] = LocalSecretProtector.Protect(AnthropicApiKey);
                    var json = node.ToJsonString(options);
                    // The live file is written first and then the last-good copy, with the same
                    // text. If the live write throws, the last-good copy is left as it was.
                    JsonFileSafety.WriteAllTextAtomic(SettingsPath, json);
                    JsonFileSafety.WriteAllTextAtomic(SettingsLastGoodPath, json);
                    // Marks the profile as existing, so a later missing settings.json is protected
                    // instead of reset.
                    WriteProfileMarkerBestEffort();
                    // Only the first successful save of the run is logged.
                    if (!_successfulSaveLogged)
                    {
                        _successfulSaveLogged = true;
                        SettingsDiagnosticsService.Write("SAVE result=success live=" + Path.GetFileName(SettingsPath) + " lastgood=" + Path.GetFileName(SettingsLastGoodPath));
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions are written to both logs and reported as false, never thrown to the
                // caller.
                ErrorLogService.Write("Settings save", ex);
                SettingsDiagnosticsService.Write("SAVE result=failed type=" + ex.GetType().Name + " message=" + ex.Message);
                return false;
            }
        }
    }
}
