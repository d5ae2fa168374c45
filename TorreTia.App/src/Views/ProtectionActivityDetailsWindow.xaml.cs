/*
 * Shows a read-only summary of one protection activity entry and, when one exists, its captured
 * evidence case. The event's own fields, such as time, channel, nick and action, are filled first.
 * A null evidence case fills the remaining fields with explanatory placeholders and returns early.
 * Otherwise the context lines are joined into one text block, and FriendlyAction turns the stored
 * action code into a readable label.
 */
using System;
using System.Text;
using System.Windows;
using TorreTia.App.Services;

namespace TorreTia.App.Views
{
    public partial class ProtectionActivityDetailsWindow : Window
    {
        public ProtectionActivityDetailsWindow(ProtectionEvent evt, ProtectionEvidenceCase evidence)
        {
            InitializeComponent();
            WindowPlacementService.Attach(this, "ProtectionActivityDetails");
            // "F" is the full date and long time pattern of the current culture.
            TimeText.Text = evt.Timestamp.ToLocalTime().ToString("F");
            NetworkText.Text = evt.Network;
            ChannelText.Text = evt.Channel;
            CategoryText.Text = evt.Category;
            NickText.Text = evt.Nick;
            // A "Simulation:" prefix, matched without regard to case, marks the entry as simulated
            // rather than enforced.
            ModeText.Text = evt.ActionType.StartsWith("Simulation:", StringComparison.OrdinalIgnoreCase) ? "Simulated" : "Enforced";
            ActionText.Text = FriendlyAction(evt.ActionType);
            if (evidence is null)
            {
                HostText.Text = "Not available";
                TriggerText.Text = "No detailed Protection Evidence case was found for this older activity entry.";
                ContextText.Text = "No channel snippet is available for this entry.";
                EvidenceNoteText.Text = "Detailed evidence is captured for newer Channel Protection actions and is retained according to your Local Data settings.";
                return;
            }
            HostText.Text = string.IsNullOrWhiteSpace(evidence.Host) ? "Not known" : evidence.Host;
            TriggerText.Text = string.IsNullOrWhiteSpace(evidence.TriggerText) ? "No specific trigger text was recorded." : evidence.TriggerText;
            var context = new StringBuilder();
            foreach (var line in evidence.Context)
            {
                context.Append(line.Timestamp.ToLocalTime().ToString("HH:mm:ss"));
                // Each line reads time, optional sender in angle brackets, then text, e.g.
                // "14:03:07 <sender> hello"; a blank sender drops the bracketed part.
                if (!string.IsNullOrWhiteSpace(line.Sender)) context.Append(" <").Append(line.Sender).Append('>');
                context.Append(' ').AppendLine(line.Text);
            }
            // TrimEnd removes the newline AppendLine leaves after the last line; an empty evidence
            // context gets a placeholder instead.
            ContextText.Text = context.Length == 0 ? "No nearby channel lines were captured." : context.ToString().TrimEnd();
            EvidenceNoteText.Text = $"Evidence captured {evidence.Timestamp.ToLocalTime().ToString("F")}. The snippet contains only recent local channel context available to TorreTia at that time.";
        }

        private static string FriendlyAction(string actionType)
        {
            var simulation = actionType.StartsWith("Simulation:", StringComparison.OrdinalIgnoreCase);
            // The range slice removes the prefix by its length, so "Simulation:OperKill" becomes
            // "OperKill", which maps to "IRCop KILL".
            var core = simulation ? actionType["Simulation:".Length..] : actionType;
            // Labels match only the exact case shown; an unknown code is returned as the bare
            // code, without any Simulation: prefix.
            return core switch
            {
                "BanKickNormal" => "Ban + kick (ident + host)",
                "BanKickSite" => "Ban + kick (exact host)",
                "BanKickDomain" => "Ban + kick (host domain)",
                "CloneBan" => "Clone ban (exact host)",
                "PermanentBan" => "PERMANENT ban + kick",
                "OperKill" => "IRCop KILL",
                "OperKLine" => "IRCop K-LINE",
                "OperGLine" => "IRCop G-LINE",
                "OperKLineKill" => "IRCop K-LINE + KILL",
                "OperGLineKill" => "IRCop G-LINE + KILL",
                "FilterKickAllClones" => "Kick all clones",
                "WarnPrivately" => "Private warning",
                "WarnInChannel" => "Channel warning",
                "WarnYourself" => "Local warning",
                "WarnOpsOpNotice" => "Oper warning",
                "WarnViaMsg" => "Message warning",
                "ChannelLimit" => "Channel limit",
                "DeopUnrecognized" => "Deop unrecognised",
                "BanEnforcement" => "Ban enforcement",
                "PermanentBlocklist" => "Permanent blocklist",
                "RemoveBroadBan" => "Remove broad ban",
                _ => core
            };
        }
    }
}
