/*
 * Defines a fixed set of five status profiles, each pairing an away message with away and
 * notification-suppression flags. The active profile is the one whose name matches
 * AppSettings.Instance.CurrentStatusProfile, compared case-insensitively, with Available as the
 * fallback for an unknown or missing name. The shortcut properties re-read Current on every
 * access, so a settings change applies from the next read.
 */
using System.Collections.Generic;
using System.Linq;

namespace TorreTia.App.Services
{
    public static class StatusProfileService
    {
        /// <summary>
        /// Available sets no away state, suppresses nothing and allows auto-replies.
        /// </summary>
        public static readonly Definition Available = new("Available", "", false, false, false, false, false, true);
        public static readonly Definition Working = new("Working", "Working - replies may be delayed", true, true, true, true, false, true);
        /// <summary>
        /// Gaming differs from Working only in leaving sound unsuppressed and disallowing
        /// auto-replies.
        /// </summary>
        public static readonly Definition Gaming = new("Gaming", "Gaming - replies may be delayed", true, false, true, true, false, false);
        public static readonly Definition Away = new("Away", "Away", true, true, true, true, false, true);
        /// <summary>
        /// Do Not Disturb is the only profile that suppresses flashing.
        /// </summary>
        public static readonly Definition DoNotDisturb = new("Do Not Disturb", "Do Not Disturb", true, true, true, true, true, true);

        public static IReadOnlyList<Definition> All { get; } = new[] { Available, Working, Gaming, Away, DoNotDisturb };

        public static Definition Current =>
            All.FirstOrDefault(p => string.Equals(p.Name, AppSettings.Instance.CurrentStatusProfile, System.StringComparison.OrdinalIgnoreCase))
            ?? Available;

        public static bool SuppressSound => Current.SuppressSound;
        public static bool SuppressToast => Current.SuppressToast;
        public static bool SuppressTts => Current.SuppressTts;
        public static bool SuppressFlash => Current.SuppressFlash;
        public static bool AllowAutoReplies => Current.AllowAutoReplies;

        /// <summary>
        /// Arguments are positional, so the flag order here must match every construction above.
        /// </summary>
        public sealed record Definition(
            string Name,
            string AwayMessage,
            bool SetAway,
            bool SuppressSound,
            bool SuppressToast,
            bool SuppressTts,
            bool SuppressFlash,
            bool AllowAutoReplies);
    }
}
