/*
 * Numbers are explicit, so reordering members keeps each member's stored value.
 */
namespace TorreTia.App.Services
{
    public enum QuoteReplyStyle
    {
        NickQuote = 0,
        NickSaid = 1,
        QuoteOnly = 2,
        NickColon = 3,
        Custom = 4
    }
}
