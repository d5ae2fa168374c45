using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;
using TorreTia.Core;

namespace TorreTia.App.Views;

public partial class MainWindow : Window
{
    private void SetStatusProfileFromPalette(string profileName)
    {
        // Name matching ignores case. An unknown name does nothing.
        var profile = StatusProfileService.All.FirstOrDefault(p => string.Equals(p.Name, profileName, StringComparison.OrdinalIgnoreCase));
        if (profile is null)
        {
            return;
        }

        // Stores the profile's own name, not the typed text, so the saved value keeps the
        // profile's casing.
        AppSettings.Instance.CurrentStatusProfile = profile.Name;
        var saved = AppSettings.Instance.TrySave();
        // Applied even when saving fails, so the profile holds for this session. The message
        // reports that it was not saved.
        ApplyStatusProfile(profile);
        RefreshStatusProfileChecks();
        ViewModel.ActiveBuffer?.AddLine(
            saved ? MessageKind.System : MessageKind.Error,
            "",
            saved
                ? $"*** Status profile: {profile.Name}."
                : $"*** Status profile: {profile.Name} for this session, but TorreTia could not save it to disk.");
    }

    private async Task JoinChannelFromPaletteAsync()
    {
        // The network is chosen in this order: the single network, the info-pane network, then the
        // active buffer's network.
        var current = ViewModel.SingleNetwork ?? ViewModel.InfoNetwork ?? ViewModel.ActiveBuffer?.Network;
        if (current is null || current.State != ConnectionState.Connected)
        {
            MessageBox.Show(this, "Connect to a network first.", "Join Channel",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The generation is captured before the modal prompt, because the connection can drop or
        // reconnect while the dialog is open.
        var generation = current.CaptureLiveSessionGeneration();
        var prompt = new RenameGroupWindow(
            "Join Channel", "Channel name (for example #TorreTia)", "#") { Owner = this };
        if (prompt.ShowDialog() != true)
        {
            return;
        }

        if (!current.IsLiveSessionCurrent(generation))
        {
            MessageBox.Show(this, "The IRC connection changed while the Join Channel prompt was open. Open it again on the current connection.",
                "Join Channel", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var channel = prompt.ResultName.Trim();
        // Rejects an empty name and a lone "#", which is what the prefilled prompt returns if the
        // user only presses OK.
        if (channel.Length < 2)
        {
            return;
        }

        // Reuse an existing live buffer instead of sending a pointless JOIN.
        if (current.Client.IsOnChannel(channel))
        {
            var existing = current.FindLiveBuffer(channel, BufferKind.Channel);
            if (existing is not null)
            {
                ViewModel.ActiveBuffer = existing;
            }
            return;
        }

        // The try starts only after this succeeds, so EndChannelAction runs only for an action
        // that this call began.
        if (!TryBeginChannelAction(current, channel))
        {
            return;
        }
        try
        {
            var joined = await current.TryRunLiveSessionSendAsync(
                generation,
                () => current.Client.JoinAsync(channel));
            if (!joined)
            {
                // After a session change the server buffer may belong to the old session, so the
                // notice is written only while it is still owned.
                if (current.OwnsLiveBuffer(current.ServerBuffer))
                {
                    current.ServerBuffer.AddLine(MessageKind.System, "",
                        $"*** JOIN for {channel} was cancelled because the IRC session changed.");
                }
                return;
            }

            // The send completed, but the session changed during the await, so the JOIN applied to
            // the previous connection.
            if (!current.IsLiveSessionCurrent(generation))
            {
                current.ServerBuffer.AddLine(MessageKind.System, "",
                    $"*** JOIN for {channel} belonged to the previous IRC session and was discarded.");
            }
        }
        catch (Exception ex)
        {
            // Errors from a superseded session are dropped without a message.
            if (current.IsLiveSessionCurrent(generation))
            {
                current.ServerBuffer.AddLine(MessageKind.Error, "", $"*** Could not send JOIN for {channel}: {ex.Message}");
            }
        }
        finally
        {
            // Runs on every path, including the early return for a cancelled send.
            EndChannelAction(current, channel);
        }
    }

    private void OpenUserCardByNickname_Click(object sender, RoutedEventArgs e)
        => UserCardFromPalette();

    private void AddNickWatchByNickname_Click(object sender, RoutedEventArgs e)
    {
        var current = ViewModel.SingleNetwork ?? ViewModel.InfoNetwork ?? ViewModel.ActiveBuffer?.Network;
        if (current is null || current.State != ConnectionState.Connected)
        {
            MessageBox.Show(this, "Select a connected IRC network before adding a Nick Watch.", "Nick Watch", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var generation = current.CaptureLiveSessionGeneration();
        var prompt = new RenameGroupWindow("Add Nick Watch", $"Nickname to watch on {current.Profile.Name}", "") { Owner = this };
        if (prompt.ShowDialog() != true)
        {
            return;
        }

        var nickname = prompt.ResultName.Trim();
        if (string.IsNullOrWhiteSpace(nickname))
        {
            return;
        }

        // Checked after the prompt closes. A reconnect while the dialog was open would attach the
        // watch to a different session.
        if (!current.IsLiveSessionCurrent(generation))
        {
            MessageBox.Show(this, "The IRC connection changed. Try again on the current network.", "Nick Watch", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Only a leading '#' is checked for channel names. Nicknames containing whitespace are
        // rejected as well.
        if (current.IsKnownServerIdentity(nickname)
            || nickname.StartsWith('#')
            || nickname.Any(char.IsWhiteSpace))
        {
            MessageBox.Show(this, "Enter an IRC nickname, not a channel or server name.", "Nick Watch", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // A nickname already watched locally or globally is not added a second time.
        if (current.IsWatchingForOnlineLocally(nickname) || current.IsWatchingForOnlineGlobally(nickname))
        {
            MessageBox.Show(this, $"{nickname} is already on a Nick Watch list.", "Nick Watch", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The rule is added first and removed again if saving fails, so the in-memory and saved
        // watch lists stay in step.
        current.NotifyWhenOnline(nickname);
        if (!ViewModel.TrySaveProfiles())
        {
            current.StopNotifyWhenOnline(nickname);
            MessageBox.Show(this, "TorreTia couldn't save the Nick Watch rule. No rule was added.", "Nick Watch", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // IRC nicknames can change hands and IRCv3 account/away extensions are optional. The
        // wording must never imply that TorreTia is identifying a verified real person merely
        // because a nickname is online.
        MessageBox.Show(
            this,
            $"{nickname} was added to Nick Watch for {current.Profile.Name}. This watches the nickname, not a verified person or their private activity.",
            "Nick Watch",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private void UserCardFromPalette()
    {
        var net = ViewModel.SingleNetwork ?? ViewModel.InfoNetwork ?? ViewModel.ActiveBuffer?.Network;
        if (net is null || net.State != ConnectionState.Connected)
        {
            MessageBox.Show(this, "Connect to a network first.", "User Card", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var generation = net.CaptureLiveSessionGeneration();

        var dlg = new RenameGroupWindow("User Card", "Nickname to look up") { Owner = this };
        // Empty or whitespace-only input is ignored. The check runs before trimming.
        if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.ResultName))
        {
            return;
        }

        // The dialog is modal, so the session may have changed while it was open.
        if (!net.IsLiveSessionCurrent(generation))
        {
            MessageBox.Show(this, "The IRC connection changed while the User Card prompt was open. Open it again on the current connection.",
                "User Card", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var nickname = dlg.ResultName.Trim();
        if (net.IsKnownServerIdentity(nickname))
        {
            MessageBox.Show(this, $"{nickname} is the IRC server, not a user nickname.", "User Card", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        new UserHistoryWindow(net, nickname) { Owner = this }.Show();
    }

    private void WhoisFromPalette()
    {
        var net = ViewModel.SingleNetwork ?? ViewModel.InfoNetwork ?? ViewModel.ActiveBuffer?.Network;
        if (net is null || net.State != ConnectionState.Connected)
        {
            MessageBox.Show(this, "Connect to a network first.", "WHOIS", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var generation = net.CaptureLiveSessionGeneration();

        var dlg = new RenameGroupWindow("WHOIS Card", "Nickname to look up") { Owner = this };
        if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.ResultName))
        {
            return;
        }

        if (!net.IsLiveSessionCurrent(generation))
        {
            MessageBox.Show(this, "The IRC connection changed while the WHOIS prompt was open. Open it again on the current connection.",
                "WHOIS Card", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var nickname = dlg.ResultName.Trim();
        if (net.IsKnownServerIdentity(nickname))
        {
            MessageBox.Show(this, $"{nickname} is the IRC server, not a user nickname.", "WHOIS Card", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        new UserHistoryWindow(net, nickname) { Owner = this }.Show();
    }

    /// <summary>
    /// Runs one pass over due scheduled commands. The flag stops a second call from starting a pass
    /// while this one is suspended at an await.
    /// </summary>
    private async Task RunDueScheduledCommandsAsync()
    {
        if (_scheduledCommandsRunning || _isClosing || _windowLifetimeCts.IsCancellationRequested)
        {
            return;
        }

        _scheduledCommandsRunning = true;
        try
        {
            foreach (var item in ScheduledCommandService.Instance.GetDue(DateTimeOffset.UtcNow))
            {
                if (_isClosing || _windowLifetimeCts.IsCancellationRequested)
                {
                    break;
                }

                // Scheduled items refer to networks by profile name, compared case-insensitively.
                // The first match wins.
                var net = ViewModel.NetworkGroups
                    .SelectMany(g => g.Networks)
                    .FirstOrDefault(n => string.Equals(n.Profile.Name, item.NetworkName, StringComparison.OrdinalIgnoreCase));
                if (net is null)
                {
                    ScheduledCommandService.Instance.RecordExecution(item.Id, false, "Network is no longer configured.", DateTimeOffset.UtcNow);
                    continue;
                }

                if (net.State != ConnectionState.Connected)
                {
                    // Items that require a connection are recorded as skipped. Other items are
                    // recorded as a failed execution.
                    if (item.OnlyWhenConnected)
                    {
                        ScheduledCommandService.Instance.RecordSkipped(item.Id, "Waiting for network connection.");
                    }
                    else
                    {
                        ScheduledCommandService.Instance.RecordExecution(item.Id, false, "Network was not connected.", DateTimeOffset.UtcNow);
                    }

                    continue;
                }

                try
                {
                    if (_isClosing || _windowLifetimeCts.IsCancellationRequested)
                    {
                        // Returning inside the loop still runs the finally below, which clears the
                        // running flag.
                        return;
                    }

                    // The generation is taken right before sending. If the live session is not
                    // current even now, the item is recorded as skipped rather than failed.
                    var generation = net.CaptureLiveSessionGeneration();
                    if (!net.IsLiveSessionCurrent(generation))
                    {
                        ScheduledCommandService.Instance.RecordSkipped(item.Id, "Waiting for a stable network connection.");
                        continue;
                    }

                    await ViewModel.ExecuteScheduledInputAsync(net, item.Target, item.Command);
                    if (_isClosing || _windowLifetimeCts.IsCancellationRequested)
                    {
                        return;
                    }

                    // The command may have gone to a session that has since been replaced, so it
                    // is recorded as a failure rather than as sent.
                    if (!net.IsLiveSessionCurrent(generation))
                    {
                        ScheduledCommandService.Instance.RecordExecution(item.Id, false, "IRC connection changed while the command was running.", DateTimeOffset.UtcNow);
                        continue;
                    }

                    ScheduledCommandService.Instance.RecordExecution(item.Id, true, "Sent successfully.", DateTimeOffset.UtcNow);
                }
                catch (Exception ex)
                {
                    // A failure is recorded for this item only, and the loop goes on to the next
                    // due item.
                    ScheduledCommandService.Instance.RecordExecution(item.Id, false, $"Failed: {ex.Message}", DateTimeOffset.UtcNow);
                }
            }
        }
        finally
        {
            _scheduledCommandsRunning = false;
        }
    }

    // --- Themes ---

    private void ThemeMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { } mi)
        {
            return;
        }

        // A theme matches only when its name equals the menu item's header text exactly. A
        // non-string header or an unknown name does nothing.
        var theme = Services.Theme.Named(mi.Header as string);
        // Apply returning false means the theme is active but could not be saved.
        if (theme is not null && !_themeManager.Apply(theme))
        {
            MessageBox.Show(this, $"'{theme.Name}' is active for this session, but TorreTia could not save it as your theme. It may revert after restart.",
                "Theme", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void UpdateThemeMenuCheckmarks()
    {
        // A built-in item is never checked while a custom theme is active, even if the custom
        // theme uses the same name.
        var isBuiltIn = !_themeManager.Current.IsCustom;
        ThemeMossItem.IsChecked = isBuiltIn && (_themeManager.Current.Name == ThemeMossItem.Header as string);
        ThemeDarkItem.IsChecked = isBuiltIn && (_themeManager.Current.Name == ThemeDarkItem.Header as string);
        ThemeLightItem.IsChecked = isBuiltIn && (_themeManager.Current.Name == ThemeLightItem.Header as string);
        ThemeMidnightItem.IsChecked = isBuiltIn && (_themeManager.Current.Name == ThemeMidnightItem.Header as string);
        ThemeTerminalItem.IsChecked = isBuiltIn && (_themeManager.Current.Name == ThemeTerminalItem.Header as string);
        ThemeIrssiItem.IsChecked = isBuiltIn && (_themeManager.Current.Name == ThemeIrssiItem.Header as string);
        ThemeOceanItem.IsChecked = isBuiltIn && (_themeManager.Current.Name == ThemeOceanItem.Header as string);
        ThemeAquaItem.IsChecked = isBuiltIn && (_themeManager.Current.Name == ThemeAquaItem.Header as string);
        ThemeMinecraftItem.IsChecked = isBuiltIn && (_themeManager.Current.Name == ThemeMinecraftItem.Header as string);
        ThemeAnimeItem.IsChecked = isBuiltIn && (_themeManager.Current.Name == ThemeAnimeItem.Header as string);
        ThemeDarkSadItem.IsChecked = isBuiltIn && (_themeManager.Current.Name == ThemeDarkSadItem.Header as string);
        ThemePigeonItem.IsChecked = isBuiltIn && (_themeManager.Current.Name == ThemePigeonItem.Header as string);
        ThemeLinuxItem.IsChecked = isBuiltIn && (_themeManager.Current.Name == ThemeLinuxItem.Header as string);
        // The custom entry appears only while a custom theme is active.
        ThemeCustomItem.Visibility = _themeManager.Current.IsCustom ? Visibility.Visible : Visibility.Collapsed;
        ThemeCustomItem.Header = _themeManager.Current.IsCustom
            ? $"Custom: {_themeManager.Current.Name}"
            : "Custom";
        ThemeCustomItem.IsChecked = _themeManager.Current.IsCustom;
    }

    // --- Options window ---

    private void Options_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OptionsWindow(_themeManager)
        {
            Owner = this
        };
        dlg.ShowDialog();

        // Rebuilt however the dialog closed, since options may have changed how messages render.
        RebuildMessageDocument();
    }

    // --- Registration ---

    internal async Task EnterRegistrationCodeAsync()
    {
        var dlg = new RenameGroupWindow("Enter Registration Code", "Registration code") { Owner = this };
        // Only an empty code is rejected. The code is passed on untrimmed.
        if (dlg.ShowDialog() != true || dlg.ResultName.Length == 0)
        {
            return;
        }

        var result = await RegistrationService.RedeemCodeAsync(dlg.ResultName);
        if (result.Success)
        {
            // Registration holds for this session even if saving fails. A missing nick is stored
            // as an empty string.
            AppSettings.Instance.IsRegistered = true;
            AppSettings.Instance.RegisteredNick = result.Nick ?? "";
            var saved = AppSettings.Instance.TrySave();

            MessageBox.Show(this,
                saved
                    ? $"Thanks, {result.Nick}! Your code was accepted."
                    : $"Thanks, {result.Nick}! Your code was accepted, but TorreTia could not save the registration locally. You may need to enter the code again after restarting.",
                "TorreTia", MessageBoxButton.OK,
                saved ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        else
        {
            MessageBox.Show(this, result.Error ?? "That code wasn't accepted.", "TorreTia",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // --- Updates ---

    internal async Task RunManualUpdateCheckAsync()
    {
        var result = await UpdateChecker.CheckAsync();
        if (!result.Success)
        {
            MessageBox.Show(this, $"Couldn't check for updates:\n\n{result.Error}", "TorreTia",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!result.UpdateAvailable)
        {
            MessageBox.Show(this, "You're already running the latest version of TorreTia.", "TorreTia",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        await HandleUpdateAvailableAsync(result, isManualCheck: true);
    }

    /// <summary>
    /// The startup check says nothing on failure or when no update exists.
    /// </summary>
    private async Task CheckForUpdatesOnStartupAsync()
    {
        var result = await UpdateChecker.CheckAsync();
        if (!result.Success || !result.UpdateAvailable)
        {
            return;
        }

        await HandleUpdateAvailableAsync(result, isManualCheck: false);
    }

    /// <summary>
    /// Any UpdateBehavior other than "NotifyOnly" or "DownloadAndPrompt" falls through to a silent
    /// install.
    /// </summary>
    private async Task HandleUpdateAvailableAsync(UpdateChecker.UpdateCheckResult result, bool isManualCheck)
    {
        var behavior = AppSettings.Instance.UpdateBehavior;

        // Notify-only mode still offers the download page when no hash is present. It only tells
        // the user whether the release can be verified.
        if (behavior == "NotifyOnly")
        {
            var notesPart = string.IsNullOrWhiteSpace(result.Notes) ? "" : $"\n\n{result.Notes}";
            var integrityPart = string.IsNullOrWhiteSpace(result.Sha256)
                ? "\n\nAutomatic installation is unavailable because this release cannot be verified."
                : "\n\nThis release can be verified before installation.";
            var currentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";
            var message = $"A new version of TorreTia is available: {result.LatestVersion} (you're running {currentVersion}).{notesPart}{integrityPart}\n\nOpen the download page now?";
            // With no DownloadUrl, answering Yes does nothing.
            if (MessageBox.Show(this, message, "Update Available", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes
                && result.DownloadUrl is not null)
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(result.DownloadUrl) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, $"TorreTia couldn't open the update page.\n\n{ex.Message}", "Open Update Page",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            return;
        }

        if (result.DownloadUrl is null)
        {
            MessageBox.Show(this, "An update is available, but the server didn't provide a download link.", "TorreTia",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Without a hash, nothing is downloaded in any automatic mode.
        if (string.IsNullOrWhiteSpace(result.Sha256))
        {
            MessageBox.Show(this,
                $"TorreTia cannot verify this update, so automatic installation has been blocked.\n\nYou can still visit the TorreTia website manually if you want to review the release yourself.",
                "Update Verification Required", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        string installerPath;
        try
        {
            // The expected hash is passed along with the URL. Any exception here is reported, and
            // no installer runs.
            installerPath = await UpdateChecker.DownloadInstallerAsync(result.DownloadUrl, result.Sha256);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Couldn't download the update:\n\n{ex.Message}", "TorreTia",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (behavior == "DownloadAndPrompt")
        {
            var installNow = MessageBox.Show(this, $"TorreTia {result.LatestVersion} has been downloaded and verified successfully.\n\nRun the installer now? TorreTia will close.", "Update Downloaded",
                                    MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes;
            if (!installNow)
            {
                return;
            }

            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(installerPath) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Couldn't launch the installer:\n\n{ex.Message}\n\nYou can run it yourself from:\n{installerPath}", "TorreTia",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The window closes only after the installer has started. A launch failure leaves the
            // app running and shows the installer path.
            Close();
            return;
        }

        // Silent mode runs the installer with no prompts, waits for it to exit, relaunches this
        // executable, then closes.
        try
        {
            var installerProcess = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                installerPath, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART")
            {
                UseShellExecute = true
            });
            if (installerProcess is not null)
            {
                // Process.Start can return null when no new process is started. In that case there
                // is nothing to wait for.
                await installerProcess.WaitForExitAsync();
            }

            var exe = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
            if (exe is not null)
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"The update downloaded, but running the installer failed:\n\n{ex.Message}\n\nYou can run it yourself from:\n{installerPath}", "TorreTia",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        Close();
    }

    // --- Support bundle ---

    private async void CreateSupportBundle_Click(object sender, RoutedEventArgs e)
    {
        // Only one bundle can be in progress. A non-null source means a write is still running.
        if (_isClosing || _supportBundleCts is not null)
        {
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Create TorreTia Support Bundle",
            Filter = "ZIP archive (*.zip)|*.zip",
            DefaultExt = ".zip",
            AddExtension = true,
            FileName = $"TorreTia-Support-{DateTime.Now:yyyyMMdd-HHmmss}.zip",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // Network details are captured before the await, so the write does not depend on
        // view-model state that can change later.
        var networks = SupportBundleService.CaptureNetworks(ViewModel.NetworkGroups);
        // The user may close MainWindow while the archive write is still in flight.
        // Cancel with that lifetime and never touch MainViewModel/AppSettings afterwards.
        var operationCts = _supportBundleCts = CancellationTokenSource.CreateLinkedTokenSource(_windowLifetimeCts.Token);
        try
        {
            await SupportBundleService.CreateAsync(
                dialog.FileName, networks, cancellationToken: operationCts.Token);
            // No result dialog is shown once the window is closing or the operation was cancelled.
            if (_isClosing || operationCts.IsCancellationRequested)
            {
                return;
            }

            MessageBox.Show(this,
                $"Support bundle created successfully.\n\n{dialog.FileName}\n\nIt contains technical diagnostics and a sanitised network summary. Chat logs, passwords, channel keys, scripts, notes, recovery drafts and raw settings are not included. Nothing has been uploaded automatically; please review the ZIP before sharing it.",
                "TorreTia Support Bundle", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (OperationCanceledException) when (operationCts.IsCancellationRequested)
        {
            // Shutdown intentionally cancelled the operation.
        }
        catch (Exception ex)
        {
            if (!_isClosing)
            {
                MessageBox.Show(this, $"TorreTia couldn't create the support bundle.\n\n{ex.Message}",
                    "TorreTia Support Bundle", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        finally
        {
            // The field is cleared only if it still refers to this operation's source. The source
            // itself is always disposed.
            if (ReferenceEquals(_supportBundleCts, operationCts))
            {
                _supportBundleCts = null;
            }
            operationCts.Dispose();
        }
    }

    private void SearchCurrentConversation_Click(object sender, RoutedEventArgs e)
    {
        var buffer = ViewModel.ActiveBuffer;
        if (buffer is null)
        {
            new MessageSearchWindow(ViewModel) { Owner = this }.Show();
            return;
        }

        var network = buffer.Network.Profile.Name;
        // A server buffer searches the whole network. Any other buffer filters by its name, and a
        // query buffer passes its name as both channel and query.
        var channel = buffer.Kind == BufferKind.Server ? null : buffer.Name;
        var query = buffer.Kind == BufferKind.Query ? buffer.Name : null;
        new MessageSearchWindow(ViewModel, network, channel, query) { Owner = this }.Show();
    }

    private void MarkCurrentRead_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.ActiveBuffer?.MarkRead();
        // Observe keeps any fault from the fire-and-forget refresh from going unobserved.
        TaskReliability.Observe(RefreshStatusWidgetsAsync(), "Status widget refresh");
    }

    /// <summary>
    /// Selects the first matching buffer after the active one in conversation order, wrapping to
    /// the first match. With buffers A, B, C, D, unread B and D, and C active (index 2), D is
    /// chosen; with D active it wraps to B. If no buffer is active, the index is -1 and the first
    /// match wins.
    /// </summary>
    private void NavigateUnread(bool mentionsOnly)
    {
        var allBuffers = OrderedConversationBuffers();
        var candidates = allBuffers
            .Where(b => mentionsOnly ? b.IsMentioned : b.HasUnread)
            .ToList();
        if (candidates.Count == 0)
        {
            return;
        }

        var activeIndex = ViewModel.ActiveBuffer is { } active ? allBuffers.IndexOf(active) : -1;
        var target = candidates.FirstOrDefault(b => allBuffers.IndexOf(b) > activeIndex) ?? candidates[0];
        // Clears the info selections so the chosen conversation is the one displayed.
        ViewModel.InfoNetwork = null;
        ViewModel.InfoGroup = null;
        ViewModel.ActiveBuffer = target;
        InputBox.Focus();
        TaskReliability.Observe(RefreshStatusWidgetsAsync(), "Status widget refresh");
    }
}
