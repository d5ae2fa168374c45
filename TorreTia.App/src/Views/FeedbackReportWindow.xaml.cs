/*
 * Lets the user write a feedback report, optionally with diagnostics and the error log, and
 * submits it through FeedbackReportService while the window shows progress and outcome. Two
 * cancellation sources work together: a lifetime source cancelled when the window closes, and a
 * per-submission source linked to it, so closing the window cancels a send in progress. Disposal
 * is split between the Closed handler and Send_Click's finally block. If a submission is running
 * when the window closes, that submission's finally block disposes the lifetime source.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

public partial class FeedbackReportWindow : Window
{
    private readonly CancellationTokenSource _lifetimeCts = new();
    private bool _isClosed;
    private bool _submitInProgress;
    private CancellationTokenSource? _submitCts;

    public FeedbackReportWindow()
    {
        InitializeComponent();
        Loaded += Window_Loaded;
        WindowPlacementService.Attach(this, "FeedbackReport");
        RefreshErrorLogState();
        // Cancel any running submission and the lifetime source; while a submission is running,
        // _lifetimeCts is left for Send_Click's finally block to dispose, because the linked
        // source still depends on it.
        Closed += (_, _) =>
        {
            _isClosed = true;
            _submitCts?.Cancel();
            _lifetimeCts.Cancel();
            if (_submitCts is null)
                _lifetimeCts.Dispose();
        };
    }

    private void RefreshErrorLogState()
    {
        // The log counts as available only if the file exists and is non-empty; an empty file
        // disables both controls and unchecks the include option.
        bool hasLog = File.Exists(ErrorLogService.LogPath) &&
            new FileInfo(ErrorLogService.LogPath).Length > 0;
        IncludeErrorLogCheck.IsEnabled = hasLog;
        OpenErrorLogButton.IsEnabled = hasLog;
        if (!hasLog)
        {
            IncludeErrorLogCheck.IsChecked = false;
            IncludeErrorLogCheck.ToolTip = "There is no TorreTia error log to include right now.";
        }
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        string title = TitleBox.Text.Trim();
        string email = EmailBox.Text.Trim();
        string details = DescriptionBox.Text.Trim();
        // Title and details are required after trimming; the reply email may be empty.
        if (title.Length == 0 || details.Length == 0)
        {
            StatusText.Text = "Please add a brief title and a bit of detail before sending.";
            return;
        }

        _submitInProgress = true;
        CloseProtectionService.InvalidateAllCachedDecisions();
        // Linking to the lifetime token means closing the window cancels this send too; if closing
        // has already begun, the token is cancelled at once.
        _submitCts = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token);
        var cancellation = _submitCts;
        if (_isClosed || _lifetimeCts.IsCancellationRequested)
            cancellation.Cancel();

        StatusText.Text = "Preparing report and sending it…";
        SendButton.IsEnabled = false;
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, so the status text and button can be
            // updated afterwards.
            FeedbackReportService.SubmitResult result =
                await FeedbackReportService.SubmitAsync(new FeedbackReportService.SubmitRequest
                {
                    Category = (string)((ComboBoxItem)CategoryBox.SelectedItem).Content,
                    Title = title,
                    ReplyEmail = email,
                    Details = details,
                    IncludeDiagnostics = DiagnosticsCheck.IsChecked == true,
                    IncludeErrorLog = IncludeErrorLogCheck.IsChecked == true,
                }, cancellation.Token).ConfigureAwait(true);
            // Any result other than Sent is reported as stored locally for later sending.
            StatusText.Text = result == FeedbackReportService.SubmitResult.Sent
                ? "Sent. Thank you for the report."
                : "Saved the report locally. It will be sent when TorreTia can connect to the internet.";
            SendButton.IsEnabled = true;
        }
        catch (OperationCanceledException) when (_isClosed || _lifetimeCts.IsCancellationRequested)
        {
            StatusText.Text = "Application is closing. This feedback report was not sent because it might have been incomplete.";
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("feedback.window", ex);
            // Network failures and timeouts get a connectivity message; other exceptions show
            // their own message.
            string message = ex is HttpRequestException or TaskCanceledException
                ? "Couldn't send the report right now. Please check your internet connection, or use the GitHub/email links in the About dialog."
                : ex.Message;
            StatusText.Text = message + " TorreTia's error log is unchanged.";
            SendButton.IsEnabled = true;
        }
        finally
        {
            _submitInProgress = false;
            // The field is cleared only if it still refers to this submission's source. Once the
            // window has closed, the lifetime source is disposed here because the Closed handler
            // skipped it while this send was running.
            if (ReferenceEquals(_submitCts, cancellation))
                _submitCts = null;
            cancellation.Dispose();
            if (_isClosed)
                _lifetimeCts.Dispose();
        }
    }

    private void OpenErrorLog_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A log deleted since the window opened just disables the controls again instead of
            // trying to open a missing file.
            if (!File.Exists(ErrorLogService.LogPath))
            {
                RefreshErrorLogState();
                return;
            }

            // Shell execute opens the log with the program associated with its file type; any
            // failure is shown in the status line.
            Process.Start(new ProcessStartInfo
            {
                FileName = ErrorLogService.LogPath,
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            StatusText.Text = "Couldn't open the error log: " + ex.Message;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Size grows with the interface font relative to 14 but never scales below 1. For example,
        // font 21 gives scale 1.5, so the target height of 1080 is capped at 90% of the work area
        // (936 on a 1040-pixel area) and the target width of 975 at 85%.
        double scale = Math.Max(1.0, AppSettings.Instance.InterfaceFontSize / 14.0);
        double desiredHeight = Math.Min(SystemParameters.WorkArea.Height * 0.90, 720 * scale);
        double desiredWidth = Math.Min(SystemParameters.WorkArea.Width * 0.85, 650 * scale);
        // The window only grows toward the target, and the maximums then keep it within 96% of the
        // work area.
        if (Height < desiredHeight) Height = desiredHeight;
        if (Width < desiredWidth) Width = desiredWidth;
        MaxHeight = SystemParameters.WorkArea.Height * 0.96;
        MaxWidth = SystemParameters.WorkArea.Width * 0.96;
    }
}
