/*
 * Switches the channel protection window between its category panels and moves values between the
 * WPF controls and whichever protection profile is being edited. GetSelectedProfile resolves that
 * profile: a saved channel override, a pending channel profile, or the default profile.
 * LoadCategoryPanel shows at most one panel and fills its controls while _loadingCategoryFields is
 * set, so change handlers raised by the load return early instead of writing half-loaded values
 * back. Change handlers copy control values into the live profile object, clamp numbers and dedupe
 * pattern lines, then call TryPersistProtectionSettings. Test buttons commit the current controls
 * first and then run the Services matchers against typed sample values.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using TorreTia.App.Models;

namespace TorreTia.App.Views;

public partial class ChannelProtectionWindow
{
    /// <summary>
    /// Index 0 of ProfileCombo stands for the default profile, and any higher index holding a
    /// string is a channel name. The lookup is case-insensitive, so selecting "#Chat" returns an
    /// override stored as "#chat". The object returned is live and callers change it in place, so
    /// edits made with index 0 selected go straight into the default profile.
    /// </summary>
    private ChannelProtectionProfile GetSelectedProfile()
    {
        if (ProfileCombo.SelectedIndex > 0 && ProfileCombo.SelectedItem is string selected)
        {
            var existing = _settings.ChannelProtectionOverrides
                .FirstOrDefault(p => string.Equals(p.ChannelOverride, selected, StringComparison.OrdinalIgnoreCase));
            if (existing is not null) return existing;

            // The pending channel profile is checked only after the saved overrides, so a saved
            // override wins when both carry the same channel name.
            if (_pendingChannelProfile is not null &&
                string.Equals(selected, _pendingChannelProfile.ChannelOverride, StringComparison.OrdinalIgnoreCase))
            {
                return _pendingChannelProfile;
            }

            // A channel name with no saved or pending profile falls back to the default profile,
            // so edits made in that state land on the defaults.
            return _settings.DefaultProtectionProfile;
        }
        return _settings.DefaultProtectionProfile;
    }

    /// <summary>
    /// Makes a deep copy by round-tripping through System.Text.Json, so only members that serialize
    /// survive. If deserialization yields null, a fresh default profile is returned instead.
    /// </summary>
    private static ChannelProtectionProfile CloneProfile(ChannelProtectionProfile source)
    {
        var json = System.Text.Json.JsonSerializer.Serialize(source);
        return System.Text.Json.JsonSerializer.Deserialize<ChannelProtectionProfile>(json) ?? new ChannelProtectionProfile();
    }

    private void LoadCategoryPanel()
    {
        // Each flag below is an exact, case-sensitive comparison with the combo item text, so
        // these literals must match the combo items. A null or unknown category leaves every flag
        // false, which collapses all panels and loads no fields.
        var category = CategoryCombo.SelectedItem as string;
        var nickname = category == "Nickname protection";
        var identity = category == "Host / ident / account protection";
        var mentionSpam = category == "Mass-highlight / mention spam";
        var ctcpAbuse = category == "CTCP abuse protection";
        var inviteSpam = category == "Link / channel advertising";
        var phrase = category == "Bad phrase / regex protection";
        var exceptions = category == "Trusted users / exceptions";
        var clone = category == "Clone protection";
        var joinFlood = category == "Join flood protection";
        var censor = category == "Censor protection";
        var options = category == "Options / kick counter";
        var takeover = category == "Takeover protection";
        var textProtection1 = category == "Text protection 1";
        var textProtection2 = category == "Text protection 2";
        // Setting IsChecked or Text on the controls raises their Changed handlers, and several of
        // those handlers return early while this flag is set. Without it, loading one category
        // would write partial values back and persist them. The finally block clears the flag even
        // when a branch returns early or a loader throws.
        _loadingCategoryFields = true;
        try
        {
            NicknameProtectionCategoryPanel.Visibility = nickname ? Visibility.Visible : Visibility.Collapsed;
            UserIdentityProtectionCategoryPanel.Visibility = identity ? Visibility.Visible : Visibility.Collapsed;
            MentionSpamProtectionCategoryPanel.Visibility = mentionSpam ? Visibility.Visible : Visibility.Collapsed;
            CtcpAbuseProtectionCategoryPanel.Visibility = ctcpAbuse ? Visibility.Visible : Visibility.Collapsed;
            InviteSpamProtectionCategoryPanel.Visibility = inviteSpam ? Visibility.Visible : Visibility.Collapsed;
            PhraseProtectionCategoryPanel.Visibility = phrase ? Visibility.Visible : Visibility.Collapsed;
            ProtectionExceptionsCategoryPanel.Visibility = exceptions ? Visibility.Visible : Visibility.Collapsed;
            CloneProtectionCategoryPanel.Visibility = clone ? Visibility.Visible : Visibility.Collapsed;
            JoinFloodCategoryPanel.Visibility = joinFlood ? Visibility.Visible : Visibility.Collapsed;
            CensorCategoryPanel.Visibility = censor ? Visibility.Visible : Visibility.Collapsed;
            OptionsCategoryPanel.Visibility = options ? Visibility.Visible : Visibility.Collapsed;
            TakeoverCategoryPanel.Visibility = takeover ? Visibility.Visible : Visibility.Collapsed;
            TextProtection1CategoryPanel.Visibility = textProtection1 ? Visibility.Visible : Visibility.Collapsed;
            TextProtection2CategoryPanel.Visibility = textProtection2 ? Visibility.Visible : Visibility.Collapsed;

            // The first matching branch loads its fields and returns; the flags are mutually
            // exclusive, so the order of the branches does not matter.
            if (nickname)
            {
                LoadNicknameProtectionFields();
                return;
            }

            if (identity)
            {
                LoadIdentityProtectionFields();
                return;
            }

            if (mentionSpam)
            {
                LoadMentionSpamProtectionFields();
                return;
            }

            if (ctcpAbuse)
            {
                LoadCtcpAbuseProtectionFields();
                return;
            }

            if (inviteSpam)
            {
                LoadInviteSpamProtectionFields();
                return;
            }

            if (phrase)
            {
                LoadPhraseProtectionFields();
                return;
            }

            if (exceptions)
            {
                LoadProtectionExceptionFields();
                return;
            }

            if (clone)
            {
                // Clone settings are loaded inline, with the thresholds shown as plain integer
                // text.
                var s = GetSelectedProfile().CloneProtection;
                CloneEnabledBox.IsChecked = s.Enabled;
                CloneWarnBox.Text = s.WarnThreshold.ToString();
                CloneMaxBox.Text = s.MaxThreshold.ToString();
                CloneKickAllOnBanBox.IsChecked = s.KickAllMatchingUsersOnBan;
                RefreshCloneIgnoredHostsList();
                return;
            }

            if (joinFlood)
            {
                LoadJoinFloodFields();
                return;
            }

            if (censor)
            {
                // Only the three enable checkboxes are set here; the flag-group list is rebuilt by
                // its own refresh method.
                var s = GetSelectedProfile().Censor;
                CensorGroup1EnabledBox.IsChecked = s.GroupOne.Enabled;
                CensorGroup2EnabledBox.IsChecked = s.GroupTwo.Enabled;
                CensorBadChannelsEnabledBox.IsChecked = s.BadChannels.Enabled;
                RefreshChannelComboFlagGroupsList();
                return;
            }

            if (options)
            {
                LoadOptionsFields();
                return;
            }

            if (takeover)
            {
                LoadTakeoverFields();
                return;
            }

            if (textProtection1)
            {
                LoadTextProtection1Fields();
                return;
            }

            if (textProtection2)
            {
                LoadTextProtection2Fields();
                return;
            }
        }
        finally
        {
            _loadingCategoryFields = false;
        }
    }

    private void LoadNicknameProtectionFields()
    {
        // Uses its own flag because CommitNicknameProtectionFields checks only
        // _loadingNicknameProtectionFields and not the category flag. This also keeps direct calls
        // to this method from writing back during the load.
        _loadingNicknameProtectionFields = true;
        try
        {
            var settings = GetSelectedProfile().NicknameProtection;
            NicknameProtectionEnabledBox.IsChecked = settings.Enabled;
            NicknameCaseSensitiveBox.IsChecked = settings.CaseSensitive;
            NicknameNormalizePunctuationBox.IsChecked = settings.NormalizePunctuation;
            NicknameFoldSubstitutionsBox.IsChecked = settings.FoldCommonSubstitutions;
            SuspiciousNicknameEnabledBox.IsChecked = settings.DetectSuspiciousNicknames;
            SuspiciousNicknameHistoryConfidenceBox.IsChecked = settings.UseModerationHistoryConfidence;
            // Combo order is Low=0, Medium=1, High=2, and any other value shows as Medium. This
            // mapping must stay in step with the reverse mapping in
            // CommitNicknameProtectionFields.
            SuspiciousNicknameSensitivityCombo.SelectedIndex = settings.SuspiciousSensitivity switch
            {
                SuspiciousNicknameSensitivity.Low => 0,
                SuspiciousNicknameSensitivity.High => 2,
                _ => 1
            };
            NicknamePatternsBox.Text = string.Join(Environment.NewLine, settings.Patterns);
            // Combo order is Contains, Wildcard, Exact, Regex; an unknown mode is shown as
            // Contains, the same fallback the commit uses.
            NicknameMatchModeCombo.SelectedIndex = settings.MatchMode switch
            {
                NicknameMatchMode.Contains => 0,
                NicknameMatchMode.Wildcard => 1,
                NicknameMatchMode.Exact => 2,
                NicknameMatchMode.Regex => 3,
                _ => 0
            };
            UpdateNicknameRegexHint();
            // Earlier test output is cleared so it cannot be read as describing the profile just
            // loaded.
            NicknameNormalizedPreviewText.Text = "";
            SuspiciousNicknameTestResultText.Text = "";
            NicknameTestResultText.Text = "";
            NicknameLiveStatusText.Text = "";
        }
        finally
        {
            _loadingNicknameProtectionFields = false;
        }
    }

    private void CommitNicknameProtectionFields(bool persist)
    {
        // Returns while the nickname fields are being loaded and before these named controls
        // exist. Only these three controls are null-checked; the other boxes are used as if
        // present.
        if (_loadingNicknameProtectionFields || NicknameProtectionEnabledBox is null || NicknamePatternsBox is null || NicknameMatchModeCombo is null)
        {
            return;
        }

        var profile = GetSelectedProfile();
        var settings = profile.NicknameProtection;
        settings.Enabled = NicknameProtectionEnabledBox.IsChecked == true;
        settings.CaseSensitive = NicknameCaseSensitiveBox.IsChecked == true;
        settings.NormalizePunctuation = NicknameNormalizePunctuationBox.IsChecked == true;
        settings.FoldCommonSubstitutions = NicknameFoldSubstitutionsBox.IsChecked == true;
        settings.DetectSuspiciousNicknames = SuspiciousNicknameEnabledBox.IsChecked == true;
        settings.UseModerationHistoryConfidence = SuspiciousNicknameHistoryConfidenceBox.IsChecked == true;
        // Reverse of the load mapping: index 0 is Low, index 2 is High, and anything else,
        // including -1 for no selection, becomes Medium.
        settings.SuspiciousSensitivity = SuspiciousNicknameSensitivityCombo.SelectedIndex switch
        {
            0 => SuspiciousNicknameSensitivity.Low,
            2 => SuspiciousNicknameSensitivity.High,
            _ => SuspiciousNicknameSensitivity.Medium
        };
        settings.MatchMode = NicknameMatchModeCombo.SelectedIndex switch
        {
            1 => NicknameMatchMode.Wildcard,
            2 => NicknameMatchMode.Exact,
            3 => NicknameMatchMode.Regex,
            _ => NicknameMatchMode.Contains
        };
        // Splits on any line ending, trims each line, drops blank lines and removes duplicates,
        // keeping the first occurrence. The comparer follows CaseSensitive as just set above.
        // Example: "Bad", " bad ", "", "BAD" yields ["Bad"] when case-insensitive and ["Bad",
        // "bad", "BAD"] when case-sensitive.
        settings.Patterns = NicknamePatternsBox.Text
            .Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Trim())
            .Where(p => p.Length > 0)
            .Distinct(settings.CaseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The match mode or the punctuation option may have changed, so the hint is refreshed.
        UpdateNicknameRegexHint();

        if (persist)
        {
            TryPersistProtectionSettings();
        }
    }

    private void NicknameProtectionCategory_Changed(object sender, RoutedEventArgs e)
    {
        // Checkbox and combo changes update the profile and persist right away.
        CommitNicknameProtectionFields(persist: true);
    }

    private void NicknamePatternsBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Each keystroke updates the in-memory profile without persisting; the text is saved by
        // the next persisting change or by the test button.
        CommitNicknameProtectionFields(persist: false);
    }

    /// <summary>
    /// The hint is shown only in Regex mode (index 3). Its wording depends on whether punctuation
    /// normalization runs before the regex is applied.
    /// </summary>
    private void UpdateNicknameRegexHint()
    {
        if (NicknameRegexHintText is null || NicknameMatchModeCombo is null || NicknameNormalizePunctuationBox is null)
        {
            return;
        }

        var regexMode = NicknameMatchModeCombo.SelectedIndex == 3;
        NicknameRegexHintText.Visibility = regexMode ? Visibility.Visible : Visibility.Collapsed;
        NicknameRegexHintText.Text = NicknameNormalizePunctuationBox.IsChecked == true
            ? "Regex is currently applied to the normalized nickname. Punctuation/symbols are removed first; turn off ‘Ignore punctuation/symbols’ if your regex needs characters such as `, ^ or _."
            : "Regex is applied to the nickname with punctuation/symbols preserved.";
    }

    private void NicknameProtectionActions_Click(object sender, RoutedEventArgs e)
    {
        var profile = GetSelectedProfile();
        // The profile's Actions object is handed to the dialog. Settings are persisted only when
        // ShowDialog returns true; a cancel saves nothing here.
        var actionsWindow = new ProtectionActionsWindow(profile.NicknameProtection.Actions, "Nickname protection", editingGlobalDefaults: false)
        {
            Owner = this
        };

        if (actionsWindow.ShowDialog() == true)
        {
            TryPersistProtectionSettings();
        }
    }

    private void NicknameProtectionTest_Click(object sender, RoutedEventArgs e)
    {
        // Commits and persists the current control values first, so the test runs against what the
        // user sees.
        NicknameProtectionCategory_Changed(sender, e);
        var nick = NicknameTestBox.Text.Trim();
        // The text is trimmed first, so whitespace-only input also counts as empty.
        if (nick.Length == 0)
        {
            NicknameTestResultText.Text = "Enter a nickname to test.";
            return;
        }

        var settings = GetSelectedProfile().NicknameProtection;
        var normalized = Services.NicknameProtectionMatcher.NormalizeNickname(nick, settings.NormalizePunctuation, settings.FoldCommonSubstitutions, settings.CaseSensitive);
        // The normalized form is shown only when punctuation removal or substitution folding is
        // on; case handling alone reports "exactly as typed".
        NicknameNormalizedPreviewText.Text = (settings.NormalizePunctuation || settings.FoldCommonSubstitutions)
            ? $"Compared as: {normalized}"
            : "Compared exactly as typed.";

        // The analysis always runs and its score is shown even when detection is off. The trigger
        // threshold comes from the selected sensitivity.
        var suspicious = Services.SuspiciousNicknameDetector.Analyze(nick);
        var suspiciousThreshold = Services.SuspiciousNicknameDetector.ThresholdFor(settings.SuspiciousSensitivity);
        var suspiciousReasons = suspicious.Reasons.Count == 0 ? "no strong suspicious traits" : string.Join(", ", suspicious.Reasons);
        SuspiciousNicknameTestResultText.Text = settings.DetectSuspiciousNicknames
            ? $"Suspicious nickname score: {suspicious.Score}/100 (triggers at {suspiciousThreshold}). {suspiciousReasons}."
            : $"Suspicious nickname score: {suspicious.Score}/100. Detection is currently off. {suspiciousReasons}.";

        // Patterns are tried in list order, and only the first one that matches is reported.
        var hit = settings.Patterns.FirstOrDefault(pattern => Services.NicknameProtectionMatcher.Matches(nick, pattern, settings));
        NicknameTestResultText.Text = hit is null
            ? $"No blocked-pattern match: {nick}"
            : $"PATTERN MATCH: {nick} matches '{hit}'.";

        var profile = GetSelectedProfile();
        // A score equal to the threshold counts as a trigger, but only when detection is enabled.
        var suspiciousTriggered = settings.DetectSuspiciousNicknames && suspicious.Score >= suspiciousThreshold;
        var patternTriggered = hit is not null;

        // Precedence: profile Off, then protection disabled, then no trigger, then Simulation. Any
        // other mode is reported as Enforce. When both checks trigger, the suspicious-nickname
        // wording is shown.
        if (profile.Mode == ProtectionRunMode.Off)
        {
            NicknameLiveStatusText.Text = "Live status: OFF — this protection profile is currently disabled.";
        }
        else if (!settings.Enabled)
        {
            NicknameLiveStatusText.Text = "Live status: BLOCKED — Nickname Protection itself is not enabled.";
        }
        else if (!suspiciousTriggered && !patternTriggered)
        {
            NicknameLiveStatusText.Text = $"Live status: no trigger at the current {settings.SuspiciousSensitivity} sensitivity/pattern settings.";
        }
        else if (profile.Mode == ProtectionRunMode.Simulation)
        {
            NicknameLiveStatusText.Text = suspiciousTriggered
                ? "Live status: WOULD TRIGGER in Simulation — TorreTia would site-ban the host and kick the user. The channel/Evidence Log will show the score and action; immunity or an exception will be shown instead if it blocks the action."
                : "Live status: WOULD TRIGGER in Simulation — the configured blocked-pattern action would run. The channel/Evidence Log will show what would happen; immunity or an exception will be shown instead if it blocks the action.";
        }
        else
        {
            NicknameLiveStatusText.Text = suspiciousTriggered
                ? "Live status: WOULD TRIGGER in Enforce — TorreTia will attempt a site-ban + kick, subject to immunity and your channel privileges."
                : "Live status: WOULD TRIGGER in Enforce — the configured blocked-pattern action will run, subject to immunity and your channel privileges.";
        }
    }

    private void LoadIdentityProtectionFields()
    {
        // Sets no loading flag of its own and relies on _loadingCategoryFields set by
        // LoadCategoryPanel. Called any other way, its control updates would let
        // IdentityProtectionCategory_Changed write back and persist mid-load.
        var settings = GetSelectedProfile().UserIdentityProtection;
        IdentityProtectionEnabledBox.IsChecked = settings.Enabled;
        IdentityCaseSensitiveBox.IsChecked = settings.CaseSensitive;
        IdentityMatchModeCombo.SelectedIndex = settings.MatchMode switch
        {
            IdentityMatchMode.Contains => 0,
            IdentityMatchMode.Wildcard => 1,
            IdentityMatchMode.Exact => 2,
            IdentityMatchMode.Regex => 3,
            _ => 0
        };
        // Each of the four pattern lists is shown one entry per line, matching the line parsing
        // used on commit.
        IdentityIdentPatternsBox.Text = string.Join(Environment.NewLine, settings.IdentPatterns);
        IdentityHostPatternsBox.Text = string.Join(Environment.NewLine, settings.HostPatterns);
        IdentityAccountPatternsBox.Text = string.Join(Environment.NewLine, settings.AccountPatterns);
        IdentityRealNamePatternsBox.Text = string.Join(Environment.NewLine, settings.RealNamePatterns);
        IdentityTestResultText.Text = "";
    }

    private void IdentityProtectionCategory_Changed(object sender, RoutedEventArgs e)
    {
        // Ignores events raised while LoadCategoryPanel fills the controls.
        if (_loadingCategoryFields)
        {
            return;
        }

        if (IdentityProtectionEnabledBox is null || IdentityMatchModeCombo is null || IdentityIdentPatternsBox is null)
        {
            return;
        }

        var profile = GetSelectedProfile();
        var settings = profile.UserIdentityProtection;
        settings.Enabled = IdentityProtectionEnabledBox.IsChecked == true;
        settings.CaseSensitive = IdentityCaseSensitiveBox.IsChecked == true;
        settings.MatchMode = IdentityMatchModeCombo.SelectedIndex switch
        {
            1 => IdentityMatchMode.Wildcard,
            2 => IdentityMatchMode.Exact,
            3 => IdentityMatchMode.Regex,
            _ => IdentityMatchMode.Contains
        };
        // All four lists are parsed by the same rule, using the CaseSensitive value just read from
        // its checkbox.
        settings.IdentPatterns = ReadPatternLines(IdentityIdentPatternsBox.Text, settings.CaseSensitive);
        settings.HostPatterns = ReadPatternLines(IdentityHostPatternsBox.Text, settings.CaseSensitive);
        settings.AccountPatterns = ReadPatternLines(IdentityAccountPatternsBox.Text, settings.CaseSensitive);
        settings.RealNamePatterns = ReadPatternLines(IdentityRealNamePatternsBox.Text, settings.CaseSensitive);
        TryPersistProtectionSettings();
    }

    /// <summary>
    /// Applies the same parsing rule as the nickname patterns. RemoveEmptyEntries drops empty
    /// lines, and the length check drops lines that were only whitespace. Example: "a\r\n  \r\nA"
    /// gives ["a"] case-insensitive and ["a", "A"] case-sensitive.
    /// </summary>
    private static List<string> ReadPatternLines(string text, bool caseSensitive)
    {
        return text
            .Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Trim())
            .Where(p => p.Length > 0)
            .Distinct(caseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private void IdentityProtectionActions_Click(object sender, RoutedEventArgs e)
    {
        var profile = GetSelectedProfile();
        // The dialog receives the identity Actions object, and persistence follows only a true
        // dialog result.
        var actionsWindow = new ProtectionActionsWindow(profile.UserIdentityProtection.Actions, "Host / ident / account protection", editingGlobalDefaults: false)
        {
            Owner = this
        };

        if (actionsWindow.ShowDialog() == true)
        {
            TryPersistProtectionSettings();
        }
    }

    private void IdentityProtectionTest_Click(object sender, RoutedEventArgs e)
    {
        // Commits and persists the current controls so the matcher sees the edited rules.
        IdentityProtectionCategory_Changed(sender, e);
        var profile = GetSelectedProfile();
        var settings = profile.UserIdentityProtection;
        // Each sample value is trimmed, and empty boxes are passed as empty strings. FindMatch
        // returns a nullable value whose Field, Value and Pattern describe the first match.
        var hit = Services.UserIdentityProtectionMatcher.FindMatch(
            IdentityTestIdentBox.Text.Trim(),
            IdentityTestHostBox.Text.Trim(),
            IdentityTestAccountBox.Text.Trim(),
            IdentityTestRealNameBox.Text.Trim(),
            settings);
        IdentityTestResultText.Text = hit is null
            ? "No configured identity rule matched these values."
            : $"MATCH: {hit.Value.Field} '{hit.Value.Value}' matches '{hit.Value.Pattern}'.";
    }

    private void LoadMentionSpamProtectionFields()
    {
        var settings = GetSelectedProfile().MentionSpamProtection;
        MentionSpamEnabledBox.IsChecked = settings.Enabled;
        MentionSpamSingleThresholdBox.Text = settings.SingleMessageThreshold.ToString();
        MentionSpamRollingThresholdBox.Text = settings.RollingUniqueThreshold.ToString();
        MentionSpamWindowBox.Text = settings.RollingWindowSeconds.ToString();
        MentionSpamMinimumLengthBox.Text = settings.MinimumMessageLength.ToString();
    }

    private void MentionSpamProtectionCategory_Changed(object sender, RoutedEventArgs e)
    {
        // Ignores events raised while the category is being loaded.
        if (_loadingCategoryFields)
        {
            return;
        }

        if (MentionSpamEnabledBox is null || MentionSpamSingleThresholdBox is null)
        {
            return;
        }

        var profile = GetSelectedProfile();
        var settings = profile.MentionSpamProtection;
        settings.Enabled = MentionSpamEnabledBox.IsChecked == true;
        // Text that does not parse leaves the stored value unchanged, and parsed values are
        // clamped. For example, "1" becomes 2 and "500" becomes 100 for the single-message
        // threshold. The box keeps the typed text until the category is reloaded.
        if (int.TryParse(MentionSpamSingleThresholdBox.Text, out var single)) settings.SingleMessageThreshold = Math.Clamp(single, 2, 100);
        if (int.TryParse(MentionSpamRollingThresholdBox.Text, out var rolling)) settings.RollingUniqueThreshold = Math.Clamp(rolling, 2, 200);
        if (int.TryParse(MentionSpamWindowBox.Text, out var window)) settings.RollingWindowSeconds = Math.Clamp(window, 1, 600);
        if (int.TryParse(MentionSpamMinimumLengthBox.Text, out var length)) settings.MinimumMessageLength = Math.Clamp(length, 0, 500);

        TryPersistProtectionSettings();
    }

    private void MentionSpamProtectionActions_Click(object sender, RoutedEventArgs e)
    {
        // Commits the current field values before opening the dialog, so they are saved even if
        // the dialog is cancelled.
        MentionSpamProtectionCategory_Changed(sender, e);
        var profile = GetSelectedProfile();
        var actionsWindow = new ProtectionActionsWindow(profile.MentionSpamProtection.Actions, "Mass-highlight / mention spam", editingGlobalDefaults: false)
        {
            Owner = this
        };

        if (actionsWindow.ShowDialog() == true)
        {
            TryPersistProtectionSettings();
        }
    }

    private void LoadCtcpAbuseProtectionFields()
    {
        var settings = GetSelectedProfile().CtcpAbuseProtection;
        CtcpAbuseEnabledBox.IsChecked = settings.Enabled;
        CtcpAbuseRequestCountBox.Text = settings.RequestCount.ToString();
        CtcpAbuseWindowBox.Text = settings.WindowSeconds.ToString();
        CtcpAbuseCountActionsBox.IsChecked = settings.CountActions;
        CtcpAbuseActionCountBox.Text = settings.ActionCount.ToString();
    }

    private void CtcpAbuseProtectionCategory_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingCategoryFields)
        {
            return;
        }

        if (CtcpAbuseEnabledBox is null || CtcpAbuseRequestCountBox is null || CtcpAbuseWindowBox is null)
        {
            return;
        }

        var profile = GetSelectedProfile();
        var settings = profile.CtcpAbuseProtection;
        settings.Enabled = CtcpAbuseEnabledBox.IsChecked == true;
        settings.CountActions = CtcpAbuseCountActionsBox.IsChecked == true;
        // Same rule as mention spam: unparsable text keeps the old value, and parsed values are
        // clamped to these ranges.
        if (int.TryParse(CtcpAbuseRequestCountBox.Text, out var request)) settings.RequestCount = Math.Clamp(request, 2, 100);
        if (int.TryParse(CtcpAbuseWindowBox.Text, out var window)) settings.WindowSeconds = Math.Clamp(window, 1, 600);
        // ActionCount is parsed and clamped even when CountActions is unchecked, so the value is
        // kept for later use.
        if (int.TryParse(CtcpAbuseActionCountBox.Text, out var count)) settings.ActionCount = Math.Clamp(count, 2, 200);

        TryPersistProtectionSettings();
    }

    private void CtcpAbuseProtectionActions_Click(object sender, RoutedEventArgs e)
    {
        // Commits the current field values before opening the dialog, so they are saved even if
        // the dialog is cancelled.
        CtcpAbuseProtectionCategory_Changed(sender, e);
        var profile = GetSelectedProfile();
        var actionsWindow = new ProtectionActionsWindow(profile.CtcpAbuseProtection.Actions, "CTCP abuse protection", editingGlobalDefaults: false)
        {
            Owner = this
        };

        if (actionsWindow.ShowDialog() == true)
        {
            TryPersistProtectionSettings();
        }
    }

    private void LoadInviteSpamProtectionFields()
    {
        // Fills the invite and link controls from the profile. The thresholds and windows are
        // shown as plain integer text.
        var settings = GetSelectedProfile().InviteSpamProtection;
        InviteSpamEnabledBox.IsChecked = settings.Enabled;
        InviteSpamSingleThresholdBox.Text = settings.SingleMessageChannelThreshold.ToString();
        InviteSpamRollingThresholdBox.Text = settings.RollingMessageThreshold.ToString();
        InviteSpamWindowBox.Text = settings.RollingWindowSeconds.ToString();
        InviteSpamWordingBox.IsChecked = settings.DetectInviteWording;
        InviteSpamLinkProtectionBox.IsChecked = settings.LinkProtectionEnabled;
        // A null BlockedDomains list is shown as an empty box rather than raising an error.
        InviteSpamBlockedDomainsBox.Text = string.Join(Environment.NewLine, settings.BlockedDomains ?? new());
        InviteSpamRepeatedLinksBox.IsChecked = settings.RepeatedLinkProtectionEnabled;
        InviteSpamRepeatedLinkThresholdBox.Text = settings.RepeatedLinkMessageThreshold.ToString();
        InviteSpamRepeatedLinkWindowBox.Text = settings.RepeatedLinkWindowSeconds.ToString();
    }
}
