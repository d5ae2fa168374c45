/*
 * Shows an incoming DCC chat offer and reports the user's answer at most once, through Accepted or
 * Declined. Closing the window without clicking either button counts as a decline.
 */
namespace TorreTia.App.Views;

using System.Windows;
using System.Windows.Controls;
using TorreTia.Core;
using TorreTia.App.ViewModels;
using TorreTia.App.Services;


public partial class DccChatOfferWindow : Window
{
    /// <summary>
    /// Set by whichever button is clicked first, so a later click or the window closing cannot
    /// raise a second event.
    /// </summary>
    private bool _decided;

    public event Action? Accepted;
    public event Action? Declined;

    public DccChatOfferWindow(DccChatOffer offer)
    {
        InitializeComponent();
        WindowPlacementService.Attach(this, "DccChatOffer");
        Title = "Incoming DCC Chat - " + offer.PeerNick;
        SummaryText.Text = offer.PeerNick + " wants to start a direct chat with you.";
        Closed += (_, _) =>
        {
            if (!_decided) EventReliability.Raise(Declined, "DCC chat window-close decline subscriber");
            // Clearing both events after close drops the subscriber references, so neither event
            // can be raised again from this window.
            Accepted = null; Declined = null;
        };
    }

    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        if (_decided) return;
        _decided = true;
        EventReliability.Raise(Accepted, "DCC chat accepted subscriber");
        Close();
    }

    private void Decline_Click(object sender, RoutedEventArgs e)
    {
        if (_decided) return;
        _decided = true;
        EventReliability.Raise(Declined, "DCC chat declined subscriber");
        Close();
    }
}
