namespace TorreTia.App.ViewModels
{
    /// <summary>
    /// Chat is 0, so an unset MessageKind reads as Chat.
    /// </summary>
    public enum MessageKind
    {
        Chat,
        Action,
        Notice,
        Join,
        Part,
        Quit,
        Nick,
        Topic,
        Mode,
        System,
        Error,
        Raw,
        Translation,
        AliasTracker
    }
}
