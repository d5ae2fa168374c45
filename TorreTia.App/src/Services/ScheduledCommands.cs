/*
 * Holds the settings of a user-scheduled command and formats its schedule and next run time for
 * display; no timing or sending happens here.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Threading;
using TorreTia.App.ViewModels;

namespace TorreTia.App.Services
{
    public enum ScheduledCommandRecurrence { Once, EveryMinutes, Hourly, Daily }

    public sealed class ScheduledCommandItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = "Scheduled command";
        public bool Enabled { get; set; } = true;
        public string NetworkName { get; set; } = "";
        public string Target { get; set; } = "";
        public string Command { get; set; } = "";
        public ScheduledCommandRecurrence Recurrence { get; set; } = ScheduledCommandRecurrence.EveryMinutes;
        public int IntervalMinutes { get; set; } = 30;
        /// <summary>
        /// New items first run five minutes after creation, stored in UTC.
        /// </summary>
        public DateTimeOffset NextRunUtc { get; set; } = DateTimeOffset.UtcNow.AddMinutes(5);
        public string DailyTime { get; set; } = "09:00";
        public DateTimeOffset? LastRunUtc { get; set; }
        public bool OnlyWhenConnected { get; set; } = true;
        public string LastResult { get; set; } = "Never run";
        /// <summary>
        /// EveryMinutes shows at least 1 minute, so an IntervalMinutes of 0 reads "Every 1 min".
        /// </summary>
        public string ScheduleDisplay => Recurrence switch
        {
            ScheduledCommandRecurrence.Once => "Once",
            ScheduledCommandRecurrence.EveryMinutes => $"Every {Math.Max(1, IntervalMinutes)} min",
            ScheduledCommandRecurrence.Hourly => "Hourly",
            ScheduledCommandRecurrence.Daily => "Daily " + DailyTime,
            _ => Recurrence.ToString()
        };
        /// <summary>
        /// Shown in local time; disabled items read "Disabled" whatever NextRunUtc holds.
        /// </summary>
        public string NextRunDisplay => Enabled ? NextRunUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") : "Disabled";
    }
}
