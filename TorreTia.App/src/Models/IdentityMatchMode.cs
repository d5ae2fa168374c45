namespace TorreTia.App.Models
{
    /// <summary>
    /// How ident, host, account, real-name and exception patterns are compared with a value.
    /// </summary>
    public enum IdentityMatchMode
    {
        Contains,
        Exact,
        Wildcard,
        Regex
    }
}
