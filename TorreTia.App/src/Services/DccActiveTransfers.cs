using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace TorreTia.App.Services;

/// <summary>
/// The DCC send and receive windows that are open, with their progress, so the Security Centre
/// can list, show and cancel them. A window registers when its transfer starts and removes itself
/// when it closes.
/// </summary>
public static class DccActiveTransfers
{
    /// <summary>A point-in-time copy of one transfer for display.</summary>
    public sealed record Snapshot(Guid Id, string Direction, string Peer, string FileName, long TotalBytes,
        long BytesTransferred, string State, DateTime StartedAt)
    {
        public string ProgressLabel => TotalBytes > 0
            ? $"{Math.Min(100, BytesTransferred * 100.0 / TotalBytes):0}% ({BytesTransferred:N0} of {TotalBytes:N0} bytes)"
            : $"{BytesTransferred:N0} bytes";

        private double BytesPerSecond => BytesTransferred / Math.Max(0.1, (DateTime.Now - StartedAt).TotalSeconds);

        public string RateLabel => $"{BytesPerSecond / 1024:N1} KB/s";

        public string EtaLabel => State is "Completed" or "Failed" or "Cancelled" || TotalBytes <= 0 || BytesPerSecond <= 0
            ? "ETA: -"
            : $"ETA: {TimeSpan.FromSeconds(Math.Max(0, (TotalBytes - BytesTransferred) / BytesPerSecond)):hh\\:mm\\:ss}";
    }

    private sealed class Transfer
    {
        public required Window Window { get; init; }
        public required Snapshot Current { get; set; }
    }

    private static readonly object Gate = new();
    private static readonly Dictionary<Guid, Transfer> Transfers = new();

    public static Guid Register(Window window, string direction, string peer, string fileName, long totalBytes, string state)
    {
        var id = Guid.NewGuid();
        lock (Gate)
            Transfers[id] = new Transfer { Window = window, Current = new Snapshot(id, direction, peer, fileName, totalBytes, 0, state, DateTime.Now) };
        return id;
    }

    /// <summary>Sets the state, and the byte count when one is given. Unknown ids are ignored.</summary>
    public static void Update(Guid id, long? bytesTransferred, string state)
    {
        lock (Gate)
        {
            if (!Transfers.TryGetValue(id, out var transfer)) return;
            transfer.Current = transfer.Current with
            {
                BytesTransferred = bytesTransferred ?? transfer.Current.BytesTransferred,
                State = state
            };
        }
    }

    public static void Remove(Guid id)
    {
        lock (Gate) Transfers.Remove(id);
    }

    /// <summary>The registered transfers, oldest first.</summary>
    public static IReadOnlyList<Snapshot> GetActive()
    {
        lock (Gate) return Transfers.Values.Select(t => t.Current).OrderBy(s => s.StartedAt).ToList();
    }

    /// <summary>Brings the transfer's window forward; false when it is no longer registered or open.</summary>
    public static bool ShowWindow(Guid id)
    {
        Window window;
        lock (Gate)
        {
            if (!Transfers.TryGetValue(id, out var transfer)) return false;
            window = transfer.Window;
        }
        if (!window.IsLoaded) return false;
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Show();
        window.Activate();
        return true;
    }

    /// <summary>
    /// Closes the transfer's window, whose closing cancels the connection. False when the transfer
    /// is gone or already finished.
    /// </summary>
    public static bool CancelTransfer(Guid id)
    {
        Window window;
        lock (Gate)
        {
            if (!Transfers.TryGetValue(id, out var transfer) || transfer.Current.State is "Completed" or "Failed" or "Cancelled")
                return false;
            window = transfer.Window;
        }
        window.Close();
        return true;
    }
}
