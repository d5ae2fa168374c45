/*
 * Keeps the list of scheduled commands in memory, saves it to a JSON file under the profile root,
 * and works out when each recurring command runs next. Every read and write of the list goes
 * through _gate, and callers get Clone copies rather than the stored objects. Mutating calls
 * change the list, save it with TrySaveLocked while still holding the lock, and raise Changed
 * after the lock is released. GetDue returns the items whose time has come, and RecordExecution
 * then moves NextRunUtc forward, or disables a Once item.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;

namespace TorreTia.App.Services;

public sealed class ScheduledCommandService
{
    /// <summary>
    /// The cap is applied when loading and when saving; Upsert can grow the list past it in memory,
    /// but only the first 2048 items are written.
    /// </summary>
    private const int MaxItems = 2048;
    /// <summary>
    /// Single shared instance; its constructor loads the file the first time the type is used.
    /// </summary>
    public static ScheduledCommandService Instance { get; } = new();
    public event Action? Changed;

    private readonly object _gate = new();
    private readonly List<ScheduledCommandItem> _items = new();
    private readonly string _path = Path.Combine(
        AppProfilePaths.RootPath,
        "scheduled-commands.json");

    private ScheduledCommandService()
    {
        Load();
    }
    public IReadOnlyList<ScheduledCommandItem> Snapshot()
    {
        lock (_gate)
            return _items.Select(Clone).OrderBy(x => x.NextRunUtc).ToList();
    }
    /// <summary>
    /// Replaces the item with the same Id or appends a copy, then saves. If the save fails, the
    /// list is restored from copies taken beforehand, false is returned and Changed is not raised.
    /// </summary>
    public bool Upsert(ScheduledCommandItem item)
    {
        bool ok;
        lock (_gate)
        {
            // Deep copies taken before the change; they are the rollback source if the save fails.
            var previous = _items.Select(Clone).ToList();

            var index = _items.FindIndex(x => x.Id == item.Id);
            if (index >= 0)
                _items[index] = Clone(item);
            else
                _items.Add(Clone(item));

            ok = TrySaveLocked();
            if (!ok)
            {
                _items.Clear();
                _items.AddRange(previous);
            }
        }

        // Raised outside the lock so subscriber code does not run while _gate is held.
        if (ok)
            EventReliability.Raise(Changed, "Scheduled Commands change subscriber");

        return ok;
    }

    public bool Delete(Guid id)
    {
        bool ok;
        lock (_gate)
        {
            var previous = _items.Select(Clone).ToList();

            // An unknown id counts as success: nothing is saved and Changed is not raised.
            if (_items.RemoveAll(x => x.Id == id) == 0)
                return true;

            ok = TrySaveLocked();
            if (!ok)
            {
                _items.Clear();
                _items.AddRange(previous);
            }
        }

        if (ok)
            EventReliability.Raise(Changed, "Scheduled Commands change subscriber");

        return ok;
    }
    /// <summary>
    /// An item is due when it is enabled and its NextRunUtc is at or before nowUtc, so NextRunUtc
    /// 10:00Z with nowUtc 10:00Z is due; copies are returned so callers cannot change stored state.
    /// </summary>
    public IReadOnlyList<ScheduledCommandItem> GetDue(DateTimeOffset nowUtc)
    {
        lock (_gate)
        {
            return _items
                .Where(x => x.Enabled && x.NextRunUtc <= nowUtc)
                .Select(Clone)
                .ToList();
        }
    }

    /// <summary>
    /// Unlike Upsert and Delete, the Record methods keep the in-memory update when the save fails
    /// and still raise Changed; the return value reports only whether the save worked, and an
    /// unknown id returns true with no event.
    /// </summary>
    public bool RecordManualRun(Guid id, string result, DateTimeOffset runUtc)
    {
        bool ok;
        lock (_gate)
        {
            var item = _items.FirstOrDefault(x => x.Id == id);
            if (item is null)
                return true;

            item.LastRunUtc = runUtc;
            item.LastResult = result;
            ok = TrySaveLocked();
        }

        EventReliability.Raise(Changed, "Scheduled Commands change subscriber");
        return ok;
    }

    /// <summary>
    /// Only LastResult is updated; LastRunUtc and NextRunUtc stay as they were, so an item that was
    /// due stays due.
    /// </summary>
    public bool RecordSkipped(Guid id, string reason)
    {
        bool ok;
        lock (_gate)
        {
            var item = _items.FirstOrDefault(x => x.Id == id);
            if (item is null)
                return true;

            item.LastResult = reason;
            ok = TrySaveLocked();
        }

        EventReliability.Raise(Changed, "Scheduled Commands change subscriber");
        return ok;
    }

    public bool RecordExecution(
        Guid id,
        bool success,
        string result,
        DateTimeOffset executedUtc)
    {
        bool ok;
        lock (_gate)
        {
            var item = _items.FirstOrDefault(x => x.Id == id);
            if (item is null)
                return true;

            item.LastRunUtc = executedUtc;
            item.LastResult = result;

            // A Once item is switched off rather than rescheduled; any other recurrence is
            // advanced from the execution time, not from the old NextRunUtc.
            if (item.Recurrence == ScheduledCommandRecurrence.Once)
                item.Enabled = false;
            else
                item.NextRunUtc = CalculateNextRun(item, executedUtc);

            ok = TrySaveLocked();
        }

        EventReliability.Raise(Changed, "Scheduled Commands change subscriber");
        return ok;
    }
    /// <summary>
    /// For Once, the NextRunUtc already on the item is kept; other recurrences are computed forward
    /// from nowUtc.
    /// </summary>
    public static DateTimeOffset CalculateInitialNextRun(ScheduledCommandItem item, DateTimeOffset nowUtc)
        => item.Recurrence == ScheduledCommandRecurrence.Once ? item.NextRunUtc : CalculateNextRun(item, nowUtc);

    /// <summary>
    /// EveryMinutes with IntervalMinutes 15 from 10:00Z gives 10:15Z, and an interval of 0 or less
    /// is raised to 1 minute; Once and any unlisted value return fromUtc unchanged.
    /// </summary>
    private static DateTimeOffset CalculateNextRun(ScheduledCommandItem item, DateTimeOffset fromUtc)
    {
        return item.Recurrence switch
        {
            ScheduledCommandRecurrence.EveryMinutes =>
                fromUtc.AddMinutes(Math.Max(1, item.IntervalMinutes)),

            ScheduledCommandRecurrence.Hourly =>
                fromUtc.AddHours(1),

            ScheduledCommandRecurrence.Daily =>
                NextDaily(item.DailyTime, fromUtc),

            _ => fromUtc
        };
    }

    /// <summary>
    /// DailyTime is read as local wall-clock time, with 09:00 used if it does not parse. The result
    /// is today at that time, or tomorrow if that moment is not later than now: local now 14:30
    /// with "09:00" gives tomorrow 09:00 local.
    /// </summary>
    private static DateTimeOffset NextDaily(string value, DateTimeOffset fromUtc)
    {
        var local = fromUtc.ToLocalTime();
        if (!TimeOnly.TryParse(value, out var time))
            time = new TimeOnly(9, 0);

        var candidate = local.Date.Add(time.ToTimeSpan());
        if (candidate <= local.DateTime)
            candidate = candidate.AddDays(1);

        // The offset is taken for the candidate itself, so a candidate on the other side of a
        // daylight-saving change gets that day's offset before conversion to UTC.
        var offset = TimeZoneInfo.Local.GetUtcOffset(candidate);
        return new DateTimeOffset(candidate, offset).ToUniversalTime();
    }

    private void Load()
    {
        try
        {
            // If the read fails or yields null, the list is left as it is, which is empty at
            // construction.
            if (!JsonFileSafety.TryDeserializeWithLastGood(
                    _path,
                    out List<ScheduledCommandItem>? loaded,
                    maxBytes: 16_777_216) ||
                loaded is null)
            {
                return;
            }

            lock (_gate)
            {
                _items.Clear();
                // Entries with a blank Command are dropped, and at most MaxItems are kept.
                _items.AddRange(loaded
                    .Where(x => !string.IsNullOrWhiteSpace(x.Command))
                    .Take(MaxItems));
            }
        }
        catch (Exception ex)
        {
            // An exception while loading passes the path to PreserveCorruptFile and is logged
            // instead of escaping the constructor.
            JsonFileSafety.PreserveCorruptFile(_path);
            ErrorLogService.Write("Scheduled Commands load", ex);
        }
    }
    /// <summary>
    /// Must be called while holding _gate because it serializes _items directly; it returns false
    /// and logs on any exception, and Upsert and Delete use that result to decide on rollback.
    /// </summary>
    private bool TrySaveLocked()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);

            var json = JsonSerializer.Serialize(_items.Take(MaxItems), new JsonSerializerOptions
            {
                WriteIndented = true
            });

            JsonFileSafety.WriteAllTextAtomicWithLastGood(_path, json);
            return true;
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Scheduled Commands save", ex);
            return false;
        }
    }

    /// <summary>
    /// Copies every property into a new item; rollback snapshots and all returned lists depend on
    /// it, so a property added to ScheduledCommandItem must also be copied here or clones will lack
    /// it.
    /// </summary>
    private static ScheduledCommandItem Clone(ScheduledCommandItem x) =>
        new()
        {
            Id = x.Id,
            Name = x.Name,
            Enabled = x.Enabled,
            NetworkName = x.NetworkName,
            Target = x.Target,
            Command = x.Command,
            Recurrence = x.Recurrence,
            IntervalMinutes = x.IntervalMinutes,
            NextRunUtc = x.NextRunUtc,
            DailyTime = x.DailyTime,
            OnlyWhenConnected = x.OnlyWhenConnected,
            LastRunUtc = x.LastRunUtc,
            LastResult = x.LastResult
        };
}
