/*
 * Builds a read-only table of where each TorreTia feature keeps or sends data, with row states and
 * destinations derived from the current AppSettings values. RefreshRows rebuilds the whole list
 * and the summary line. It runs on open, on the Refresh button and after the Local Data window
 * closes, so changes made there show at once. The only other action opens the profile data folder
 * in Explorer, logging failures through ErrorLogService before warning the user.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

public partial class PrivacyDashboardWindow : Window
{
    /// <summary>
    /// One display row per feature. Required init-only properties force every row to set all four
    /// texts that the list binds to.
    /// </summary>
    private sealed class PrivacyRow
    {
        public required string Feature { get; init; }
        public required string State { get; init; }
        public required string Destination { get; init; }
        public required string Detail { get; init; }
    }

    public PrivacyDashboardWindow()
    {
        InitializeComponent();
        Services.WindowPlacementService.Attach(this, "PrivacyDashboard");
        RefreshRows();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        RefreshRows();
        // The t format gives the short time in the current culture, such as 14:05.
        FooterStatusText.Text = $"Refreshed {DateTime.Now:t}. Passwords and secret values are never displayed here.";
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void LocalData_Click(object sender, RoutedEventArgs e)
    {
        // ShowDialog blocks until the Local Data window closes, so the rows rebuilt afterwards
        // reflect any retention changes or clearing done there.
        new LocalDataWindow { Owner = this }.ShowDialog();
        RefreshRows();
    }

    private void OpenDataFolder_Click(object sender, RoutedEventArgs e)
    {
        // The same RootPath is shown in the summary line and as the activity-history destination.
        var path = AppProfilePaths.RootPath;
        try
        {
            // Creating the folder first lets Explorer open it even before any profile data has
            // been written.
            Directory.CreateDirectory(path);
            Process.Start(new ProcessStartInfo("explorer.exe", path) { UseShellExecute = true });
            FooterStatusText.Text = "Opened the TorreTia data folder.";
        }
        catch (Exception ex)
        {
            // The exception is logged before the user sees it, so its full detail is kept beyond
            // the message box text.
            ErrorLogService.Write("Privacy Dashboard open data folder", ex);
            FooterStatusText.Text = "Could not open the TorreTia data folder.";
            MessageBox.Show(this, "TorreTia couldn't open its data folder.\n\n" + ex.Message, "Privacy Dashboard", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void RefreshRows()
    {
        // Settings are read again on every refresh, so each state text below reflects the values
        // at the time of the call.
        var s = AppSettings.Instance;
        var dataRoot = AppProfilePaths.RootPath;
        var ollamaLocal = Uri.TryCreate(s.OllamaBaseUrl, UriKind.Absolute, out var ollamaUri) &&
                          (ollamaUri.IsLoopback || ollamaUri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase));

        // Rows keep this fixed order, and several states are nested choices. With logging off, the
        // row reads Globally disabled whatever the encryption flag. Translation names one of three
        // destinations from two flags: local AI only, local AI with online fallback, or the online
        // provider. Tor counts as selected when the proxy mode string equals BuiltInTor exactly
        // (case-sensitive) or links open via Tor Browser. Image uploads show the TorreTia upload
        // service label when no service is configured.
        var rows = new List<PrivacyRow>
        {
            new()
            {
                // Rows whose State is not built from settings use fixed text, so their State never
                // changes between refreshes.
                Feature = "IRC connections", State = "Active when connected",
                Destination = "Configured IRC networks",
                Detail = "Messages, commands, nick/ident information and normal IRC protocol data are sent to the IRC server you connect to. TLS is used when enabled for that network."
            },
            new()
            {
                Feature = "Local chat logs",
                State = s.EnableLogging ? s.EncryptLocalLogs ? "Enabled + encrypted" : "Enabled" : "Globally disabled",
                Destination = s.LogFolder,
                Detail = (s.EncryptLocalLogs
                    ? "New durable log entries are protected with Windows DPAPI for the current Windows account. "
                    : "Encryption is currently off. ") +
                         "Channel Settings → Profile can override logging for individual channels, so a channel may differ from this global state."
            },
            new()
            {
                Feature = "Activity history / evidence", State = "Local",
                Destination = dataRoot,
                Detail = $"Activity history is retained for {s.ActivityHistoryRetentionDays} days, moderation evidence for {s.ProtectionEvidenceRetentionDays} days, and non-bookmarked Link Library entries for {s.LinkLibraryRetentionDays} days. Tools → Local Data & Retention can review sizes or clear individual categories."
            },
            new()
            {
                Feature = "Crash recovery", State = "Local",
                Destination = Path.Combine(dataRoot, "recovery-session.json"),
                Detail = "Stores open networks/tabs and unsent drafts after an abnormal exit. It does not store IRC/SASL/NickServ passwords and never auto-sends recovered drafts."
            },
            new()
            {
                Feature = "Image uploads",
                State = s.ScreenshotUploadEnabled ? "Enabled" : "Disabled",
                Destination = string.IsNullOrWhiteSpace(s.ImageUploadService) ? "TorreTia upload service" : s.ImageUploadService,
                Detail = "When you explicitly upload an image, the image and upload metadata leave the PC. Confirmation behaviour follows your upload settings."
            },
            new()
            {
                Feature = "Translation",
                State = s.TranslationEnabled ? "Enabled" : "Disabled",
                Destination = s.TranslationUseLocalAiWhenAvailable
                    ? (s.TranslationAllowOnlineFallback ? $"Local AI ({s.OllamaBaseUrl}) + optional online fallback" : $"Local AI only ({s.OllamaBaseUrl})")
                    : "Online translation provider",
                Detail = "Only text you choose/enable for translation is processed. With local AI enabled and online fallback off (the default), translation text stays on the configured Ollama endpoint. Enabling online fallback, or disabling local AI, can send translation text outside the PC."
            },
            new()
            {
                Feature = "Local AI summaries", State = "Available",
                Destination = s.OllamaBaseUrl,
                Detail = ollamaLocal
                    ? "Configured Ollama endpoint is local to this PC. Channel summaries, user catch-up, and moderation reviews are processed locally when used."
                    : "The configured Ollama endpoint is not a loopback address, so AI text may leave this PC when those features are used, including moderation review."
            },
            new()
            {
                Feature = "Tor / private media",
                State = s.MediaPreviewProxyMode == "BuiltInTor" || s.OpenLinksViaTorBrowser ? "Enabled for selected features" : "Not selected",
                Destination = "Tor / local SOCKS proxy",
                Detail = "When selected, supported media/link traffic is routed through Tor. IRC connections themselves are not automatically routed through Tor by this setting."
            },
            new()
            {
                Feature = "Feedback reports", State = "Manual only",
                Destination = "TorreTia feedback API",
                Detail = "Nothing is sent until you submit the in-app Bug / Suggestion form. You can optionally include a small recent portion of the error log; it is off by default and common credentials are hidden before sending. Chat logs, settings and scripts are not attached automatically."
            },
            new()
            {
                Feature = "TorreTia account / beta access", State = "On demand / startup checks",
                Destination = "api.torretia.example",
                Detail = "Account, subscription/beta-access and update-related requests can contact TorreTia services. Secret values are not shown in this dashboard."
            },
            new()
            {
                Feature = "Anonymous install statistics", State = "Automatic / at most daily",
                Destination = "api.torretia.example",
                Detail = "TorreTia sends a random per-install ID, app version and release channel so the website can show installation and active-install counts. It does not send your IRC nick, Windows username, computer name, channels, messages or a hardware fingerprint."
            },
            new()
            {
                Feature = "Smart previews / web links",
                State = s.MediaPreviewsEnabled || s.SmartInlinePreviewsEnabled ? "Enabled" : "Disabled",
                Destination = s.MediaPreviewProxyMode == "BuiltInTor" ? "Via built-in Tor" : "Internet / configured proxy",
                Detail = "Fetching previews can contact the website hosting a link and may reveal the connecting IP unless a proxy/Tor mode is selected."
            },
            new()
            {
                Feature = "Voice input / TTS",
                State = s.VoiceInputEnabled || s.TextToSpeechEnabled ? "Enabled in part" : "Disabled",
                Destination = "Windows/local audio services",
                Detail = "TTS speaks locally. Voice-input handling follows TorreTia/Windows speech configuration; check the voice-input feature before using it for sensitive speech."
            },
        };
        // A new list is assigned on each refresh, so the list control redraws from the fresh
        // collection rather than updating rows in place.
        PrivacyList.ItemsSource = rows;
        // "Enabled" matches case-insensitively inside "Enabled + encrypted", "Enabled in part" and
        // "Enabled for selected features", but not "Disabled". Example: previews on without Tor
        // give "Internet / configured proxy" and count; image uploads to the default "TorreTia
        // upload service" don't.
        var activeOnlineRows = rows.Count(r => r.State.Contains("Enabled", StringComparison.OrdinalIgnoreCase) &&
            (r.Destination.Contains("api.torretia.example", StringComparison.OrdinalIgnoreCase) || r.Destination.Contains("Internet", StringComparison.OrdinalIgnoreCase)));
        // ollamaLocal feeds both the Local AI summaries row and this summary, so the two always
        // agree.
        SummaryText.Text = $"Local data folder: {dataRoot}" +
                           $"   •   Log encryption: {(s.EncryptLocalLogs ? "ON" : "OFF")}" +
                           $"   •   Ollama: {(ollamaLocal ? "LOCAL" : "NON-LOCAL / INVALID")}" +
                           "   •   Review the rows below before enabling features that contact external services.";
    }
}
