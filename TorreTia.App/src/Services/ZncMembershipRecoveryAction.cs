namespace TorreTia.App.Services
{
    /// <summary>
    /// None is 0 and the default when no recovery action is set.
    /// </summary>
    public enum ZncMembershipRecoveryAction
    {
        None,
        RequestNames,               // ordinary NAMES
        AttachThenRequestNames      // ATTACH first, then ordinary NAMES after ATTACH completes
    }
}
