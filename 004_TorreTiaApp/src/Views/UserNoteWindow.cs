using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;

namespace TorreTia.App.Views;

/// <summary>
/// Edits what UserNotesService keeps about one nick on one network: the private note, the
/// difference between their clock and this PC's, and their birthday. Blank fields clear what they
/// held. Save writes all three; a refused save is reported and the window stays open.
/// </summary>
public sealed class UserNoteWindow : Window
{
    private readonly string _networkHost;
    private readonly string _nick;
    private readonly TextBox _noteBox = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 110, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly TextBox _offsetBox = new() { Width = 90, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBlock _offsetPreview = new() { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBox _birthdayBox = new() { Width = 120, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

    public UserNoteWindow(string networkHost, string nick, NetworkViewModel? network = null)
    {
        _networkHost = networkHost;
        _nick = nick;
        var notes = UserNotesService.Instance;
        CodeBuiltWindow.PromptFrame(this, $"Note - {nick}" + (network is null ? "" : $" ({network.Profile.Name})"), 460);

        _noteBox.Text = notes.GetNoteText(networkHost, nick) ?? "";
        if (notes.GetLocalTimeOffsetMinutes(networkHost, nick) is int offset)
            _offsetBox.Text = FormatOffset(offset);
        if (notes.GetBirthday(networkHost, nick) is var (month, day, year))
            _birthdayBox.Text = year is int y ? $"{y:D4}-{month:D2}-{day:D2}" : $"{month:D2}-{day:D2}";

        var root = new StackPanel { Margin = new Thickness(12) };
        root.Children.Add(new TextBlock { Text = "Private note", Margin = new Thickness(0, 0, 0, 4) });
        root.Children.Add(_noteBox);
        root.Children.Add(new TextBlock { Text = "Their clock differs from yours by (hours, e.g. +2, -5:30)", Margin = new Thickness(0, 10, 0, 4) });
        var offsetRow = new StackPanel { Orientation = Orientation.Horizontal };
        offsetRow.Children.Add(_offsetBox);
        offsetRow.Children.Add(_offsetPreview);
        root.Children.Add(offsetRow);
        root.Children.Add(new TextBlock { Text = "Birthday (MM-DD or YYYY-MM-DD)", Margin = new Thickness(0, 10, 0, 4) });
        root.Children.Add(_birthdayBox);
        root.Children.Add(_status);
        var save = CodeBuiltWindow.RowButton("Save");
        save.Click += (_, _) => Save();
        root.Children.Add(CodeBuiltWindow.ButtonRow(12, save, CodeBuiltWindow.CancelButton()));
        Content = root;

        _offsetBox.TextChanged += (_, _) => ShowOffsetPreview();
        ShowOffsetPreview();
        WindowPlacementService.Attach(this, "UserNote");
        Loaded += (_, _) => _noteBox.Focus();
    }

    private void ShowOffsetPreview()
    {
        _offsetPreview.Text = TryParseOffset(_offsetBox.Text, out var minutes) && minutes is int m
            ? "their time now: " + DateTime.Now.AddMinutes(m).ToString("t", CultureInfo.CurrentCulture)
            : "";
    }

    private void Save()
    {
        if (!TryParseOffset(_offsetBox.Text, out var offset))
        {
            _status.Text = "Enter the clock difference in hours, such as +2, -5 or +5:30, or leave it blank.";
            return;
        }
        if (!TryParseBirthday(_birthdayBox.Text, out var birthday))
        {
            _status.Text = "Enter the birthday as MM-DD or YYYY-MM-DD, or leave it blank.";
            return;
        }

        // Only what changed is written, so unchanged parts keep their "updated" times.
        var notes = UserNotesService.Instance;
        bool saved = ((notes.GetNoteText(_networkHost, _nick) ?? "") == _noteBox.Text.Trim() || notes.SetNote(_networkHost, _nick, _noteBox.Text))
            && (notes.GetLocalTimeOffsetMinutes(_networkHost, _nick) == offset
                || (offset is int minutes ? notes.SetLocalTimeOffset(_networkHost, _nick, minutes) : notes.ClearLocalTime(_networkHost, _nick)))
            && (notes.GetBirthday(_networkHost, _nick) == birthday
                || (birthday is var (month, day, year) ? notes.SetBirthday(_networkHost, _nick, month, day, year) : notes.ClearBirthday(_networkHost, _nick)));
        if (!saved)
        {
            _status.Text = "TorreTia could not save the note to disk; the part that failed was left as it was.";
            return;
        }
        DialogResult = true;
    }

    private static string FormatOffset(int minutes)
    {
        var sign = minutes < 0 ? "-" : "+";
        minutes = Math.Abs(minutes);
        return minutes % 60 == 0 ? $"{sign}{minutes / 60}" : $"{sign}{minutes / 60}:{minutes % 60:D2}";
    }

    /// <summary>Blank gives null (no offset). "+2" is 120 minutes, "-5:30" is -330.</summary>
    private static bool TryParseOffset(string text, out int? minutes)
    {
        minutes = null;
        text = text.Trim();
        if (text.Length == 0) return true;
        int sign = text[0] == '-' ? -1 : 1;
        var parts = text.TrimStart('+', '-').Split(':');
        if (parts.Length > 2 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var hours)) return false;
        int mins = 0;
        if (parts.Length == 2 && (!int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out mins) || mins >= 60)) return false;
        minutes = sign * (hours * 60 + mins);
        return true;
    }

    /// <summary>Blank gives null (no birthday); an impossible date is refused.</summary>
    private static bool TryParseBirthday(string text, out (int Month, int Day, int? Year)? birthday)
    {
        birthday = null;
        text = text.Trim();
        if (text.Length == 0) return true;
        if (DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var full) && full.Year is >= 1900 and <= 2100)
        {
            birthday = (full.Month, full.Day, full.Year);
            return true;
        }
        // The leap year 2000 lets 02-29 through when no year is given.
        if (DateTime.TryParseExact("2000-" + text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var partial))
        {
            birthday = (partial.Month, partial.Day, null);
            return true;
        }
        return false;
    }
}
