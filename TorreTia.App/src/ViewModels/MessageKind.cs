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
        AliasTracker,
        Private,
        // Other names the code uses for the kinds above; each shares its kind's number, so
        // checks such as "kind <= Notice" still read them as conversation. In this order the
        // shared numbers still print (and are stored) as Chat and System.
        UserCommand = System,
        Status = System,
        Protection = System,
        Info = System,
        Own = System,
        Normal = Chat,
        Privmsg = Chat,
        Message = Chat
    }
}
