using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;

namespace TorreTia.App.Views;

/// <summary>
/// Reviews the Channel Protection evidence recorded for one channel: the newest cases, and for the
/// selected case what triggered it and the lines around it.
/// </summary>
public sealed class ChannelModerationReviewWindow : Window
{
    /// <summary>How many of the newest cases are listed.</summary>
    private const int MaxCases = 500;

    private readonly BufferViewModel _buffer;
    private readonly ListBox _cases = new();
    private readonly TextBox _details = new()
    {
        IsReadOnly = true,
        TextWrapping = TextWrapping.Wrap,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
    };
    private readonly TextBlock _status = new() { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };

    public ChannelModerationReviewWindow(BufferViewModel buffer)
    {
        _buffer = buffer;
        CodeBuiltWindow.Frame(this, "Moderation Evidence - " + buffer.Name, 920, 560, 560, 340);

        var refresh = CodeBuiltWindow.RowButton("Refresh");
        refresh.Click += async (_, _) => await LoadAsync();
        var bar = CodeBuiltWindow.ButtonRow(8, refresh, CodeBuiltWindow.CloseButton(this));
        var panes = CodeBuiltWindow.SideBySide(_cases, new GridLength(2, GridUnitType.Star), _details, new GridLength(3, GridUnitType.Star));
        Content = CodeBuiltWindow.Docked(new UIElement[0], new UIElement[] { bar, _status }, panes);

        _cases.DisplayMemberPath = nameof(CaseRow.Summary);
        _cases.SelectionChanged += (_, _) => _details.Text = (_cases.SelectedItem as CaseRow)?.Details ?? "";
        WindowPlacementService.Attach(this, "ChannelModerationReview");
        Loaded += async (_, _) => await LoadAsync();
    }

    private sealed record CaseRow(string Summary, string Details);

    private async Task LoadAsync()
    {
        var network = _buffer.Network;
        var channel = _buffer.Name;
        var networkName = network.Client.NetworkName ?? network.Profile.Name;
        var networkHost = network.Profile.Host ?? "";
        _status.Text = "Reading evidence...";
        try
        {
            // The evidence file is read off the UI thread; it can be large.
            var cases = await Task.Run(() => ProtectionEvidenceService.ReadMatching(
                e => string.Equals(e.Channel, channel, StringComparison.OrdinalIgnoreCase)
                     && (string.Equals(e.NetworkHost, networkHost, StringComparison.OrdinalIgnoreCase)
                         || string.Equals(e.NetworkName, networkName, StringComparison.OrdinalIgnoreCase)),
                MaxCases));
            _cases.ItemsSource = cases.Select(e => new CaseRow(
                $"{e.Timestamp.ToLocalTime():g}  {e.Category}  {e.Nick}{(e.Simulated ? "  (simulated)" : "")}",
                $"{e.Category} - {e.ActionType}{(e.Simulated ? " (simulated, nothing was enforced)" : "")}\n" +
                $"{e.Nick}{(string.IsNullOrWhiteSpace(e.Host) ? "" : " (" + e.Host + ")")} at {e.Timestamp.ToLocalTime():F}\n\n" +
                $"Trigger: {e.TriggerText}\n\n" +
                string.Join("\n", e.Context.Select(c => $"[{c.Timestamp.ToLocalTime():T}] {c.Kind} <{c.Sender}> {c.Text}")))).ToList();
            _status.Text = cases.Count == 0
                ? "No Channel Protection evidence has been recorded for " + channel + "."
                : $"{cases.Count} case{(cases.Count == 1 ? "" : "s")}, newest first.";
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Channel moderation review", ex);
            _status.Text = "Could not read the evidence: " + ex.Message;
        }
    }
}
