/*
 * Four recurrence choices; Once is 0, the value of an unset field.
 */
namespace TorreTia.App.Services
{
    public enum ScheduledCommandRecurrence
    {
        Once,
        EveryMinutes,
        Hourly,
        Daily
    }
}
