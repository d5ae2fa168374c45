using System.Threading.Tasks;
using TorreTia.App.ViewModels;
using TorreTia.Core;

namespace TorreTia.App.Views
{
    public partial class MainWindow
    {
        /// <summary>
        /// Accepts an incoming DCC CHAT offer: connects to the address it names and opens the chat
        /// window, which shows the connection's progress and failure. An offer from an IRC session
        /// that has since ended is refused, as the outgoing path refuses to send on one.
        /// </summary>
        private async Task AcceptDccChatOfferAsync(NetworkViewModel net, DccChatOffer offer, long generation)
        {
            if (!net.IsLiveSessionCurrent(generation))
            {
                net.ServerBuffer.AddLine(MessageKind.System, "",
                    "*** DCC CHAT from " + offer.PeerNick + " was not accepted because the IRC connection that delivered the offer has ended. Ask them to offer the chat again.");
                return;
            }
            var session = DccChatSession.Connect(offer);
            var chatWindow = new DccChatWindow(session, net.Client.CurrentNick) { Owner = this };
            chatWindow.Show();
            // Failures arrive through the session's Failed event, which the chat window shows.
            await session.WaitForConnectionAsync();
        }
    }
}
