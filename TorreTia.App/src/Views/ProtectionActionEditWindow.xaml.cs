/*
 * Edits a single protection action in a modal dialog: the main action, an optional follow-up
 * action, and their message, repeat count and durations. The constructor filters the action menu
 * by whether the active connection is opered, loads the rule's saved values into the controls and
 * records a baseline snapshot of them. UpdateConditionalFields shows only the inputs that the
 * selected actions use. Ok_Click validates every relevant field and then writes the values back
 * into Result, which is the same object that was passed in. Cancel and window closing compare the
 * current snapshot with the baseline and ask before discarding edits.
 */
using System;
using System.Linq;
using System.Windows;
using TorreTia.App.Models;
using TorreTia.App.Services;

namespace TorreTia.App.Views
{
    public partial class ProtectionActionEditWindow : Window
    {
        /// <summary>
        /// Set just before Ok_Click or Cancel_Click calls Close, so Window_Closing lets the window
        /// close without a second discard prompt. Cancel has already asked, and OK has saved.
        /// </summary>
        private bool _allowClose;
        // The label on the left is what the channel sees / what it means out loud,
        // distinct from the raw mode chars.
        private static readonly (ProtectionActionType Type, string Label)[] AllActionTypes = new[]
        {
            (ProtectionActionType.Custom, "(custom)"),
            (ProtectionActionType.BanKickNormal, "ban + kick (ident + host)"),
            (ProtectionActionType.BanKickSite, "ban + kick (exact host)"),
            (ProtectionActionType.BanKickDomain, "ban + kick (host domain)"),
            (ProtectionActionType.CloneBan, "clone ban (exact host + matching users)"),
            (ProtectionActionType.Deop, "deop"),
            (ProtectionActionType.FilterKickAllClones, "kick all matching clones"),
            (ProtectionActionType.Kick, "kick"),
            (ProtectionActionType.TempBan, "temporary ban + kick"),
            (ProtectionActionType.PermanentBan, "PERMANENT ban + kick"),

            (ProtectionActionType.OperKill, "IRCop: KILL user"),
            (ProtectionActionType.OperKLine, "IRCop: K-LINE host (this server)"),
            (ProtectionActionType.OperGLine, "IRCop: G-LINE host (network-wide)"),
            (ProtectionActionType.OperKLineKill, "IRCop: K-LINE host + KILL user"),
            (ProtectionActionType.OperGLineKill, "IRCop: G-LINE host + KILL user"),
            (ProtectionActionType.WarnPrivately, "warn privately"),
            (ProtectionActionType.WarnInChannel, "warn in channel"),
            (ProtectionActionType.WarnYourself, "warn yourself"),
            (ProtectionActionType.WarnOpsOpNotice, "warn ops (opnotice)"),
            (ProtectionActionType.WarnViaMsg, "warn via msg"),
        };
        /// <summary>
        /// The per-dialog subset of AllActionTypes that is actually shown. ActionTypeCombo's
        /// SelectedIndex indexes this array, not AllActionTypes, so the same index can mean
        /// different actions in different dialog instances.
        /// </summary>
        private readonly (ProtectionActionType Type, string Label)[] _actionTypes;

        /// <summary>
        /// ActionTypeCombo and SecondActionCombo are bound to labels only, so the position in this
        /// array is the only link from a selected index back to a type. Index 0 must stay (none),
        /// because the constructor falls back to index 0.
        /// </summary>
        internal static readonly (ProtectionSecondActionType Type, string Label)[] SecondActionTypes = new[]
        {
            (ProtectionSecondActionType.None, "(none)"),
            (ProtectionSecondActionType.SetModeInvite, "set mode +i"),
            (ProtectionSecondActionType.SetModeModerated, "set mode +m"),
            (ProtectionSecondActionType.SetModeInviteModerated, "set mode +mi"),
            (ProtectionSecondActionType.SetModeRegistered, "set mode +R"),
            (ProtectionSecondActionType.SetModeRegisteredModerated, "set mode +Rm"),
            (ProtectionSecondActionType.WarnPrivately, "warn privately"),
            (ProtectionSecondActionType.WarnInChannel, "warn in channel"),
            (ProtectionSecondActionType.WarnYourself, "warn yourself"),
            (ProtectionSecondActionType.WarnOpsOpNotice, "warn ops (opnotice)"),
            (ProtectionSecondActionType.WarnViaMsg, "warn via msg")
        };

        // Whether an action type is one of the automatic IRC-operator actions (KILL /
        // K-LINE / G-LINE, possibly combined with a KILL). These labels start with "IRCop:".
        internal static bool IsIrcOperAction(ProtectionActionType type) => type switch
        {
            ProtectionActionType.OperKill or ProtectionActionType.OperKLine or ProtectionActionType.OperGLine or ProtectionActionType.OperKLineKill or ProtectionActionType.OperGLineKill => true,
            _ => false
        };

        // Whether these actions can currently be offered: only while IRC operator
        // commands are enabled and TorreTia itself is opered (+o) on the active connection.
        internal static bool CanOfferIrcOperActions()
        {
            // Each check short-circuits. A missing application, main window, view model, active
            // buffer or client makes the whole chain null, and `== true` turns that null into
            // false rather than throwing.
            if (!AppSettings.Instance.IrcOpCommandsEnabled) return false;
            var vm = System.Windows.Application.Current?.MainWindow?.DataContext as ViewModels.MainViewModel;
            return vm?.ActiveBuffer?.Network.Client.IsOper == true;
        }

        // A short plain-English description for each action that says what it WILL DO
        // to the channel, on which kind of object, and what it does NOT do -- so a
        // channel operator never has to guess (the UI must never imply that a
        // channel-only action touches TorreTia's global Permanent Ban List).
        private static string DescribeAction(ProtectionActionType type) => type switch
        {
            ProtectionActionType.Custom =>
                "Runs the raw IRC command/template you enter below. Use this only when the built-in actions do not cover what you need.",

            ProtectionActionType.BanKickNormal =>
                "CHANNEL ONLY. Sets *!ident@host in the current channel, then kicks the offender. This is the narrowest built-in ban because another ident on the same host does not match. It does NOT add anything to TorreTia's Permanent Ban List.",

            ProtectionActionType.BanKickSite =>
                "CHANNEL ONLY. Sets *!*@exact-host in the current channel, then kicks the offender. Every ident using that exact host matches this channel ban. It does NOT add the host to TorreTia's Permanent Ban List.",

            ProtectionActionType.BanKickDomain =>
                "CHANNEL ONLY — BROAD MATCH. Sets a *!*@*.domain-style ban, then kicks the offender. This can affect unrelated people using the same ISP, VPN, bouncer or organisation domain. TorreTia keeps the extra registrable-looking label for common country suffixes such as com.au/co.uk so it will not widen the mask to *.com.au or *.co.uk. It does NOT add anything to TorreTia's Permanent Ban List.",

            ProtectionActionType.CloneBan =>
                "CHANNEL ONLY. Bans the offender's exact host and kicks all eligible users currently sharing that host. Intended for Clone Protection. It does NOT add the host to TorreTia's Permanent Ban List.",

            ProtectionActionType.Deop =>
                "Removes channel operator status (-o) from the offender. It does not kick or ban them.",

            ProtectionActionType.FilterKickAllClones =>
                "Kicks all eligible users currently sharing the offender's host, but does not set a channel ban and does not change the Permanent Ban List.",

            ProtectionActionType.Kick =>
                "Kicks only the offender from the current channel. They can rejoin immediately unless another ban or protection rule stops them.",

            ProtectionActionType.TempBan =>
                "CHANNEL ONLY. Bans *!*@exact-host and kicks the offender, then automatically removes that channel ban after the duration below. Overlapping TorreTia temporary bans are lease-tracked so an older timer cannot remove a newer temporary ban early. If the exact ban is already known to exist before this action, TorreTia leaves that pre-existing ban alone. It does NOT add the host to TorreTia's Permanent Ban List.",

            ProtectionActionType.PermanentBan =>
                "PERMANENT TORRETIA BLOCK. Bans *!*@exact-host and kicks the offender, AND adds that host to TorreTia's global Permanent Ban List. TorreTia will ban/kick that host again on future joins wherever permanent-ban enforcement applies. Use this only when you deliberately want a lasting block.",

            ProtectionActionType.OperKill =>
                "IRC OPERATOR ONLY. Sends KILL for the offender, disconnecting them from the IRC network. They can reconnect immediately unless a separate server/network ban also applies. This action runs only while you are currently opered (+o).",

            ProtectionActionType.OperKLine =>
                "IRC OPERATOR ONLY. Adds a server-local K-LINE for the offender's host using *@host using the duration below. This action runs only while you are currently opered (+o). K-LINE argument syntax varies between IRCds; TorreTia uses the common modern duration/mask/reason form.",

            ProtectionActionType.OperGLine =>
                "IRC OPERATOR ONLY. Adds a network-wide G-LINE for the offender's host using *@host using the duration below. This action runs only while you are currently opered (+o) and the IRCd supports G-LINE. Syntax varies between IRCds; TorreTia uses the common modern duration/mask/reason form.",

            ProtectionActionType.OperKLineKill =>
                "IRC OPERATOR ONLY. Adds the server-local K-LINE first, waits for that send to succeed, then KILLs the same user only if they are still connected with the same identity. This avoids disconnecting first and losing the chance to place the ban.",

            ProtectionActionType.OperGLineKill =>
                "IRC OPERATOR ONLY. Adds the network-wide G-LINE first, waits for that send to succeed, then KILLs the same user only if they are still connected with the same identity. Use carefully: the G-LINE applies across the network.",

            ProtectionActionType.WarnPrivately =>
                "Sends the protection warning privately to the offender without kicking or banning them.",

            ProtectionActionType.WarnInChannel =>
                "Posts the protection warning in the current channel without kicking or banning the offender.",

            ProtectionActionType.WarnYourself =>
                "Shows the warning only to you inside TorreTia. Nothing is sent to IRC.",

            ProtectionActionType.WarnOpsOpNotice =>
                "Sends an operator-targeted channel notice (for example @#channel) so channel operators can see the warning where the IRC server supports it.",

            ProtectionActionType.WarnViaMsg =>
                "Sends the warning to the offender using a private IRC message.",

            ProtectionActionType.BanKickChannel =>
                "Legacy saved action. It behaves like 'ban + kick (exact host)': a channel-only *!*@exact-host ban and kick. It does NOT add the host to TorreTia's Permanent Ban List.",

            _ => "Performs the selected protection action."
        };

        /// <summary>
        /// The follow-up counterpart of DescribeAction. UpdateConditionalFields uses its text both
        /// for the description block and for the combo tooltip.
        /// </summary>
        private static string DescribeSecondAction(ProtectionSecondActionType type) => type switch
        {
            ProtectionSecondActionType.None =>
                "No second action. Only the primary action above will run.",

            ProtectionSecondActionType.SetModeInvite =>
                "After the primary action succeeds, temporarily sets channel mode +i (invite-only), then removes it after the configured duration. You must still have channel moderation privileges when this follow-up runs.",

            ProtectionSecondActionType.SetModeModerated =>
                "After the primary action succeeds, temporarily sets channel mode +m (moderated), then removes it after the configured duration. Overlapping TorreTia temporary modes are lease-tracked, and a +m that was already present before TorreTia's action is left alone. You must still have channel moderation privileges when this follow-up runs.",

            ProtectionSecondActionType.SetModeInviteModerated =>
                "After the primary action succeeds, temporarily sets +mi (invite-only and moderated), then removes those modes after the configured duration.",

            ProtectionSecondActionType.SetModeRegistered =>
                "After the primary action succeeds, temporarily sets +R (registered/identified users only) where the IRC network supports it.",

            ProtectionSecondActionType.SetModeRegisteredModerated =>
                "After the primary action succeeds, temporarily sets +Rm (registered users only plus moderated) where the IRC network supports it.",

            ProtectionSecondActionType.WarnPrivately =>
                "After the primary action succeeds, also sends the offender a private warning if they are still present.",

            ProtectionSecondActionType.WarnInChannel =>
                "After the primary action succeeds, also posts a warning in the current channel.",

            ProtectionSecondActionType.WarnYourself =>
                "After the primary action succeeds, also shows a local warning to you only; nothing extra is sent to IRC.",

            ProtectionSecondActionType.WarnOpsOpNotice =>
                "After the primary action succeeds, also sends an operator-targeted channel notice where supported.",

            ProtectionSecondActionType.WarnViaMsg =>
                "After the primary action succeeds, also sends the offender a private IRC message if they are still present.",

            _ => "Runs the selected second action after the primary action."
        };

        /// <summary>
        /// When an existing rule is passed in, this is that same reference. Ok_Click mutates it in
        /// place, and Cancel leaves it untouched.
        /// </summary>
        public ProtectionAction Result { get; private set; }

        // Signature of the dialog's editable fields as they were when this editor opened,
        // so the close/cancel guard notices unsaved edits.
        private string _initialSignature = "";

        /// <summary>
        /// defaultMessage is used only when existing is null and the new rule's Message is empty.
        /// </summary>
        public ProtectionActionEditWindow(ProtectionAction existing = null, string defaultMessage = "")
        {
            InitializeComponent();
            WindowPlacementService.Attach(this, "ProtectionActionEdit");
            var isNew = existing == null;
            // A new rule starts from a default-constructed ProtectionAction, so the boxes below
            // show its default durations and repeat count.
            Result = existing ?? new ProtectionAction();

            // Evaluated once, when the dialog opens. The menu is not rebuilt if oper status
            // changes while the dialog is open, which is why Ok_Click checks again.
            bool allowOperActions = CanOfferIrcOperActions();
            // Keep IRC-operator actions out of the menu entirely unless TorreTia is
            // opered -- but always keep the rule's current action selectable/visible so
            // a saved IRCop rule can still be opened and reviewed even after you've de-oped.
            _actionTypes = AllActionTypes
                .Where(a => !IsIrcOperAction(a.Type) || allowOperActions || (existing != null && a.Type == existing.Type))
                .ToArray();

            // Both combos receive plain label lists. The selected index is then mapped back
            // through _actionTypes or SecondActionTypes.
            ActionTypeCombo.ItemsSource = _actionTypes.Select(a => a.Label).ToList();
            SecondActionCombo.ItemsSource = SecondActionTypes.Select(a => a.Label).ToList();

            // BanKickChannel was retired from the dropdown, but an old rule can still
            // have it saved -- show it as the current "ban + kick (exact host)" so
            // reopening + saving that rule keeps its exact-host behaviour instead of
            // jumping to the first entry.
            var editableType = Result.Type == ProtectionActionType.BanKickChannel ? ProtectionActionType.BanKickSite : Result.Type;
            // Example: a saved OperKill rule opened while not opered still finds its entry,
            // because the filter above kept OperKill as the existing type. A saved BanKickChannel
            // is looked up as BanKickSite, since BanKickChannel has no entry in AllActionTypes.
            ActionTypeCombo.SelectedIndex = Array.FindIndex(_actionTypes, a => a.Type == editableType);
            // Kick is not an IRC-operator action, so it always passes the filter. This fallback
            // therefore always finds an index.
            if (ActionTypeCombo.SelectedIndex < 0)
            {
                // Fall back to "kick" if the rule's action isn't one we expose anymore.
                ActionTypeCombo.SelectedIndex = _actionTypes.ToList().FindIndex(a => a.Type == ProtectionActionType.Kick);
            }
            // An unknown saved second action falls back to index 0, (none), so the rule is shown
            // as having no follow-up.
            SecondActionCombo.SelectedIndex = Array.FindIndex(SecondActionTypes, a => a.Type == Result.SecondAction);
            if (SecondActionCombo.SelectedIndex < 0)
            {
                SecondActionCombo.SelectedIndex = 0;
            }

            CustomCommandBox.Text = Result.CustomCommand ?? "";
            // A brand-new rule's Message is still empty, so pre-fill the box with the
            // supplied default notice so it can be kept, edited or cleared deliberately
            // rather than sending a blank notice. An existing rule keeps its saved
            // Message untouched (even if the user has cleared it on purpose).
            MessageTextBox.Text = isNew && string.IsNullOrEmpty(Result.Message) ? defaultMessage : Result.Message;
            // All three duration boxes are filled, even the hidden ones. Switching the action type
            // then reveals the rule's stored value instead of a blank box.
            TempBanDurationBox.Text = Result.TempBanDurationSeconds.ToString();
            OperBanDurationBox.Text = Result.OperBanDurationMinutes.ToString();
            SecondActionDurationBox.Text = Result.SecondActionDurationSeconds.ToString();
            RepeatCountBox.Text = Result.RepeatCount.ToString();

            // Makes the visible fields and descriptions match the initial selections before the
            // dialog is shown.
            UpdateConditionalFields();
            // Taken after every control has been filled. A pre-filled default message therefore
            // counts as the baseline rather than as an unsaved edit.
            _initialSignature = CurrentSignature();
        }

        /// <summary>
        /// The fields are joined with the ASCII record separator, so adjacent values cannot run
        /// together. For example, "ab"+"c" and "a"+"bc" produce different signatures. The combos
        /// contribute their indices rather than their types.
        /// </summary>
        private string CurrentSignature() => string.Join("\x1e",
            ActionTypeCombo.SelectedIndex.ToString(),
            CustomCommandBox.Text,
            MessageTextBox.Text,
            RepeatCountBox.Text,
            SecondActionCombo.SelectedIndex.ToString(),
            SecondActionDurationBox.Text,
            TempBanDurationBox.Text,
            OperBanDurationBox.Text);

        /// <summary>
        /// Ordinal comparison against the baseline. Editing a field and then restoring its exact
        /// text counts as no change.
        /// </summary>
        private bool HasUnsavedChanges => !string.Equals(_initialSignature, CurrentSignature(), StringComparison.Ordinal);

        private void ActionTypeCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => UpdateConditionalFields();
        private void SecondActionCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => UpdateConditionalFields();

        private void UpdateConditionalFields()
        {
            // If nothing is selected, the description and field visibility fall back to Kick.
            var action = ActionTypeCombo.SelectedIndex >= 0 ? _actionTypes[ActionTypeCombo.SelectedIndex].Type : ProtectionActionType.Kick;
            var description = DescribeAction(action);
            ActionDescriptionText.Text = description;
            ActionTypeCombo.ToolTip = description;

            // Collapsing the custom box only hides it. Its text remains, and Ok_Click saves it
            // only when Custom is selected.
            var isCustom = action == ProtectionActionType.Custom;
            CustomCommandBox.Visibility = isCustom ? Visibility.Visible : Visibility.Collapsed;
            // Hide the hint as well, so it doesn't keep reserving its space after
            // switching back to a non-Custom action.
            CustomCommandHint.Visibility = isCustom ? Visibility.Visible : Visibility.Collapsed;

            var isTempBan = action == ProtectionActionType.TempBan;
            TempBanDurationLabel.Visibility = isTempBan ? Visibility.Visible : Visibility.Collapsed;
            TempBanDurationBox.Visibility = isTempBan ? Visibility.Visible : Visibility.Collapsed;

            // OperKill is excluded on purpose because a KILL takes no duration. This condition
            // matches the duration check and the write in Ok_Click.
            bool isIrcOper = action is ProtectionActionType.OperKLine or ProtectionActionType.OperGLine or ProtectionActionType.OperKLineKill or ProtectionActionType.OperGLineKill;
            OperBanDurationLabel.Visibility = isIrcOper ? Visibility.Visible : Visibility.Collapsed;
            OperBanDurationBox.Visibility = isIrcOper ? Visibility.Visible : Visibility.Collapsed;

            var secondAction = SecondActionCombo.SelectedIndex >= 0 ? SecondActionTypes[SecondActionCombo.SelectedIndex].Type : ProtectionSecondActionType.None;
            var secondDescription = DescribeSecondAction(secondAction);
            SecondActionDescriptionText.Text = secondDescription;
            SecondActionCombo.ToolTip = secondDescription;

            // Only the temporary mode-setting follow-ups have a duration. Warning follow-ups hide
            // the duration box.
            bool secondHasDuration = secondAction == ProtectionSecondActionType.SetModeInvite ||
                                     secondAction == ProtectionSecondActionType.SetModeModerated ||
                                     secondAction == ProtectionSecondActionType.SetModeInviteModerated ||
                                     secondAction == ProtectionSecondActionType.SetModeRegistered ||
                                     secondAction == ProtectionSecondActionType.SetModeRegisteredModerated;
            SecondActionDurationLabel.Visibility = secondHasDuration ? Visibility.Visible : Visibility.Collapsed;
            SecondActionDurationBox.Visibility = secondHasDuration ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Guards the array lookups below against a missing or out-of-range selection.
            if (ActionTypeCombo.SelectedIndex < 0 || ActionTypeCombo.SelectedIndex >= _actionTypes.Length)
            {
                MessageBox.Show(this, "Choose an action to perform.", "Check action", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (SecondActionCombo.SelectedIndex < 0 || SecondActionCombo.SelectedIndex >= SecondActionTypes.Length)
            {
                MessageBox.Show(this, "Choose a second action, or select (none).", "Check action", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Read before Result is modified, so Result.Type below still holds the rule's saved
            // type.
            var action = _actionTypes[ActionTypeCombo.SelectedIndex].Type;
            var secondAction = SecondActionTypes[SecondActionCombo.SelectedIndex].Type;

            // IRC-operator actions are only usable while TorreTia itself is opered (+o). A
            // rule that already HAS one (opened for review) can still be saved.
            if (IsIrcOperAction(action) && !CanOfferIrcOperActions() && !IsIrcOperAction(Result.Type))
            {
                MessageBox.Show(this, "This IRC operator action can only be added while the active IRC connection is currently opered (+o). Oper up, then reopen the action editor.", "IRC operator action", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (action == ProtectionActionType.Custom && string.IsNullOrWhiteSpace(CustomCommandBox.Text))
            {
                MessageBox.Show(this, "Enter the custom command to run.", "Check action", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Only Custom requires command text. Whitespace-only text counts as empty.
                CustomCommandBox.Focus();
                return;
            }

            // The text is trimmed before parsing, so surrounding spaces are accepted. Any value
            // outside 1 to 1000, or any non-integer, stops the save and selects the box.
            if (!int.TryParse(RepeatCountBox.Text.Trim(), out var repeatCount) || repeatCount < 1 || repeatCount > 1000)
            {
                MessageBox.Show(this, "Repeat count must be a whole number from 1 to 1000.", "Check action", MessageBoxButton.OK, MessageBoxImage.Warning);
                RepeatCountBox.Focus();
                RepeatCountBox.SelectAll();
                return;
            }

            // Checked only for TempBan. A hidden, invalid temp-ban box does not block saving other
            // action types.
            if (action == ProtectionActionType.TempBan)
            {
                // 1s..365 days.
                if (!int.TryParse(TempBanDurationBox.Text.Trim(), out var duration) || duration < 1 || duration > 31536000)
                {
                    MessageBox.Show(this, "Temporary ban duration must be a whole number from 1 to 31536000 seconds (365 days).", "Check action", MessageBoxButton.OK, MessageBoxImage.Warning);
                    TempBanDurationBox.Focus();
                    TempBanDurationBox.SelectAll();
                    return;
                }
            }

            if (action is ProtectionActionType.OperKLine or ProtectionActionType.OperGLine or ProtectionActionType.OperKLineKill or ProtectionActionType.OperGLineKill)
            {
                // 0..525600 minutes (365 days): 0 means permanent.
                if (!int.TryParse(OperBanDurationBox.Text.Trim(), out var duration) || duration < 0 || duration > 525600)
                {
                    MessageBox.Show(this, "IRCop ban duration must be a whole number from 0 to 525600 minutes. Use 0 for permanent.", "Check action", MessageBoxButton.OK, MessageBoxImage.Warning);
                    OperBanDurationBox.Focus();
                    OperBanDurationBox.SelectAll();
                    return;
                }
            }

            bool secondHasDuration = secondAction == ProtectionSecondActionType.SetModeInvite ||
                                     secondAction == ProtectionSecondActionType.SetModeModerated ||
                                     secondAction == ProtectionSecondActionType.SetModeInviteModerated ||
                                     secondAction == ProtectionSecondActionType.SetModeRegistered ||
                                     secondAction == ProtectionSecondActionType.SetModeRegisteredModerated;
            if (secondHasDuration)
            {
                // The upper bound of 86400 seconds is one day.
                if (!int.TryParse(SecondActionDurationBox.Text.Trim(), out var secondDuration) || secondDuration < 1 || secondDuration > 86400)
                {
                    MessageBox.Show(this, "Second-action duration must be a whole number from 1 to 86400 seconds.", "Check action", MessageBoxButton.OK, MessageBoxImage.Warning);
                    SecondActionDurationBox.Focus();
                    SecondActionDurationBox.SelectAll();
                    return;
                }
            }

            // Asked on every save of an IRC-operator action, including a reopened rule that was
            // not changed. Any answer other than Yes leaves the dialog open and Result unchanged.
            if (IsIrcOperAction(action) && MessageBox.Show(this, "This is an automatic IRC operator protection action. When this rule triggers in Enforce mode, TorreTia can KILL/K-LINE/G-LINE the detected user without another confirmation, provided you are still opered (+o). Combined actions place the K-LINE/G-LINE first and only then KILL if the same user is still connected.\n\nAutomatic IRCop punishments never target your own nick or a user TorreTia has confirmed is an IRC operator.\n\nSave this action?", "Confirm automatic IRC operator action", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            // Result is written only after every check has passed, so a failed validation never
            // leaves the rule half-updated.
            Result.Type = action;
            // A non-Custom rule has its custom command cleared to null rather than keeping hidden
            // text.
            Result.CustomCommand = action == ProtectionActionType.Custom ? CustomCommandBox.Text.Trim() : null;
            // The message is saved trimmed, so a whitespace-only message becomes empty.
            Result.Message = MessageTextBox.Text.Trim();
            Result.SecondAction = secondAction;
            Result.RepeatCount = repeatCount;
            // Each duration is written only for an action that uses it. The other duration fields
            // keep their previous values. int.Parse cannot fail here because the same trimmed text
            // was validated above.
            if (action == ProtectionActionType.TempBan)
            {
                Result.TempBanDurationSeconds = int.Parse(TempBanDurationBox.Text.Trim());
            }
            if (action is ProtectionActionType.OperKLine or ProtectionActionType.OperGLine or ProtectionActionType.OperKLineKill or ProtectionActionType.OperGLineKill)
            {
                Result.OperBanDurationMinutes = int.Parse(OperBanDurationBox.Text.Trim());
            }
            if (secondHasDuration)
            {
                Result.SecondActionDurationSeconds = int.Parse(SecondActionDurationBox.Text.Trim());
            }

            // Must be set before Close so that Window_Closing does not treat the saved edits as
            // unsaved and prompt.
            _allowClose = true;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // If the user declines to discard, the dialog stays open with its edits intact.
            if (!ConfirmDiscard()) return;
            _allowClose = true;
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Returns true without asking when the snapshot still matches the baseline.
        /// </summary>
        private bool ConfirmDiscard()
        {
            if (!HasUnsavedChanges) return true;
            return MessageBox.Show(this, "Discard the changes you made to this protection action?", "Unsaved action changes", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Handles closes that do not come from OK or Cancel. An unchanged dialog closes freely,
        /// and a declined discard cancels the close.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_allowClose || !HasUnsavedChanges) return;
            if (!ConfirmDiscard())
            {
                e.Cancel = true;
            }
        }
    }
}
