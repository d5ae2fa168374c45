/*
 * Shows an incoming DCC file offer, lets the user choose where to save it, and reports the outcome
 * at most once. The outcome is raised through Accepted with the chosen path or through Declined,
 * and closing the window without a choice counts as a decline. The quarantine checkbox follows
 * AppSettings' DccSecurityProfile. For passive requests, the window also shows fields for the IP
 * address and port to advertise, which callers read through PassiveAdvertisedIp and PassivePort.
 * Accept does nothing until DccNetworkDiagnostics approves those values.
 */
namespace TorreTia.App.Views;

using System.Linq;
using System.IO;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using TorreTia.Core;
using TorreTia.App.ViewModels;
using TorreTia.App.Services;


public partial class DccOfferWindow : Window
{
    public event Action<string>? Accepted;   // raised with the chosen save path
    public event Action? Declined;

    private readonly DccOffer _offer;
    private bool _decided;

    public bool QuarantineEnabled => QuarantineCheck.IsChecked == true;
    public string PassiveAdvertisedIp => PassiveIpBox.Text.Trim();
    /// <summary>
    /// Parses the untrimmed text with no range check; non-numeric text gives -1.
    /// </summary>
    public int PassivePort => int.TryParse(PassivePortBox.Text, out var port) ? port : -1;

    public DccOfferWindow(DccOffer offer)
    {
        InitializeComponent();
        WindowPlacementService.Attach(this, "DccOffer");
        _offer = offer;
        var profile = AppSettings.Instance.DccSecurityProfile;
        // Any profile other than Standard or Maximum, including an unknown value, is described as
        // Protected.
        SecurityProfileText.Text = profile switch
        {
            "Standard" => "Security profile: Standard. Quarantine is optional; manually inspect received files before opening.",
            "Maximum" => "Security profile: Maximum. Quarantine is mandatory; files require manual release from Security Centre.",
            _ => "Security profile: Protected. Quarantine is enabled; files require manual release from Security Centre."
        };
        // For every non-Standard profile, quarantine is forced on and locked. In Standard it
        // starts unchecked and can be changed.
        QuarantineCheck.IsChecked = profile != "Standard";
        QuarantineCheck.IsEnabled = profile == "Standard";
        Title = "Incoming File - " + offer.PeerNick;
        SummaryText.Text = $"{offer.PeerNick} wants to send you:\n" +
            $"{offer.FileName} ({NetworkViewModel.FormatFileSize(offer.FileSize)})";
        if (offer.IsPassiveRequest)
        {
            PassiveSetup.Visibility = Visibility.Visible;
            PassiveIpBox.Text = DccSendSession.GetSuggestedLocalIPv4();
        }
        Closed += (_, _) =>
        {
            if (!_decided) EventReliability.Raise(Declined, "DCC offer window-close decline subscriber");
            Accepted = null; Declined = null;
        };
    }

    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        if (_offer.IsPassiveRequest)
        {
            // The passive IP address and raw port text are checked before the save dialog opens,
            // so an invalid setup keeps the offer window open.
            var diagnostic = DccNetworkDiagnostics.Inspect(PassiveAdvertisedIp, PassivePortBox.Text);
            if (!diagnostic.CanOffer)
            {
                MessageBox.Show(this, diagnostic.Details, "Passive DCC configuration",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        var dialog = new SaveFileDialog
        {
            FileName = _offer.FileName,
            InitialDirectory = Directory.Exists(AppSettings.Instance.DownloadFolder)
                ? AppSettings.Instance.DownloadFolder
                : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        };
        // Cancelling the save dialog leaves the offer undecided and the window open.
        if (dialog.ShowDialog(this) != true) return;

        // The decision is recorded only after a save path has been chosen, and this check keeps
        // Accepted to a single raise.
        if (_decided) return;
        _decided = true;
        EventReliability.Raise(Accepted, dialog.FileName, "DCC offer accepted subscriber");
        Close();
    }

    private void Decline_Click(object sender, RoutedEventArgs e)
    {
        if (_decided) return;
        _decided = true;
        EventReliability.Raise(Declined, "DCC offer declined subscriber");
        Close();
    }
}
