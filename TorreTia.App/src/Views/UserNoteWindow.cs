/*
 * Loads what is stored about one person into text boxes, offers the other networks the person
 * could also be saved on as check boxes, and writes changes back through UserNotesService. The
 * constructor fills the boxes from the service. Identity boxes that are still blank are then
 * filled from the first channel where the nick is present. Set time, Clear time, Clear birthday
 * and Remove Person write at once. Save first checks the clock and birthday text, then writes only
 * the parts that differ from what is stored, and stops at the first write the service refuses.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;

namespace TorreTia.App.Views;

/// <summary>
/// User Details: edits what UserNotesService keeps about one nick on one network: the private note,
/// the identity details (ident, host, account, real name, other nicknames), the difference between
/// their clock and this PC's, their birthday, and the other networks the person is also saved on.
/// Blank fields clear what they held; identity fields blank when the window opens are filled from
/// a channel the person shares with you. Set time, Clear time and Clear birthday change that one
/// field at once. Save writes everything; a refused save is reported and the window stays open.
/// Remove Person forgets the person on this network.
/// </summary>
public sealed class UserNoteWindow : Window
{
    /// <summary>
    /// _networkHost and _nick together form the key that every service call in this window uses;
    /// they do not change after construction.
    /// </summary>
    private readonly string _networkHost;
    private readonly string _nick;
    private readonly TextBox _noteBox = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 110, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly TextBox _offsetBox = new() { Width = 90, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBlock _offsetPreview = new() { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBox _birthdayBox = new() { Width = 120, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBox _identBox = new();
    private readonly TextBox _hostBox = new();
    private readonly TextBox _accountBox = new();
    private readonly TextBox _realNameBox = new();
    private readonly TextBox _aliasesBox = new();
    private readonly StackPanel _otherNetworks = new();
    private readonly TextBlock _noteLabel = new() { Margin = new Thickness(0, 0, 0, 4) };
    private readonly TextBlock _offsetLabel = new() { Margin = new Thickness(0, 10, 0, 4) };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

    public UserNoteWindow(string networkHost, string nick, NetworkViewModel? network = null)
    {
        _networkHost = networkHost;
        _nick = nick;
        var notes = UserNotesService.Instance;
        CodeBuiltWindow.PromptFrame(this, $"User Details - {nick}" + (network is null ? "" : $" ({network.Profile.Name})"), 520);

        _noteBox.Text = notes.GetNoteText(networkHost, nick) ?? "";
        // The offset is stored in minutes and shown again in the hours form the user types; for
        // example, 330 shows as +5:30.
        if (notes.GetLocalTimeOffsetMinutes(networkHost, nick) is int offset)
            _offsetBox.Text = FormatOffset(offset);
        // The deconstruction pattern matches only when a birthday is stored. With a year it shows
        // as 1990-03-07 and without one as 03-07, the two forms TryParseBirthday accepts.
        if (notes.GetBirthday(networkHost, nick) is var (month, day, year))
            _birthdayBox.Text = year is int y ? $"{y:D4}-{month:D2}-{day:D2}" : $"{month:D2}-{day:D2}";
        var person = notes.GetSavedPerson(networkHost, nick);
        _identBox.Text = person?.ManualIdent ?? "";
        _hostBox.Text = person?.ManualHost ?? "";
        _accountBox.Text = person?.ManualAccount ?? "";
        _realNameBox.Text = person?.ManualRealName ?? "";
        _aliasesBox.Text = string.Join(" ", person?.ManualAliases ?? new());
        // Live details come from the first channel that has the nick and fill only boxes that are
        // still blank. They then differ from the stored blanks, so a later Save writes them as
        // saved details.
        if (network?.Client.Channels.Values.Select(c => c.Users.GetValueOrDefault(nick)).FirstOrDefault(u => u is not null) is { } live)
        {
            if (_identBox.Text.Length == 0) _identBox.Text = live.User ?? "";
            if (_hostBox.Text.Length == 0) _hostBox.Text = live.Host ?? "";
            if (_accountBox.Text.Length == 0) _accountBox.Text = live.Account ?? "";
            if (_realNameBox.Text.Length == 0) _realNameBox.Text = live.RealName ?? "";
        }

        // The other networks to offer: every network in the main window's list, and any the person
        // is already shared to; ticked where the person is.
        var shared = person?.SharedNetworkKeys ?? new();
        // The offered networks are those in the main window's list, labelled by profile name,
        // followed by stored shared keys, labelled by the raw key. This network is left out.
        // DistinctBy keeps the first entry for each key, so a listed network's name wins over its
        // raw key. If there is no main window view model, only the shared keys remain.
        var networks = ((Application.Current.MainWindow?.DataContext as MainViewModel)?.NetworkGroups.SelectMany(g => g.Networks)
                .Select(n => (Key: UserNotesService.NetworkKey(n.Profile), Label: n.Profile.Name)) ?? Enumerable.Empty<(string Key, string Label)>())
            .Concat(shared.Select(key => (Key: key, Label: key)))
            .Where(n => !n.Key.Equals(networkHost, StringComparison.OrdinalIgnoreCase))
            .DistinctBy(n => n.Key, StringComparer.OrdinalIgnoreCase);
        foreach (var (key, label) in networks)
            _otherNetworks.Children.Add(new CheckBox { Content = label, Tag = key, IsChecked = shared.Contains(key, StringComparer.OrdinalIgnoreCase), Margin = new Thickness(0, 0, 0, 2) });

        var root = new StackPanel { Margin = new Thickness(12) };
        root.Children.Add(_noteLabel);
        root.Children.Add(_noteBox);
        root.Children.Add(CodeBuiltWindow.SideBySide(Field("Ident", _identBox), new GridLength(1, GridUnitType.Star), Field("Host", _hostBox), new GridLength(1, GridUnitType.Star)));
        root.Children.Add(CodeBuiltWindow.SideBySide(Field("Account", _accountBox), new GridLength(1, GridUnitType.Star), Field("Real name", _realNameBox), new GridLength(1, GridUnitType.Star)));
        root.Children.Add(Field("Other nicknames (separated by spaces)", _aliasesBox));
        root.Children.Add(_offsetLabel);
        var setTime = CodeBuiltWindow.RowButton("Set time");
        setTime.Click += (_, _) => SetTime();
        var clearTime = CodeBuiltWindow.RowButton("Clear time");
        clearTime.Click += (_, _) => ClearTime();
        var offsetRow = new StackPanel { Orientation = Orientation.Horizontal };
        offsetRow.Children.Add(_offsetBox);
        offsetRow.Children.Add(new Border { Width = 10 });
        offsetRow.Children.Add(setTime);
        offsetRow.Children.Add(clearTime);
        offsetRow.Children.Add(_offsetPreview);
        root.Children.Add(offsetRow);
        root.Children.Add(new TextBlock { Text = "Birthday (MM-DD or YYYY-MM-DD)", Margin = new Thickness(0, 10, 0, 4) });
        var clearBirthday = CodeBuiltWindow.RowButton("Clear birthday", 100);
        clearBirthday.Click += (_, _) => ClearBirthday();
        var birthdayRow = new StackPanel { Orientation = Orientation.Horizontal };
        birthdayRow.Children.Add(_birthdayBox);
        birthdayRow.Children.Add(new Border { Width = 10 });
        birthdayRow.Children.Add(clearBirthday);
        root.Children.Add(birthdayRow);
        // The section is added only when there is at least one other network to offer.
        if (_otherNetworks.Children.Count > 0)
        {
            root.Children.Add(new TextBlock { Text = "Also save this person on", Margin = new Thickness(0, 10, 0, 4) });
            root.Children.Add(new ScrollViewer { Content = _otherNetworks, MaxHeight = 96, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        }
        root.Children.Add(_status);
        var remove = CodeBuiltWindow.RowButton("Remove Person", 100);
        remove.Click += (_, _) => RemovePerson();
        var save = CodeBuiltWindow.RowButton("Save");
        save.Click += (_, _) => Save();
        root.Children.Add(CodeBuiltWindow.ButtonRow(12, remove, save, CodeBuiltWindow.CancelButton()));
        Content = root;

        _offsetBox.TextChanged += (_, _) => ShowOffsetPreview();
        // This is called directly because TextChanged does not fire for text that was set before
        // the handler was attached.
        ShowOffsetPreview();
        ShowUpdated();
        WindowPlacementService.Attach(this, "UserNote");
        Loaded += (_, _) => _noteBox.Focus();
    }

    /// <summary>A label over its box.</summary>
    private static StackPanel Field(string label, TextBox box)
    {
        var field = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        field.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 0, 0, 4) });
        field.Children.Add(box);
        return field;
    }

    /// <summary>When the note and the clock difference were last changed, on their labels.</summary>
    private void ShowUpdated()
    {
        var notes = UserNotesService.Instance;
        // Since appends the change time in local time and the current culture's format, or nothing
        // when the service has no time.
        static string Since(DateTimeOffset? at) => at is { } time ? $" (changed {time.LocalDateTime.ToString("g", CultureInfo.CurrentCulture)})" : "";
        _noteLabel.Text = "Private note" + Since(notes.GetNoteUpdatedAt(_networkHost, _nick));
        _offsetLabel.Text = "Their clock differs from yours by (hours, e.g. +2, -5:30)" + Since(notes.GetLocalTimeUpdatedAt(_networkHost, _nick));
    }

    private void SetTime()
    {
        // A blank box parses as null, which the int pattern rejects, so Set time needs an actual
        // difference; emptying is left to Clear time.
        if (!TryParseOffset(_offsetBox.Text, out var offset) || offset is not int minutes)
        {
            _status.Text = "Enter the clock difference in hours, such as +2, -5 or +5:30.";
            return;
        }
        // This is written at once, separately from Save; on success the status line is cleared and
        // the label's change time is refreshed.
        _status.Text = UserNotesService.Instance.SetLocalTimeOffset(_networkHost, _nick, minutes) ? "" : "TorreTia could not save the clock difference to disk.";
        ShowUpdated();
    }

    private void ClearTime()
    {
        if (!UserNotesService.Instance.ClearLocalTime(_networkHost, _nick))
        {
            _status.Text = "TorreTia could not save the change to disk.";
            return;
        }
        // The box is emptied only after the service accepts the change, so a failed clear leaves
        // the value shown.
        _offsetBox.Clear();
        ShowUpdated();
    }

    private void ClearBirthday()
    {
        // Unlike Clear time, this refreshes no label, because no change time is shown for the
        // birthday.
        if (!UserNotesService.Instance.ClearBirthday(_networkHost, _nick))
        {
            _status.Text = "TorreTia could not save the change to disk.";
            return;
        }
        _birthdayBox.Clear();
    }

    private void RemovePerson()
    {
        if (MessageBox.Show(this, $"Forget everything saved about {_nick} on this network? It does not affect them on IRC.", "User Details",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        if (!UserNotesService.Instance.DeletePerson(_networkHost, _nick))
        {
            _status.Text = "TorreTia could not save the change to disk.";
            return;
        }
        // Setting DialogResult closes the window and returns true to the caller, as a successful
        // save does.
        DialogResult = true;
    }

    private void ShowOffsetPreview()
    {
        // A blank or malformed box shows no preview; for example, +2 at 10:00 here previews 12:00.
        _offsetPreview.Text = TryParseOffset(_offsetBox.Text, out var minutes) && minutes is int m
            ? "their time now: " + DateTime.Now.AddMinutes(m).ToString("t", CultureInfo.CurrentCulture)
            : "";
    }

    private void Save()
    {
        // Both texts are checked before anything is written, so a malformed field leaves
        // everything stored unchanged.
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

        // Only what changed is written, so unchanged parts keep their "updated" times. The clock and
        // birthday go first, so the copies saved on the other networks carry them. A person shared
        // to other networks, before or now, is saved with that scope; otherwise on this one alone.
        var notes = UserNotesService.Instance;
        var person = notes.GetSavedPerson(_networkHost, _nick);
        // Other nicknames may be separated by spaces or commas, and empty pieces are dropped; for
        // example, "a, b" gives a and b.
        var aliases = _aliasesBox.Text.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
        var others = _otherNetworks.Children.OfType<CheckBox>().Where(c => c.IsChecked == true).Select(c => (string)c.Tag).ToList();
        // The entered and stored details are each joined into one string, with the ticked networks
        // sorted so their order does not matter; equal strings mean nothing changed. Note and
        // identity text is trimmed only for this comparison; the untrimmed box text is what gets
        // saved.
        var entered = string.Join("\n", _noteBox.Text.Trim(), _identBox.Text.Trim(), _hostBox.Text.Trim(), _accountBox.Text.Trim(), _realNameBox.Text.Trim(),
            string.Join(" ", aliases), string.Join(" ", others.Order(StringComparer.OrdinalIgnoreCase)));
        var stored = string.Join("\n", person?.Text ?? "", person?.ManualIdent ?? "", person?.ManualHost ?? "", person?.ManualAccount ?? "", person?.ManualRealName ?? "",
            string.Join(" ", person?.ManualAliases ?? new()), string.Join(" ", (person?.SharedNetworkKeys ?? new()).Order(StringComparer.OrdinalIgnoreCase)));
        // The clock, birthday and details steps are chained by short-circuiting &&. Each is
        // written only when it differs from what is stored, and after a failed write the later
        // steps are not tried. A null offset or birthday clears the stored value. A person ticked
        // onto other networks now, or shared before, is saved through the scoped call with the
        // current ticks, so unticking every box removes the earlier sharing. With no stored
        // person, the Count test gives false.
        bool saved = (notes.GetLocalTimeOffsetMinutes(_networkHost, _nick) == offset
                || (offset is int minutes ? notes.SetLocalTimeOffset(_networkHost, _nick, minutes) : notes.ClearLocalTime(_networkHost, _nick)))
            && (notes.GetBirthday(_networkHost, _nick) == birthday
                || (birthday is var (month, day, year) ? notes.SetBirthday(_networkHost, _nick, month, day, year) : notes.ClearBirthday(_networkHost, _nick)))
            && (entered == stored
                || (others.Count > 0 || person?.SharedNetworkKeys.Count > 0
                    ? notes.SetPersonDetailsWithNetworkScope(_networkHost, _nick, _noteBox.Text, _identBox.Text, _hostBox.Text, _accountBox.Text, _realNameBox.Text, aliases, others)
                    : notes.SetPersonDetails(_networkHost, _nick, _noteBox.Text, _identBox.Text, _hostBox.Text, _accountBox.Text, _realNameBox.Text, aliases)));
        if (!saved)
        {
            _status.Text = "TorreTia could not save the note to disk; the part that failed was left as it was.";
            return;
        }
        DialogResult = true;
    }

    private static string FormatOffset(int minutes)
    {
        // Formats minutes as a signed number of hours and adds minutes only when they are not
        // zero; 120 gives +2, -330 gives -5:30 and 0 gives +0.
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
        // The sign comes from the first character and is stripped before parsing, because
        // NumberStyles.None rejects signs, spaces and separators in the numbers themselves.
        int sign = text[0] == '-' ? -1 : 1;
        var parts = text.TrimStart('+', '-').Split(':');
        if (parts.Length > 2 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var hours)) return false;
        int mins = 0;
        // The minutes part must be 0 to 59, so 5:75 is refused. A leading minus covers both parts:
        // -5:30 gives -(5*60+30) = -330.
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
        // A full date must be a real calendar date with a year from 1900 to 2100; for example,
        // 1990-03-07 gives (3, 7, 1990).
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
