namespace TorreTia.Core;

/// <summary>
/// Where an <see cref="IrcClient"/> session stands. Disconnected comes first so it is the default
/// before the first connect. Identifying marks a login to network services in progress.
/// The App's other names for these members: Registered and Ready mean Connected (001 received),
/// Authenticating means Identifying, Reconnecting means Connecting (an automatic reconnect connects
/// again through Connecting), and Failed means Disconnected (a failed attempt ends there).
/// </summary>
public enum ConnectionState
{
    Disconnected,
    Connecting,
    Registering,
    Identifying,
    Connected,
}
