using TorreTia.App.Services;

namespace TorreTia.App.ViewModels;

/// <summary>
/// One line of a buffer's transcript, with what was known about its sender when it arrived.
/// The transcript binds to the few members that change after the line is shown.
/// </summary>
public sealed class MessageLine : ViewModelBase
{
    private bool _isUnreadBoundary;
    private string? _translationPreviewText;

    /// <summary>Identifies the line within this run of the program; copies refer back to it.</summary>
    public Guid LocalId { get; } = Guid.NewGuid();

    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.Now;
    public MessageKind Kind { get; init; }
    public string Sender { get; init; } = string.Empty;
    public string Text { get; init; } = string.Empty;
    public bool IsHistorical { get; init; }

    public string NetworkName { get; init; } = string.Empty;
    public string NetworkHost { get; init; } = string.Empty;

    /// <summary>True when the sender is a person on IRC rather than the server or the client.</summary>
    public bool SenderIsUser { get; init; }
    public char? SenderRankSymbol { get; init; }
    public string? SenderIdent { get; init; }
    public string? SenderHost { get; init; }
    public string? SenderAccount { get; init; }
    public bool SenderWasSelf { get; init; }
    public bool SenderWasAway { get; init; }
    public bool SenderWasIrcOperator { get; init; }
    public bool SenderWasRegular { get; init; }
    public bool SenderWasWatched { get; init; }
    /// <summary>The user note on the sender when the line arrived, if any.</summary>
    public string? NoteText { get; init; }

    /// <summary>A user the text names (alias and WHOIS lines); the transcript links the first mention.</summary>
    public string? InlineUserNick { get; init; }
    public string? InlineUserIdent { get; init; }
    public string? InlineUserHost { get; init; }
    public string? InlineUserAccount { get; init; }
    public bool InlineUserWasAway { get; init; }
    public bool InlineUserWasWatched { get; init; }
    /// <summary>Alias-tracker identity the line refers to; opens the Alias Manager.</summary>
    public string? AliasIdentityKey { get; init; }

    /// <summary>Words hidden by the censor, shown as click-to-reveal spans.</summary>
    public IReadOnlyList<CensoredWordSpan> CensoredWords { get; init; } = [];

    /// <summary>The channel sender's nick colour by role, read from the current colour settings
    /// each time the transcript binds it.</summary>
    public System.Windows.Media.Brush SenderChannelNickBrush
        => NickColorProvider.ForRole(Sender, SenderRankSymbol, SenderWasIrcOperator, SenderWasAway, SenderWasRegular);

    /// <summary>Colour (#RRGGBB) the body is drawn in, for highlighted lines.</summary>
    public string? SmartHighlightColorHex { get; set; }

    /// <summary>True when the line named the user as it arrived; searches keep it a mention later.</summary>
    public bool IsMentionForPreview { get; init; }

    /// <summary>True for lines of a private conversation; their sender takes the PM colours.</summary>
    public bool IsPrivateConversation { get; init; }

    /// <summary>For copies (mentions): the buffer and line the copy came from.</summary>
    public string? NavigationBufferName { get; init; }
    public Guid? NavigationMessageLocalId { get; init; }

    /// <summary>The first line that arrived unread; the transcript draws the divider above it.</summary>
    public bool IsUnreadBoundary
    {
        get => _isUnreadBoundary;
        internal set
        {
            if (SetField(ref _isUnreadBoundary, value))
                OnPropertyChanged(nameof(UnreadDividerText));
        }
    }

    /// <summary>The divider text bound above the line; empty unless it is the unread boundary.</summary>
    public string UnreadDividerText => _isUnreadBoundary ? "──── new messages ────\n" : string.Empty;

    /// <summary>The timestamp in the display time zone and the chosen timestamp format.</summary>
    public string TimeLabel => TimeZoneInfo.ConvertTime(Timestamp, AppSettings.Instance.EffectiveTimeZone)
        .ToString(TimestampFormatConverter.ToDotNetFormat(AppSettings.Instance.TimestampFormat));

    public string? TranslationPreviewLanguageCode { get; set; }
    public string? TranslationPreviewLanguage { get; set; }

    /// <summary>The translation shown on hover; setting it reveals the badge.</summary>
    public string? TranslationPreviewText
    {
        get => _translationPreviewText;
        set
        {
            if (SetField(ref _translationPreviewText, value))
            {
                OnPropertyChanged(nameof(HasTranslationPreview));
                OnPropertyChanged(nameof(TranslationPreviewToolTip));
            }
        }
    }

    /// <summary>The badge's tooltip: the language the line was translated from, and the translation.</summary>
    public string TranslationPreviewToolTip => $"Translated from {TranslationPreviewLanguage}: {_translationPreviewText}";

    public bool HasTranslationPreview => !string.IsNullOrWhiteSpace(_translationPreviewText);
}
