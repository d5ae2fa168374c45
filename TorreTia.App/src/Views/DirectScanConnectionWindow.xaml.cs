/*
 * Collects and validates the settings for a temporary direct IRC connection used by the join scan,
 * and hands them back as an immutable record. The constructor fills each field from the profile's
 * saved direct-scan values or from fixed defaults. Connect_Click checks the fields in a fixed
 * order and stops at the first problem, showing a message and focusing that box. Result is
 * assigned and the dialog closed with a true result only when every check passes.
 */
using System.Linq;
using System.Windows;
using TorreTia.App.Services;
using TorreTia.Core;

namespace TorreTia.App.Views;

public sealed record DirectScanConnectionSettings(
    string Host,
    int Port,
    bool UseTls,
    string Nickname,
    string Username,
    string RealName,
    string ServerPassword,
    string NickServAccount,
    string NickServPassword,
    bool SaveSettings);

/// <summary>
/// Dialog for a complete temporary IRC connection used only by the join scan.
/// </summary>
public partial class DirectScanConnectionWindow : Window
{
    /// <summary>
    /// Stays unassigned until Connect_Click passes validation, so after a cancelled dialog it is
    /// null despite the non-nullable type.
    /// </summary>
    public DirectScanConnectionSettings Result { get; private set; } = null!;

    public DirectScanConnectionWindow(ServerProfile profile, string generatedNick)
    {
        InitializeComponent();
        WindowPlacementService.Attach(this, "DirectScanConnection");

        // Saved values are used only when the profile is marked configured and has a non-blank
        // host; otherwise every field below takes its default, even if other saved fields are
        // filled.
        bool saved = profile.JoinScanDirectConfigured &&
            !string.IsNullOrWhiteSpace(profile.JoinScanDirectHost);

        HostBox.Text = saved ? profile.JoinScanDirectHost : "";
        PortBox.Text = (saved ? profile.JoinScanDirectPort : 6697)
            .ToString(System.Globalization.CultureInfo.InvariantCulture);
        TlsBox.IsChecked = saved ? profile.JoinScanDirectUseTls : true;
        // Nick, username and real name fall back field by field when the saved value is blank, so
        // a saved profile with no nickname still gets the generated one.
        NickBox.Text = saved && !string.IsNullOrWhiteSpace(profile.JoinScanDirectNickname)
            ? profile.JoinScanDirectNickname
            : generatedNick;
        UsernameBox.Text = saved && !string.IsNullOrWhiteSpace(profile.JoinScanDirectUsername)
            ? profile.JoinScanDirectUsername
            : "mossscan";
        RealNameBox.Text = saved && !string.IsNullOrWhiteSpace(profile.JoinScanDirectRealName)
            ? profile.JoinScanDirectRealName
            : "TorreTia join-message scan";
        ServerPasswordBox.Password = saved ? profile.JoinScanDirectServerPassword : "";
        NickServAccountBox.Text = saved ? profile.JoinScanDirectNickServAccount : "";
        NickServPasswordBox.Password = saved ? profile.JoinScanDirectNickServPassword : "";
        SaveSettingsBox.IsChecked = saved;
        SavedStatusText.Text = saved
            ? $"Saved direct scan connection: {profile.JoinScanDirectHost}:{profile.JoinScanDirectPort} ({(profile.JoinScanDirectUseTls ? "TLS" : "plain TCP")}). You can run it as-is or edit any field below."
            : "No direct scan server is configured yet. Enter the IRC network's direct server details below; do not enter the ZNC/BNC address.";
    }

    private void Connect_Click(object sender, RoutedEventArgs e)
    {
        ValidationText.Text = "";

        string host = HostBox.Text.Trim();
        if (host.Length == 0)
        {
            ValidationText.Text = "Enter the IRC network's direct server hostname.";
            HostBox.Focus();
            return;
        }

        // Rejects non-numbers and out-of-range ports: "0" or "70000" fail, "6697" passes.
        if (!int.TryParse(PortBox.Text.Trim(), out int port) || port is < 1 or > 65535)
        {
            ValidationText.Text = "Enter a valid port from 1 to 65535.";
            PortBox.Focus();
            return;
        }

        string nickname = NickBox.Text.Trim();
        if (!IsReasonableNick(nickname))
        {
            ValidationText.Text = "Enter a normal IRC nickname without spaces, commas, colons, #, or &.";
            NickBox.Focus();
            return;
        }

        string username = UsernameBox.Text.Trim();
        if (username.Length == 0 || username.Any(char.IsWhiteSpace))
        {
            ValidationText.Text = "Enter a non-empty username/ident without spaces.";
            UsernameBox.Focus();
            return;
        }

        string realName = RealNameBox.Text.Trim();
        if (realName.Length == 0)
            realName = "TorreTia join-message scan";

        string nickServAccount = NickServAccountBox.Text.Trim();
        string nickServPassword = NickServPasswordBox.Password;
        // The two blank tests differ when exactly one of account and password was given, and focus
        // goes to the empty one. The password is not trimmed, so it keeps any surrounding spaces.
        if (string.IsNullOrWhiteSpace(nickServAccount) != string.IsNullOrWhiteSpace(nickServPassword))
        {
            ValidationText.Text = "Enter both the NickServ account and password, or leave both blank.";
            if (string.IsNullOrWhiteSpace(nickServAccount))
                NickServAccountBox.Focus();
            else
                NickServPasswordBox.Focus();
            return;
        }

        // The server password is passed untrimmed and may be empty; the TLS and save flags are
        // true only when their boxes are checked, not when indeterminate.
        Result = new DirectScanConnectionSettings(
            Host: host,
            Port: port,
            UseTls: TlsBox.IsChecked == true,
            Nickname: nickname,
            Username: username,
            RealName: realName,
            ServerPassword: ServerPasswordBox.Password,
            NickServAccount: nickServAccount,
            NickServPassword: nickServPassword,
            SaveSettings: SaveSettingsBox.IsChecked == true);
        // Setting DialogResult closes the modal dialog and makes ShowDialog return true.
        DialogResult = true;
    }

    private static bool IsReasonableNick(string nick)
    {
        // Accepts 1 to 30 characters, each printable ASCII from '!' to '~' except , : # and &. For
        // example "Scanner_1" passes, while "scan bot" fails on the space and "#scan" fails on the
        // #.
        if (string.IsNullOrWhiteSpace(nick) || nick.Length > 30) return false;
        return nick.All(ch =>
            !char.IsWhiteSpace(ch) &&
            ch is not (',' or ':' or '#' or '&') &&
            ch is >= '!' and <= '~');
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
