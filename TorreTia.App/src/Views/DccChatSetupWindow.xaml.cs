/*
 * Collects the IPv4 address and port to advertise for an outgoing DCC chat, prefilling the address
 * from DccSendSession's suggestion. When Start is clicked, both values are checked, the user is
 * warned about non-public addresses, and the values are stored in AdvertisedIPv4 and ListeningPort
 * before the dialog closes with a true result. Callers should read the two properties only after
 * ShowDialog returns true. Otherwise they keep their defaults of 0 and the empty string.
 */
namespace TorreTia.App.Views;

using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using TorreTia.Core;

public partial class DccChatSetupWindow : Window
{
    public int ListeningPort { get; private set; }
    public string AdvertisedIPv4 { get; private set; } = "";

    public DccChatSetupWindow(string peerNick)
    {
        InitializeComponent();
        Title = "DCC Chat to " + peerNick;
        SummaryText.Text = "Start a direct DCC Chat with " + peerNick + ".";
        IpBox.Text = DccSendSession.GetSuggestedLocalIPv4();
    }

    private void Start_Click(object sender, RoutedEventArgs e)
    {
        if (!IPAddress.TryParse(IpBox.Text.Trim(), out var address) ||
            address.AddressFamily != AddressFamily.InterNetwork ||
            address.Equals(IPAddress.Any) ||
            address.Equals(IPAddress.Broadcast))
        {
            MessageBox.Show(this,
                "Enter a valid IPv4 address, not 0.0.0.0 or a broadcast address.",
                "DCC CHAT", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Port 0 passes this check; only values outside 0 to 65535 or non-numeric text are
        // refused.
        if (!int.TryParse(PortBox.Text.Trim(), out var port) || port is < 0 or > 65535)
        {
            MessageBox.Show(this,
                "Enter a listening port between 0 and 65535.",
                "DCC CHAT", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var octets = address.GetAddressBytes();
        var isPrivateLike =
            octets[0] == 10 ||
            octets[0] == 127 ||
            (octets[0] == 172 && octets[1] is >= 16 and <= 31) ||
            (octets[0] == 192 && octets[1] == 168) ||
            (octets[0] == 169 && octets[1] == 254) ||
            (octets[0] == 100 && octets[1] is >= 64 and <= 127);
        if (isPrivateLike)
        {
            var result = MessageBox.Show(this,
                "This appears to be a private, loopback or shared IPv4 address. Users outside your local network generally cannot connect to it. Continue anyway?",
                "DCC CHAT Address Warning",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            // Answering No leaves the dialog open and the properties unchanged, so the user can
            // edit the address.
            if (result != MessageBoxResult.Yes) return;
        }

        AdvertisedIPv4 = address.ToString();
        ListeningPort = port;
        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }
}
