namespace TorreTia.App.Services;

public static partial class ProtectionActor
{
    /// <summary>
    /// Where a moderation action came from.
    /// </summary>
    public enum ModerationOrigin
    {
        /// <summary>A scan the user ran from the main window and confirmed per result.</summary>
        MainScan
    }

    /// <summary>
    /// Who may have the actor act, and why that is allowed.
    /// </summary>
    public sealed class ModerationPolicy
    {
        private ModerationPolicy(string rationale) => Rationale = rationale ?? "";

        /// <summary>Why this policy suits the action; shown when the actor refuses.</summary>
        public string Rationale { get; }

        /// <summary>Anyone with channel-operator rights in the channel may act.</summary>
        public static ModerationPolicy AnyChannelOperator(string rationale) => new(rationale);

        /// <summary>
        /// Null when a ban of this mask may go out; otherwise why not. The mask must be one
        /// nick!user@host token and must not match everyone.
        /// </summary>
        internal string? RefusalFor(bool canModerate, string? mask)
        {
            if (!canModerate)
                return "channel-operator rights are needed (" + Rationale + ")";
            if (string.IsNullOrWhiteSpace(mask))
                return "no ban mask was given";
            var bang = mask.IndexOf('!');
            var at = mask.IndexOf('@', Math.Max(bang, 0));
            if (bang <= 0 || at <= bang + 1 || at == mask.Length - 1 || mask.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
                return $"\"{mask}\" is not a single nick!user@host mask";
            if (mask.Where(c => c is not ('!' or '@')).All(c => c is '*' or '?' or '.'))
                return $"\"{mask}\" would ban everyone";
            return null;
        }
    }
}
