namespace TorreTia.App.Models
{
    /// <summary>
    /// How nickname and phrase patterns are compared with the normalized text.
    /// </summary>
    public enum NicknameMatchMode
    {
        Contains,
        Exact,
        Wildcard,
        Regex
    }
}
