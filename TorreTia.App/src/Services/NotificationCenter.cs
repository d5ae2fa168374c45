using System;
using TorreTia.App.ViewModels;
using TorreTia.Core;

namespace TorreTia.App.Services;

/// <summary>
/// Cross-tab pub/sub bus. Any tab that detects an activity worth
/// notifying about (mention, PM) raises an event here; the App-level
/// notification handler subscribes once and delivers it.
/// </summary>
public static class NotificationCenter
{
    /// <summary>
    /// True while Moss's main window is focused/active.
    /// Updated from MainWindow.OnActivated/OnDeactivated.
    /// </summary>
    public static bool IsMainWindowActive { get; set; } = true;

    /// <summary>
    /// Raised by BufferTabView when an incoming message should notify
    /// (bold tab label, flash taskbar, sound) if Moss isn't focused.
    /// </summary>
    public static event Action<BufferViewModel, MessageLine>? NotifyWorthy;

    /// <summary>
    /// Raised when an explicit activation action (currently OSD click)
    /// requests focusing/selecting a buffer. Normal events/status never
    /// subscribe here or trigger selection changes.
    /// </summary>
    public static event Action<BufferViewModel>? ActivationRequested;

    /// <summary>Raised when OSD click needs to expand a collapsed network so the buffer is visible.</summary>
    public static event Action<NetworkViewModel>? ExpandRequested;

    /// <summary>Raised when a caller wants to request /LIST on a network, optionally with a filter.</summary>
    public static event Action<NetworkViewModel, string?>? ChannelListRequested;

    /// <summary>
    /// Raised from code paths (scripting API) that need to change the
    /// window title text but don't have a NetworkViewModel at hand.
    /// </summary>
    public static event Action<string>? TitleBarChangeRequested;

    /// <summary>
    /// Raised when an inbound DCC SEND passes the connection-level
    /// enable-gate (target is, after any reroute, an active buffer on
    /// a connected network with DCC enabled). Main window subscribes
    /// and decides whether to auto-show the Transfers window per
    /// AppSettings.AutoShowTransfersOnIncoming.
    /// </summary>
    public static event Action<NetworkViewModel, DccOffer>? DccOfferRequested;

    /// <summary>Raised when an inbound DCC CHAT offer should be presented.</summary>
    public static event Action<NetworkViewModel, DccChatOffer>? DccChatOfferRequested;

    /// <summary>
    /// Raised from code paths (tray menu, View menu, Ctrl+] accelerator)
    /// that need to persist the session without going through the
    /// MainWindow's close handler. Subscriber calls AppSettings.Save().
    /// </summary>
    public static event Action? SaveRequested;

    /// <summary>
    /// Raised by explicit server-operation UI after the heavy server
    /// parameter confirmation has succeeded. Host/TLS are raw command
    /// parameters; Random selection remains a network-list operation.
    /// </summary>
    public static event Action<NetworkViewModel, BufferViewModel, ServerCommandRequest>?
        ServerCommandRequested;

    /// <summary>
    /// These static events hold a reference to every subscriber for the life of the process, so
    /// short-lived subscribers must unsubscribe.
    /// </summary>
    public static void Raise(BufferViewModel buffer, MessageLine line)
    {
        // IsMainWindowActive is not checked here. Each subscriber decides whether an unfocused
        // window should notify.
        EventReliability.Raise(NotifyWorthy, buffer, line, "Notification subscriber");
    }

    public static void RequestActivation(BufferViewModel buffer)
    {
        // Only explicit activation such as an OSD click raises this, because subscribers change
        // the selected buffer.
        EventReliability.Raise(ActivationRequested, buffer, "Notification activation subscriber");
    }

    public static void RequestExpand(NetworkViewModel network)
    {
        // Raised so that a buffer under a collapsed network becomes visible before it is
        // activated.
        EventReliability.Raise(ExpandRequested, network, "Notification expand subscriber");
    }

    public static void RequestChannelList(NetworkViewModel network, string? query = null)
    {
        // A null query is passed through as-is and means the list carries no filter.
        EventReliability.Raise(ChannelListRequested, network, query, "Channel-list request subscriber");
    }

    public static void RequestTitleBarChange(string text)
    {
        // The text is passed through unchanged for the subscriber to apply.
        EventReliability.Raise(TitleBarChangeRequested, text, "Title-bar request subscriber");
    }

    public static void RequestDccOffer(NetworkViewModel network, DccOffer offer)
    {
        // Raised only after the connection-level enable-gate has passed. Whether the Transfers
        // window appears is left to the subscriber.
        EventReliability.Raise(DccOfferRequested, network, offer, "DCC offer subscriber");
    }

    public static void RequestDccChatOffer(NetworkViewModel network, DccChatOffer offer)
    {
        // Incoming DCC CHAT offers use their own event, separate from DCC SEND offers.
        EventReliability.Raise(DccChatOfferRequested, network, offer, "DCC chat offer subscriber");
    }

    /// <summary>
    /// Ask the MainWindow to persist settings without going through
    /// its close handler. Safe to call from any tray/tab action.
    /// </summary>
    public static void RequestSave()
    {
        // Persisting goes through the subscriber, so callers never touch the close handler.
        EventReliability.Raise(SaveRequested, "Save request subscriber");
    }

    public static void RequestServerCommand(
        NetworkViewModel network,
        BufferViewModel buffer,
        ServerCommandRequest request)
    {
        // Raised only after confirmation has succeeded. The immutable request keeps host and TLS
        // exactly as chosen.
        EventReliability.Raise(ServerCommandRequested, network, buffer, request, "Server-command subscriber");
    }
}

/// <summary>
/// Immutable request produced by the single-server command modal.  The host
/// and TLS flag are intentionally installed verbatim; later raw SERVER
/// registration must not silently downgrade the explicit choice.
/// </summary>
public sealed record ServerCommandRequest(string Host, int Port, bool UseTls, bool OpenNewConnection);
