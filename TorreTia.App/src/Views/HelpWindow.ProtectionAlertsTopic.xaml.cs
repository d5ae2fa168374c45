/*
 * Fills the help window's content panel with one topic: a title, then three
 * subheading-and-paragraph pairs saying that simulated protection lines and advisories are
 * information to review before acting, and how to tune rules that catch legitimate users.
 */
using System.Windows;
using System.Windows.Controls;
using Forms = System.Windows.Forms;
using WindowsClipboard = System.Windows.Clipboard;

namespace TorreTia.App.Views;

public partial class HelpWindow : Window
{
    // === COMPREHENSIVE HELP CONTENT ===
    private void BuildReviewingProtectionAlertsBeforeActingHelp()
    {
        // Children are appended in call order, so this sequence is the on-screen reading order,
        // and each subheading must stay directly before its paragraph.
        ContentPanel.Children.Add(TopicTitle("Reviewing Protection Alerts Before Acting"));
        ContentPanel.Children.Add(Sub("Simulation is information"));
        ContentPanel.Children.Add(Body("A [SIMULATION] protection line tells you what the current rule would have done. It does not mean TorreTia actually applied the punishment."));
        ContentPanel.Children.Add(Sub("Advisories are not verdicts"));
        ContentPanel.Children.Add(Body("Repeat Offender Intelligence, suspicious-nickname scores and similar notices are decision support. Check the stated confidence/match basis and review the underlying messages, identity details and earlier evidence."));
        ContentPanel.Children.Add(Sub("Tune false positives"));
        ContentPanel.Children.Add(Body("If a legitimate user repeatedly triggers a rule, use Protection Evidence and the rule's Test controls to find which condition matched. Adjust the rule, threshold or trusted-user exception rather than ignoring the warning without understanding it."));
    }
}
