namespace TorreTia.App.ViewModels;

/// <summary>
/// A nick on the network's MONITOR list, as the friends buffer shows it.
/// </summary>
public sealed class FriendEntry : ViewModelBase
{
    private bool _isOnline;

    public string Nick { get; init; } = string.Empty;

    /// <summary>Follows the server's online and offline reports for the nick.</summary>
    public bool IsOnline
    {
        get => _isOnline;
        set => SetField(ref _isOnline, value);
    }
}
