/*
 * Shows a file's name, computes the file's SHA-256 once the window has loaded, and lets the user
 * open the VirusTotal report page for that fingerprint. _sha256 stays null until hashing succeeds,
 * and only then is the Open Report button enabled.
 */
using System;
using System.IO;
using System.Windows;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

/// <summary>
/// Fingerprints a local file with SHA-256 and opens its VirusTotal report page in the browser. The
/// file is never uploaded.
/// </summary>
public partial class VirusTotalFileWindow : Window
{
    private readonly string _path;
    private string? _sha256;

    public VirusTotalFileWindow(string path)
    {
        InitializeComponent();
        _path = path;
        Title = "VirusTotal Check - " + Path.GetFileName(path);
        FileNameText.Text = Path.GetFileName(path);
        StatusText.Text = "Calculating SHA-256 locally...";
        Loaded += async (_, _) =>
        {
            try
            {
                // Hashing starts after Loaded, so the window first appears with its status text.
                // If the file cannot be read, _sha256 stays null and the error is shown instead.
                _sha256 = await DccSecurityStore.CalculateSha256Async(_path);
                HashText.Text = _sha256;
                StatusText.Text = "Open the report to see what VirusTotal knows about this fingerprint. An unknown file or a clean report does not prove the file is safe.";
                OpenReportButton.IsEnabled = true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                StatusText.Text = "The file could not be read: " + ex.Message;
            }
        };
    }

    private void OpenReport_Click(object sender, RoutedEventArgs e)
    {
        if (_sha256 is null) return;
        // The report address carries only the fingerprint; OpenUrl returns an error, or null when
        // the page was opened.
        var error = TorManager.OpenUrl("https://www.virustotal.com/gui/file/" + _sha256);
        if (error != null) StatusText.Text = "Could not open the browser: " + error.Message;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
