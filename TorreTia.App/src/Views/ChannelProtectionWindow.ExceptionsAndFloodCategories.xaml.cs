/*
 * Handles the edit panes of the channel protection window: invite and link spam, phrase patterns,
 * trusted-user exceptions for each network scope, clone limits and ignored hosts, ignored command
 * prefixes, join and part flooding, mass joins, channel limits and censor groups. Each _Changed
 * handler returns early while a loading flag is set. Otherwise it reads the controls into the
 * selected profile's settings object, validates or clamps the numbers, and calls
 * TryPersistProtectionSettings. The Actions and word-list buttons open a modal editor on the
 * profile's own list or action, and persist only when the dialog returns true. The prefix and host
 * list editors change _settings directly and undo the change if persisting fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using TorreTia.App.Models;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

public partial class ChannelProtectionWindow : Window
{
    private void InviteSpamProtectionCategory_Changed(object sender, RoutedEventArgs e)
    {
        // Fields are filled from code during loading, which raises these events; writing back then
        // would store half-loaded values. The null checks cover events that fire during XAML
        // initialization, before the named controls are assigned.
        if (_loadingCategoryFields) return;
        if (InviteSpamEnabledBox == null || InviteSpamSingleThresholdBox == null ||
            InviteSpamRollingThresholdBox == null || InviteSpamWindowBox == null) return;

        var ip = GetSelectedProfile().InviteSpamProtection;
        ip.Enabled = InviteSpamEnabledBox.IsChecked == true;
        ip.DetectInviteWording = InviteSpamWordingBox.IsChecked == true;
        ip.LinkProtectionEnabled = InviteSpamLinkProtectionBox.IsChecked == true;
        // Domains may be split by newlines, commas or semicolons; entries are trimmed, blanks
        // dropped, and case variants removed keeping the first spelling, up to 200 entries.
        // Example: "a.com, A.com;b.com" gives ["a.com", "b.com"].
        ip.BlockedDomains = (InviteSpamBlockedDomainsBox.Text ?? "")
            .Split(new[] { '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(200)
            .ToList();
        ip.RepeatedLinkProtectionEnabled = InviteSpamRepeatedLinksBox.IsChecked == true;
        // Text that does not parse leaves the stored value unchanged, and the box is not
        // rewritten. Parsed values are forced into range: 1 becomes 2 and 999 becomes 50.
        if (int.TryParse(InviteSpamRepeatedLinkThresholdBox.Text, out var repeatedLinkThreshold))
            ip.RepeatedLinkMessageThreshold = Math.Clamp(repeatedLinkThreshold, 2, 50);
        if (int.TryParse(InviteSpamRepeatedLinkWindowBox.Text, out var repeatedLinkWindow))
            ip.RepeatedLinkWindowSeconds = Math.Clamp(repeatedLinkWindow, 5, 600);

        // The single-message threshold is the only one here whose range starts at 1, so 0 is
        // stored as 1 and 25 as 20.
        if (int.TryParse(InviteSpamSingleThresholdBox.Text, out var single))
            ip.SingleMessageChannelThreshold = Math.Clamp(single, 1, 20);
        if (int.TryParse(InviteSpamRollingThresholdBox.Text, out var rolling))
            ip.RollingMessageThreshold = Math.Clamp(rolling, 2, 50);
        if (int.TryParse(InviteSpamWindowBox.Text, out var window))
            ip.RollingWindowSeconds = Math.Clamp(window, 5, 600);

        // Runs after every field is copied, so one persist covers the whole pane.
        TryPersistProtectionSettings();
    }

    private void InviteSpamProtectionActions_Click(object sender, RoutedEventArgs e)
    {
        // Copies the on-screen fields into the profile before the actions editor opens, so the
        // persist that follows the dialog also saves any pending field edits.
        InviteSpamProtectionCategory_Changed(sender, e);
        var actions = GetSelectedProfile().InviteSpamProtection.Actions;
        var window = new ProtectionActionsWindow(actions, "Link / channel advertising", false) { Owner = this };
        // A cancelled dialog persists nothing here, although the call above may already have
        // persisted the field values.
        if (window.ShowDialog() == true) TryPersistProtectionSettings();
    }

    private void LoadPhraseProtectionFields()
    {
        var phrase = GetSelectedProfile().PhraseProtection;
        PhraseProtectionEnabledBox.IsChecked = phrase.Enabled;
        // The indexes must mirror the reverse mapping in PhraseProtectionCategory_Changed.
        // Contains, or any mode not listed, shows as index 0.
        PhraseMatchModeCombo.SelectedIndex = phrase.MatchMode switch
        {
            NicknameMatchMode.Wildcard => 1,
            NicknameMatchMode.Exact => 2,
            NicknameMatchMode.Regex => 3,
            _ => 0,
        };
        PhraseCaseSensitiveBox.IsChecked = phrase.CaseSensitive;
        PhraseNormalizePunctuationBox.IsChecked = phrase.NormalizePunctuation;
        PhraseFoldSubstitutionsBox.IsChecked = phrase.FoldCommonSubstitutions;
        PhrasePatternsBox.Text = string.Join(Environment.NewLine, phrase.Patterns);
        // Clears test output that belonged to the profile shown before.
        PhraseTestResultText.Text = "";
        PhraseNormalizedPreviewText.Text = "";
    }

    private void PhraseProtectionCategory_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingCategoryFields) return;
        if (PhraseProtectionEnabledBox == null || PhraseMatchModeCombo == null || PhrasePatternsBox == null) return;

        var phrase = GetSelectedProfile().PhraseProtection;
        phrase.Enabled = PhraseProtectionEnabledBox.IsChecked == true;
        phrase.CaseSensitive = PhraseCaseSensitiveBox.IsChecked == true;
        phrase.NormalizePunctuation = PhraseNormalizePunctuationBox.IsChecked == true;
        phrase.FoldCommonSubstitutions = PhraseFoldSubstitutionsBox.IsChecked == true;
        // Inverse of the load mapping; index -1 (no selection) or any unlisted index is stored as
        // Contains.
        phrase.MatchMode = PhraseMatchModeCombo.SelectedIndex switch
        {
            1 => NicknameMatchMode.Wildcard,
            2 => NicknameMatchMode.Exact,
            3 => NicknameMatchMode.Regex,
            _ => NicknameMatchMode.Contains,
        };
        // ReadPatternLines reads phrase.CaseSensitive, so the case flag must be assigned above
        // before this line runs.
        phrase.Patterns = ReadPatternLines(PhrasePatternsBox.Text, phrase.CaseSensitive);
        TryPersistProtectionSettings();
    }

    private void PhraseProtectionActions_Click(object sender, RoutedEventArgs e)
    {
        PhraseProtectionCategory_Changed(sender, e);
        var actions = GetSelectedProfile().PhraseProtection.Actions;
        var window = new ProtectionActionsWindow(actions, "Bad phrase / regex protection", false) { Owner = this };
        if (window.ShowDialog() == true) TryPersistProtectionSettings();
    }

    private void PhraseProtectionTest_Click(object sender, RoutedEventArgs e)
    {
        // Saves the on-screen settings first so the test uses exactly the patterns and flags the
        // user sees.
        PhraseProtectionCategory_Changed(sender, e);
        var phrase = GetSelectedProfile().PhraseProtection;
        var message = PhraseTestMessageBox.Text ?? "";
        // The preview applies the same punctuation, substitution and case options as the matcher.
        // It only shows the user how the text is compared; the matcher itself receives the raw
        // message.
        var normalized = PhraseProtectionMatcher.NormalizeText(
            message,
            phrase.NormalizePunctuation,
            phrase.FoldCommonSubstitutions,
            phrase.CaseSensitive);
        PhraseNormalizedPreviewText.Text = "Compared as: " + normalized;

        // Patterns are tried in list order and the first match is reported. An empty pattern list
        // yields null and the "no match" text.
        var match = phrase.Patterns.FirstOrDefault(pattern => PhraseProtectionMatcher.Matches(message, pattern, phrase));
        PhraseTestResultText.Text = match is null
            ? "No configured phrase/pattern matched this message."
            : $"MATCH: '{match}'";
    }

    // -------------------------------------------------------------------------
    // Protection exceptions ("trusted users")
    // -------------------------------------------------------------------------

    /// <summary>The currently-selected network scope ("*" = all networks, else a network Id).</summary>
    private string GetSelectedExceptionScopeKey()
    {
        // Falls back to "*" when nothing is selected (index -1) or the index is outside
        // ExceptionScopes, so a lookup always has a key.
        var index = ExceptionScopeCombo.SelectedIndex;
        if (index < 0 || index >= ExceptionScopes.Length) return "*";
        return ExceptionScopes[index].Item2;
    }

    /// <summary>The trusted-user rule-set for the selected scope, creating and storing an empty one if none exists yet.</summary>
    private ProtectionExceptionSettings GetOrCreateProtectionExceptionSettings()
    {
        var profile = GetSelectedProfile();
        var scope = GetSelectedExceptionScopeKey();
        // A stored null is treated like a missing key and replaced. Callers therefore always get
        // an object that is held in the profile's dictionary, so their edits are kept.
        if (!profile.ProtectionExceptions.TryGetValue(scope, out var addition) || addition == null)
        {
            addition = new ProtectionExceptionSettings();
            profile.ProtectionExceptions[scope] = addition;
        }
        return addition;
    }

    private void LoadProtectionExceptionFields()
    {
        // The flag makes ProtectionExceptions_Changed ignore the events raised while the controls
        // are filled. The finally block clears it even if loading throws, so later edits are not
        // ignored for good.
        _loadingExceptionFields = true;
        try
        {
            // Makes sure a scope is selected so the lookup below uses the first scope entry.
            if (ExceptionScopeCombo.SelectedIndex < 0) ExceptionScopeCombo.SelectedIndex = 0;

            var profile = GetSelectedProfile();
            var scope = GetSelectedExceptionScopeKey();
            // Unlike GetOrCreateProtectionExceptionSettings, loading adds no dictionary entry; a
            // scope without settings just shows the defaults of a new object.
            profile.ProtectionExceptions.TryGetValue(scope, out var addition);
            addition ??= new ProtectionExceptionSettings();

            // Unlisted modes show as Wildcard (index 1), which differs from the phrase pane, where
            // the fallback is index 0.
            ExceptionMatchModeCombo.SelectedIndex = addition.MatchMode switch
            {
                IdentityMatchMode.Contains => 0,
                IdentityMatchMode.Wildcard => 1,
                IdentityMatchMode.Exact => 2,
                IdentityMatchMode.Regex => 3,
                _ => 1,
            };
            ExceptionCaseSensitiveBox.IsChecked = addition.CaseSensitive;
            ExceptionNickPatternsBox.Text = string.Join(Environment.NewLine, addition.NickPatterns);
            ExceptionIdentPatternsBox.Text = string.Join(Environment.NewLine, addition.IdentPatterns);
            ExceptionHostPatternsBox.Text = string.Join(Environment.NewLine, addition.HostPatterns);
            ExceptionAccountPatternsBox.Text = string.Join(Environment.NewLine, addition.AccountPatterns);
            ExceptionTestResultText.Text = "";
        }
        finally
        {
            _loadingExceptionFields = false;
        }
    }

    private void ExceptionScopeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ProtectionExceptionsCategoryPanel == null) return; // still initializing
        // Changing scope reloads every exception field from that scope's settings, discarding
        // nothing because edits were already saved as they were made.
        LoadProtectionExceptionFields();
    }

    private void ProtectionExceptions_Changed(object sender, RoutedEventArgs e)
    {
        // Both flags are checked because this pane can be filled by the general category load or
        // by the scope-specific exception load.
        if (_loadingCategoryFields || _loadingExceptionFields) return;
        if (ExceptionMatchModeCombo == null || ExceptionNickPatternsBox == null) return;

        var addition = GetOrCreateProtectionExceptionSettings();
        addition.CaseSensitive = ExceptionCaseSensitiveBox.IsChecked == true;
        // Inverse of the load mapping; index -1 or 1 gives Wildcard.
        addition.MatchMode = ExceptionMatchModeCombo.SelectedIndex switch
        {
            0 => IdentityMatchMode.Contains,
            2 => IdentityMatchMode.Exact,
            3 => IdentityMatchMode.Regex,
            _ => IdentityMatchMode.Wildcard,
        };
        // CaseSensitive is set before these lines because all four pattern lists are read with it.
        addition.NickPatterns = ReadPatternLines(ExceptionNickPatternsBox.Text, addition.CaseSensitive);
        addition.IdentPatterns = ReadPatternLines(ExceptionIdentPatternsBox.Text, addition.CaseSensitive);
        addition.HostPatterns = ReadPatternLines(ExceptionHostPatternsBox.Text, addition.CaseSensitive);
        addition.AccountPatterns = ReadPatternLines(ExceptionAccountPatternsBox.Text, addition.CaseSensitive);
        TryPersistProtectionSettings();
    }

    private void ProtectionExceptionsTest_Click(object sender, RoutedEventArgs e)
    {
        // Saves the on-screen rules first, then works on the same stored object.
        ProtectionExceptions_Changed(sender, e);
        var addition = GetOrCreateProtectionExceptionSettings();

        // Fields are checked in the order Nick, Ident, Host, Account, and patterns in list order.
        // The first match ends the test, so later fields are never reported when an earlier one
        // already matched. An empty test value is still passed to the matcher.
        var checks = new[]
        {
            ("Nick", ExceptionTestNickBox.Text.Trim(), addition.NickPatterns.AsEnumerable()),
            ("Ident", ExceptionTestIdentBox.Text.Trim(), addition.IdentPatterns.AsEnumerable()),
            ("Host", ExceptionTestHostBox.Text.Trim(), addition.HostPatterns.AsEnumerable()),
            ("Account", ExceptionTestAccountBox.Text.Trim(), addition.AccountPatterns.AsEnumerable()),
        };

        foreach (var (field, value, patterns) in checks)
        {
            foreach (var pattern in patterns)
            {
                if (!ProtectionExceptionMatcher.Matches(value, pattern, addition)) continue;
                ExceptionTestResultText.Text = $"EXEMPT: {field} '{value}' matches trusted pattern '{pattern}'.";
                return;
            }
        }

        ExceptionTestResultText.Text = "No trusted-user rule matched these values.";
    }

    // -------------------------------------------------------------------------
    // Clone protection (ignored hosts list editor)
    // -------------------------------------------------------------------------

    private void RefreshCloneIgnoredHostsList()
    {
        // Setting ItemsSource to null and back forces the list to re-read the collection, which
        // raises no change notifications of its own.
        CloneIgnoredHostsList.ItemsSource = null;
        CloneIgnoredHostsList.ItemsSource = _settings.CloneProtectionIgnoredHosts;
    }

    private void RefreshIgnoredCommandPrefixesList()
    {
        IgnoredCommandPrefixesList.ItemsSource = null;
        IgnoredCommandPrefixesList.ItemsSource = _settings.ChannelProtectionIgnoredCommandPrefixes;
    }

    private void IgnoredCommandPrefixAdd_Click(object sender, RoutedEventArgs e)
    {
        // Blank input is ignored. A prefix that is already present (compared ordinally, so case
        // matters) is not added again, but the input box is still cleared.
        var value = IgnoredCommandPrefixInput.Text.Trim();
        if (value.Length == 0) return;

        if (!_settings.ChannelProtectionIgnoredCommandPrefixes.Contains(value, StringComparer.Ordinal))
        {
            _settings.ChannelProtectionIgnoredCommandPrefixes.Add(value);
            // If persisting fails, the add is undone. Remove takes the first occurrence, which is
            // the new entry because it was not in the list before.
            if (!TryPersistProtectionSettings("Ignored command-prefix change"))
                _settings.ChannelProtectionIgnoredCommandPrefixes.Remove(value);
            RefreshIgnoredCommandPrefixesList();
        }
        IgnoredCommandPrefixInput.Text = "";
    }

    private void IgnoredCommandPrefixRemove_Click(object sender, RoutedEventArgs e)
    {
        if (IgnoredCommandPrefixesList.SelectedItem is not string selected) return;
        // The position is kept so that a failed persist puts the entry back where it was. Math.Min
        // keeps the insert within the list bounds; an index of -1 means nothing is put back.
        var previousIndex = _settings.ChannelProtectionIgnoredCommandPrefixes.IndexOf(selected);
        _settings.ChannelProtectionIgnoredCommandPrefixes.Remove(selected);
        if (!TryPersistProtectionSettings("Ignored command-prefix change") && previousIndex >= 0)
            _settings.ChannelProtectionIgnoredCommandPrefixes.Insert(Math.Min(previousIndex, _settings.ChannelProtectionIgnoredCommandPrefixes.Count), selected);
        RefreshIgnoredCommandPrefixesList();
    }

    private void CloneIgnoredHostAdd_Click(object sender, RoutedEventArgs e)
    {
        var host = CloneIgnoredHostInput.Text.Trim();
        if (host.Length == 0) return;
        // Hosts are compared without regard to case, and the undo uses the same comparison, so the
        // undo removes exactly what was added.
        if (!_settings.CloneProtectionIgnoredHosts.Contains(host, StringComparer.OrdinalIgnoreCase))
        {
            _settings.CloneProtectionIgnoredHosts.Add(host);
            if (!TryPersistProtectionSettings("Clone ignored-host change"))
                _settings.CloneProtectionIgnoredHosts.RemoveAll(h => string.Equals(h, host, StringComparison.OrdinalIgnoreCase));
            RefreshCloneIgnoredHostsList();
        }
        CloneIgnoredHostInput.Text = "";
    }

    private void CloneIgnoredHostRemove_Click(object sender, RoutedEventArgs e)
    {
        if (CloneIgnoredHostsList.SelectedItem is not string selected) return;
        // The index is that of the first case-insensitive match. RemoveAll drops every case
        // variant of the selected host, but a failed persist puts back only the selected spelling,
        // once, at that index.
        var previousIndex = _settings.CloneProtectionIgnoredHosts.FindIndex(h => string.Equals(h, selected, StringComparison.OrdinalIgnoreCase));
        _settings.CloneProtectionIgnoredHosts.RemoveAll(h => string.Equals(h, selected, StringComparison.OrdinalIgnoreCase));
        if (!TryPersistProtectionSettings("Clone ignored-host change") && previousIndex >= 0)
            _settings.CloneProtectionIgnoredHosts.Insert(Math.Min(previousIndex, _settings.CloneProtectionIgnoredHosts.Count), selected);
        RefreshCloneIgnoredHostsList();
    }

    private void CloneCategory_Changed(object sender, RoutedEventArgs e)
    {
        // Unlike the invite spam pane, invalid numbers here are not clamped: the box is reset to
        // the stored value.
        if (_loadingCategoryFields) return;

        var clone = GetSelectedProfile().CloneProtection;
        clone.Enabled = CloneEnabledBox.IsChecked == true;
        clone.KickAllMatchingUsersOnBan = CloneKickAllOnBanBox.IsChecked == true;
        // The warn threshold must be at least 2. Example: "1" or "abc" puts the stored value back
        // in the box.
        if (int.TryParse(CloneWarnBox.Text, out var warn) && warn >= 2) clone.WarnThreshold = warn;
        else CloneWarnBox.Text = clone.WarnThreshold.ToString();
        // The max is compared with the warn threshold just assigned. Example: warn 3 with max 2
        // keeps the old max and resets the box.
        if (int.TryParse(CloneMaxBox.Text, out var max) && max >= clone.WarnThreshold) clone.MaxThreshold = max;
        else CloneMaxBox.Text = clone.MaxThreshold.ToString();

        TryPersistProtectionSettings();
    }

    private void CloneActions_Click(object sender, RoutedEventArgs e)
    {
        var clone = GetSelectedProfile().CloneProtection;
        // Opens the editor on the stored action list without first copying the pane's fields.
        var window = new ProtectionActionsWindow(clone.Actions, "Clone protection", false) { Owner = this };
        if (window.ShowDialog() == true) TryPersistProtectionSettings();
    }

    // -------------------------------------------------------------------------
    // Join / part & channel-flood protection
    // -------------------------------------------------------------------------

    private void LoadJoinFloodFields()
    {
        var jf = GetSelectedProfile().JoinFlood;

        JoinPartFloodEnabledBox.IsChecked = jf.JoinPartFloodEnabled;
        JoinPartFloodCountBox.Text = jf.JoinPartFloodCount.ToString();
        JoinPartFloodWindowBox.Text = jf.JoinPartFloodWindowSeconds.ToString();

        MassJoinEnabledBox.IsChecked = jf.MassJoinEnabled;
        // A percent threshold of 0 is shown as an empty box; JoinFloodCategory_Changed turns an
        // empty box back into 0, so the two forms round-trip.
        MassJoinPercentBox.Text = jf.MassJoinPercentThreshold == 0 ? "" : jf.MassJoinPercentThreshold.ToString();
        MassJoinWindowBox.Text = jf.MassJoinWindowSeconds.ToString();
        MassJoinMinBox.Text = jf.MassJoinMinJoins.ToString();
        MassJoinMaxBox.Text = jf.MassJoinMaxJoins.ToString();

        ChannelLimitEnabledBox.IsChecked = jf.ChannelLimitEnabled;
        ChannelLimitPercentBox.Text = jf.ChannelLimitPercentExtra.ToString();
        ChannelLimitRefreshBox.Text = jf.ChannelLimitRefreshSeconds.ToString();
        ChannelLimitMinBox.Text = jf.ChannelLimitMinExtra.ToString();
        ChannelLimitMaxBox.Text = jf.ChannelLimitMaxExtra.ToString();
    }

    private void JoinFloodCategory_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingCategoryFields) return;

        var jf = GetSelectedProfile().JoinFlood;
        jf.JoinPartFloodEnabled = JoinPartFloodEnabledBox.IsChecked == true;
        // Each number is stored only if it parses and is in range; otherwise the box is reset to
        // the stored value. Join/part needs a count of at least 2 and a window of at least 1
        // second.
        if (int.TryParse(JoinPartFloodCountBox.Text, out var jpCount) && jpCount >= 2) jf.JoinPartFloodCount = jpCount;
        else JoinPartFloodCountBox.Text = jf.JoinPartFloodCount.ToString();
        if (int.TryParse(JoinPartFloodWindowBox.Text, out var jpWin) && jpWin >= 1) jf.JoinPartFloodWindowSeconds = jpWin;
        else JoinPartFloodWindowBox.Text = jf.JoinPartFloodWindowSeconds.ToString();

        jf.MassJoinEnabled = MassJoinEnabledBox.IsChecked == true;
        // Whitespace is stored as 0 and the box is emptied. Values from 0 to 100 are accepted;
        // "150" or "x" resets the box.
        if (string.IsNullOrWhiteSpace(MassJoinPercentBox.Text))
        {
            jf.MassJoinPercentThreshold = 0;
            MassJoinPercentBox.Text = "";
        }
        else if (int.TryParse(MassJoinPercentBox.Text, out var mjPct) && mjPct >= 0 && mjPct <= 100)
        {
            jf.MassJoinPercentThreshold = mjPct;
        }
        else MassJoinPercentBox.Text = jf.MassJoinPercentThreshold.ToString();
        if (int.TryParse(MassJoinWindowBox.Text, out var mjWin) && mjWin >= 1) jf.MassJoinWindowSeconds = mjWin;
        else MassJoinWindowBox.Text = jf.MassJoinWindowSeconds.ToString();
        // The min is stored before the max is checked, so the max is compared with the new min.
        // Example: min 5 and max 3 stores min 5 and resets the max box to the old max.
        if (int.TryParse(MassJoinMinBox.Text, out var mjMin) && mjMin >= 1) jf.MassJoinMinJoins = mjMin;
        else MassJoinMinBox.Text = jf.MassJoinMinJoins.ToString();
        if (int.TryParse(MassJoinMaxBox.Text, out var mjMax) && mjMax >= jf.MassJoinMinJoins) jf.MassJoinMaxJoins = mjMax;
        else MassJoinMaxBox.Text = jf.MassJoinMaxJoins.ToString();

        jf.ChannelLimitEnabled = ChannelLimitEnabledBox.IsChecked == true;
        // The extra percentage has no upper bound here; only negatives are rejected.
        if (int.TryParse(ChannelLimitPercentBox.Text, out var clPct) && clPct >= 0) jf.ChannelLimitPercentExtra = clPct;
        else ChannelLimitPercentBox.Text = jf.ChannelLimitPercentExtra.ToString();
        // The refresh interval must be at least 5 seconds.
        if (int.TryParse(ChannelLimitRefreshBox.Text, out var clRef) && clRef >= 5) jf.ChannelLimitRefreshSeconds = clRef;
        else ChannelLimitRefreshBox.Text = jf.ChannelLimitRefreshSeconds.ToString();
        if (int.TryParse(ChannelLimitMinBox.Text, out var clMin) && clMin >= 0) jf.ChannelLimitMinExtra = clMin;
        else ChannelLimitMinBox.Text = jf.ChannelLimitMinExtra.ToString();
        // As with the mass-join pair, the max is checked against the min just stored.
        if (int.TryParse(ChannelLimitMaxBox.Text, out var clMax) && clMax >= jf.ChannelLimitMinExtra) jf.ChannelLimitMaxExtra = clMax;
        else ChannelLimitMaxBox.Text = jf.ChannelLimitMaxExtra.ToString();

        TryPersistProtectionSettings();
    }

    private void JoinPartFloodActions_Click(object sender, RoutedEventArgs e)
    {
        var window = new ProtectionActionsWindow(GetSelectedProfile().JoinFlood.JoinPartFloodActions, "Join/part flood", false) { Owner = this };
        if (window.ShowDialog() == true) TryPersistProtectionSettings();
    }

    private void MassJoinAction_Click(object sender, RoutedEventArgs e)
    {
        var jf = GetSelectedProfile().JoinFlood;
        // This editor takes a single action and returns a new one in Result. It replaces the
        // stored action only when the dialog returns true, so cancelling keeps the old one.
        var window = new ProtectionActionEditWindow(jf.MassJoinAction, "Mass join detected") { Owner = this };
        if (window.ShowDialog() == true)
        {
            jf.MassJoinAction = window.Result;
            TryPersistProtectionSettings();
        }
    }

    // -------------------------------------------------------------------------
    // Language / bad-channel protection
    // -------------------------------------------------------------------------

    private void CensorCategory_Changed(object sender, RoutedEventArgs e)
    {
        // Only the three enable flags are stored here; word lists, bad channels and actions are
        // changed through their dialogs.
        if (_loadingCategoryFields) return;

        var censor = GetSelectedProfile().Censor;
        censor.GroupOne.Enabled = CensorGroup1EnabledBox.IsChecked == true;
        censor.GroupTwo.Enabled = CensorGroup2EnabledBox.IsChecked == true;
        censor.BadChannels.Enabled = CensorBadChannelsEnabledBox.IsChecked == true;
        TryPersistProtectionSettings();
    }

    private void CensorGroup1Words_Click(object sender, RoutedEventArgs e)
    {
        var censor = GetSelectedProfile().Censor;
        // The editor gets Group One's own word list; settings are persisted only if the dialog
        // returns true.
        var window = new WordListWindow(
            "Word(s) to scan for - Group One",
            "Wildcards supported: *badword* matches anywhere in a word, b?dword matches any single-letter substitution, a plain word matches only that exact word.",
            censor.GroupOne.Words)
        { Owner = this };
        if (window.ShowDialog() == true) TryPersistProtectionSettings();
    }

    private void CensorGroup1Actions_Click(object sender, RoutedEventArgs e)
    {
        var censor = GetSelectedProfile().Censor;
        // Group One and Group Two use the same dialog title but separate action lists.
        var window = new ProtectionActionsWindow(censor.GroupOne.Actions, "Language", false) { Owner = this };
        if (window.ShowDialog() == true) TryPersistProtectionSettings();
    }

    private void CensorGroup2Words_Click(object sender, RoutedEventArgs e)
    {
        var censor = GetSelectedProfile().Censor;
        // Same editor and help text as Group One, but on Group Two's own list.
        var window = new WordListWindow(
            "Word(s) to scan for - Group Two",
            "Wildcards supported: *badword* matches anywhere in a word, b?dword matches any single-letter substitution, a plain word matches only that exact word.",
            censor.GroupTwo.Words)
        { Owner = this };
        if (window.ShowDialog() == true) TryPersistProtectionSettings();
    }

    private void CensorGroup2Actions_Click(object sender, RoutedEventArgs e)
    {
        var censor = GetSelectedProfile().Censor;
        var window = new ProtectionActionsWindow(censor.GroupTwo.Actions, "Language", false) { Owner = this };
        if (window.ShowDialog() == true) TryPersistProtectionSettings();
    }

    private void CensorBadChannelsList_Click(object sender, RoutedEventArgs e)
    {
        var censor = GetSelectedProfile().Censor;
        // Channel masks go through the same list editor as the words; persistence waits for a true
        // result.
        var window = new WordListWindow(
            "Known Bad Channels",
            "Wildcards supported, e.g. #warez* matches any channel starting with that. Checked via a quiet WHOIS whenever someone joins.",
            censor.BadChannels.Channels)
        { Owner = this };
        if (window.ShowDialog() == true) TryPersistProtectionSettings();
    }

    private void CensorBadChannelsActions_Click(object sender, RoutedEventArgs e)
    {
        var censor = GetSelectedProfile().Censor;
        // Actions for users found in a listed channel are stored apart from those of both word
        // groups.
        var window = new ProtectionActionsWindow(censor.BadChannels.Actions, "Also in a known bad channel", false) { Owner = this };
        if (window.ShowDialog() == true) TryPersistProtectionSettings();
    }
}
