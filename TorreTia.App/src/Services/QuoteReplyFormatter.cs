using System.Text.RegularExpressions;
using TorreTia.App.ViewModels;

namespace TorreTia.App.Services;

/// <summary>
/// Builds the quote of a chat line that a reply starts with, in one of the quote styles. The
/// shapes are those the quote settings preview shows.
/// </summary>
public static partial class QuoteReplyFormatter
{
    [GeneratedRegex(@"\x03(\d{1,2}(,\d{1,2})?)?|\x04[0-9A-Fa-f]{6}(,[0-9A-Fa-f]{6})?|[\x02\x0F\x11\x16\x1D\x1E\x1F]")]
    private static partial Regex FormattingCodes();

    /// <summary>The quote in the style chosen in the settings.</summary>
    public static string BuildDefaultQuote(MessageLine line, string? currentNick)
        => BuildQuote(line, AppSettings.Instance.QuoteReplyStyle, currentNick);

    /// <summary>A line without a sender (an own line) is quoted under the current nick.</summary>
    public static string BuildQuote(MessageLine line, QuoteReplyStyle style, string? currentNick)
    {
        var nick = string.IsNullOrWhiteSpace(line.Sender) ? currentNick ?? "" : line.Sender;
        var text = FormattingCodes().Replace(line.Text ?? "", "");
        return Views.QuoteReplySettingsWindow.BuildPreview(style, AppSettings.Instance.QuoteReplyCustomTemplate, nick, text);
    }
}
