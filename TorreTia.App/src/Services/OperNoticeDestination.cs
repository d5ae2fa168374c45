namespace TorreTia.App.Services
{
    /// <summary>
    /// OperLog is 0 and is therefore the value of any unset destination.
    /// </summary>
    public enum OperNoticeDestination
    {
        OperLog,
        CurrentTab,
        Both,
        /// <summary>Other names the code uses for the echo to the focused buffer.</summary>
        Context = CurrentTab,
        CurrentBuffer = CurrentTab,
        SecondaryWindow = Both
    }
}
