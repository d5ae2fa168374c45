/*
 * Shows a read-only summary of one chat line. The constructor fills each text block once from the
 * buffer and the line, converting the timestamp to the configured time zone and stripping mIRC
 * formatting from the text. The copy button builds a labelled plain-text report from the displayed
 * texts. If copying throws, the error is logged and reported both in the status text and in a
 * warning box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;

namespace TorreTia.App.Views;

public partial class MessageDetailsWindow : Window
{
    public MessageDetailsWindow(BufferViewModel buffer, MessageLine line)
    {
        InitializeComponent();
        WindowPlacementService.Attach(this, "MessageDetails");

        // The timestamp is converted to the zone from AppSettings before formatting, and "zzz"
        // appends that zone's offset, such as "+02:00".
        TimeText.Text = TimeZoneInfo.ConvertTime(line.Timestamp, AppSettings.Instance.EffectiveTimeZone).ToString("dddd, d MMMM yyyy HH:mm:ss zzz");
        NetworkText.Text = buffer.Network.Profile.Name;
        BufferText.Text = buffer.Name;
        TypeText.Text = line.Kind.ToString();
        SenderText.Text = string.IsNullOrWhiteSpace(line.Sender) ? "—" : line.Sender;
        HostText.Text = BuildHost(line);
        AccountText.Text = string.IsNullOrWhiteSpace(line.SenderAccount) ? "—" : line.SenderAccount;
        StateText.Text = BuildState(line);
        MessageText.Text = MircTextFormatter.StripFormatting(line.Text);
    }

    /// <summary>
    /// Both parts are trimmed first. Ident "u" with host "h" gives "u@h". If only one is present,
    /// it is shown alone. If both are null or whitespace, an em dash is shown, the same placeholder
    /// used for sender and account.
    /// </summary>
    private static string BuildHost(MessageLine line)
    {
        var ident = line.SenderIdent?.Trim() ?? string.Empty;
        var host = line.SenderHost?.Trim() ?? string.Empty;
        return ident.Length > 0 && host.Length > 0
            ? $"{ident}@{host}"
            : ident.Length > 0 ? ident : host.Length > 0 ? host : "—";
    }

    /// <summary>
    /// Each flag that is set adds one phrase, in this fixed order, and the phrases are joined with
    /// " · ". A rank symbol of '@' gives "channel prefix @". When no flag is set, the fallback
    /// sentence is returned instead of an empty string.
    /// </summary>
    private static string BuildState(MessageLine line)
    {
        var items = new List<string>();
        if (line.SenderRankSymbol is char symbol)
            items.Add($"channel prefix {symbol}");
        if (line.SenderWasAway)
            items.Add("away when observed");
        if (line.SenderWasWatched)
            items.Add("Nick Watch enabled");
        if (line.IsHistorical)
            items.Add("loaded from history");
        if (line.IsUnreadBoundary)
            items.Add("first message in unread cycle");
        return items.Count > 0 ? string.Join(" · ", items) : "No additional local state captured";
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // The report reads the on-screen texts rather than the line, so the copy matches the
        // window exactly, including the "—" placeholders and the stripped message text.
        var text = $"Time: {TimeText.Text}\nNetwork: {NetworkText.Text}\nConversation: {BufferText.Text}\nType: {TypeText.Text}\nSender: {SenderText.Text}\nIdent/Host: {HostText.Text}\nAccount: {AccountText.Text}\nState: {StateText.Text}\n\n{MessageText.Text}";
        try
        {
            ClipboardReliability.SetText(text);
            StatusText.Text = "Message details copied.";
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Message Details copy", ex);
            StatusText.Text = "Could not copy message details.";
            MessageBox.Show(this, "TorreTia couldn't copy the message details.\n\n" + ex.Message,
                "Message Details", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
