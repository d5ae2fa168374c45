/*
 * Builds a plain-text report for a failed incoming DCC transfer: the peer, the file, the mode and
 * the error, followed by one "Likely cause" line chosen from the error type. A socket error code
 * is checked first, then timeouts and cancellation, then file access, then other I/O errors, and
 * finally a generic fallback.
 */
using System;
using System.Net.Sockets;
using System.Text;
using TorreTia.Core;

namespace TorreTia.App.Services;

/// <summary>
/// Turns a failed incoming DCC transfer into a short text the user can copy: what was tried, what
/// went wrong, and the usual cause of that error.
/// </summary>
public static class DccConnectionTroubleshooting
{
    public static string Describe(DccOffer offer, Exception ex)
    {
        var text = new StringBuilder("TorreTia DCC connection diagnostics\n");
        text.Append("Peer: ").Append(offer.PeerNick).Append('\n');
        // The size is formatted with group separators for the current culture, such as 1,048,576.
        text.Append("File: ").Append(offer.FileName).Append($" ({offer.FileSize:N0} bytes)\n");
        // Passive offers have the sender connect to us. Active offers show the address and port we
        // dial.
        text.Append("Mode: ").Append(offer.IsPassiveRequest
            ? "passive (the sender connects to us)\n"
            : $"active (we connect to {offer.Ip}:{offer.Port})\n");
        text.Append("Error: ").Append(ex.GetType().Name).Append(": ").Append(ex.Message).Append('\n');
        text.Append("Likely cause: ").Append(Hint(offer, ex));
        return text.ToString();
    }

    private static string Hint(DccOffer offer, Exception ex)
    {
        // The socket error can sit inside an IOException raised by the stream.
        var socket = ex as SocketException ?? ex.InnerException as SocketException;
        // Checked before the IOException case below, so a socket error wrapped in a stream
        // exception gets its specific hint and not the general disk or transfer one.
        if (socket != null)
        {
            return socket.SocketErrorCode switch
            {
                SocketError.ConnectionRefused => "the sender's address answered but nothing listens on that port. Their port is probably not forwarded, or the offer expired.",
                SocketError.TimedOut or SocketError.HostUnreachable or SocketError.NetworkUnreachable =>
                    "the sender's address could not be reached. They may be behind NAT or a firewall; ask them to use passive DCC or forward the port.",
                SocketError.ConnectionReset or SocketError.ConnectionAborted => "the sender closed the connection during the transfer.",
                SocketError.AddressAlreadyInUse => "the chosen listening port is already used by another program; choose another port.",
                _ => "a network error (" + socket.SocketErrorCode + ")."
            };
        }
        // The hint depends on the mode. In passive mode the sender failed to reach us, and in
        // active mode no data came back in time.
        if (ex is TimeoutException or OperationCanceledException)
            return offer.IsPassiveRequest
                ? "the sender never connected to our advertised address. Check that the port is forwarded to this computer and allowed by the firewall."
                : "no connection or data arrived in time. The sender may be behind NAT or a firewall.";
        if (ex is UnauthorizedAccessException)
            return "the save location cannot be written. Choose another folder.";
        // Reached only for IOExceptions that carry no SocketException, such as disk or file
        // errors.
        if (ex is System.IO.IOException)
            return "the transfer or the file on disk failed. Check free space and the save location, then try again.";
        return "see the error above.";
    }
}
