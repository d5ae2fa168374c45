using System;
using System.IO;
using System.Windows;
using TorreTia.App.Views;

namespace TorreTia.App.Services;

/// <summary>
/// Shows a desktop notification for a DCC transfer event, as the DCC notification setting allows:
/// "All" (start and end), "Completion" (end only) or "None".
/// </summary>
public static class DccTransferNotifications
{
    /// <summary>
    /// state is "Started", "Completed" or "Failed". Clicking the notice of a completed quarantined
    /// download opens the Security Centre for it; any other notice brings the transfer window
    /// forward.
    /// </summary>
    public static void Report(Window owner, string direction, string peer, string fileName, string state,
        string? savePath = null, bool quarantined = false)
    {
        string mode = AppSettings.Instance.DccTransferNotificationMode;
        if (mode == "None" || (mode == "Completion" && state == "Started")) return;
        string name = Path.GetFileName(fileName);
        string title = $"DCC {direction.ToLowerInvariant()} transfer {state.ToLowerInvariant()}";
        string text = (direction == "Incoming" ? $"{name} from {peer}" : $"{name} to {peer}")
            + (state == "Completed" && quarantined ? " - held in quarantine until you release it." : "");
        Action onClick = state == "Completed" && quarantined && savePath != null
            ? () => new DccSecurityCentreWindow(savePath).Show()
            : () => { if (owner.IsLoaded) owner.Activate(); };
        ToastNotificationWindow.Show(title, text, onClick);
    }
}
