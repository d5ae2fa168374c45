/*
 * Four color readability modes; AsSent is 0, an unset field's value.
 */
namespace TorreTia.App.Services
{
    public enum IrcColorReadabilityMode
    {
        AsSent,
        ImproveContrast,
        IgnoreColors,
        HighContrast
    }
}
