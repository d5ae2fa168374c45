/*
 * Checks the IPv4 address and port, or port range, that a DCC offer would advertise, and writes a
 * paragraph about each one. Only an unparsable address or a bad port setting makes CanOffer false.
 * Loopback, private, carrier-grade NAT and public addresses are all allowed, each with a note on
 * who can reach it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace TorreTia.App.Services;

/// <summary>
/// Checks the IPv4 address and port (a number or "first-last") a DCC offer would advertise and
/// explains what a peer needs to reach them. CanOffer is false only when the values cannot work.
/// </summary>
public static class DccNetworkDiagnostics
{
    public sealed record Result(bool CanOffer, string Details);

    public static Result Inspect(string advertisedIp, string portDescription)
    {
        var notes = new List<string>();
        bool canOffer = true;
        string ipText = advertisedIp?.Trim() ?? "";
        if (!IPAddress.TryParse(ipText, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork
            || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.Broadcast))
        {
            canOffer = false;
            notes.Add($"Address '{ipText}' is not a usable IPv4 address. DCC advertises an IPv4 address other than 0.0.0.0 or 255.255.255.255.");
        }
        else
        {
            byte[] o = ip.GetAddressBytes();
            if (o[0] == 127)
                notes.Add($"{ip} is a loopback address: only programs on this computer can reach it.");
            else if (o[0] == 10 || (o[0] == 172 && o[1] is >= 16 and <= 31) || (o[0] == 192 && o[1] == 168) || (o[0] == 169 && o[1] == 254))
                notes.Add($"{ip} is a private LAN address: peers outside your network cannot reach it. Advertise your public address and forward the port on your router.");
            else if (o[0] == 100 && o[1] is >= 64 and <= 127)
                notes.Add($"{ip} is a carrier-grade NAT address: your provider shares it, so incoming connections usually cannot reach you.");
            else
                notes.Add($"{ip} is a public address. Peers can reach it if no firewall or router blocks the port.");
        }

        string portText = portDescription?.Trim() ?? "";
        // Splits at the first hyphen only, so any text with a hyphen is treated as a range. A lone
        // "-5" becomes an empty first part and fails as a range.
        string[] range = portText.Split('-', 2, StringSplitOptions.TrimEntries);
        if (range.Length == 2)
        {
            // Ranges must start at 1024 or above, end at 65535 or below, and ascend, with at most
            // 1001 ports. So "5000-6000" passes and "5000-6001" fails. Single ports have no 1024
            // floor.
            if (!int.TryParse(range[0], out int first) || !int.TryParse(range[1], out int last)
                || first < 1024 || last > 65535 || first > last || last - first > 1000)
            {
                canOffer = false;
                notes.Add($"Port range '{portText}' is not valid: use ascending ports between 1024 and 65535, at most 1001 ports.");
            }
            else
                notes.Add($"Ports {first}-{last} must be allowed through your firewall and forwarded on your router.");
        }
        else if (!int.TryParse(portText, out int port) || port is < 0 or > 65535)
        {
            canOffer = false;
            notes.Add($"Port '{portText}' is not valid: use 0 to 65535.");
        }
        else if (port == 0)
            notes.Add("Port 0 lets Windows choose a free port each time, which cannot be forwarded in advance on a router.");
        else
            notes.Add($"Port {port} must be allowed through your firewall and forwarded on your router.");

        return new Result(canOffer, string.Join("\n\n", notes));
    }
}
