using System.Collections.ObjectModel;

namespace TorreTia.App.ViewModels;

/// <summary>
/// A heading in a network's sidebar (Channels, Private Messages) holding its buffers.
/// </summary>
public sealed class SidebarSectionViewModel : ViewModelBase
{
    private bool _isExpanded = true;

    public SidebarSectionViewModel(string title) => Title = title;

    public string Title { get; }

    public ObservableCollection<BufferViewModel> Buffers { get; } = [];

    /// <summary>Kept in memory only; sections start expanded.</summary>
    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetField(ref _isExpanded, value);
    }

    public bool HasUnread => Buffers.Any(buffer => buffer.HasUnread);
    public bool HasMentions => Buffers.Any(buffer => buffer.IsMentioned);

    /// <summary>Re-reads the section's unread and mention marks after its buffers changed.</summary>
    public void NotifyBufferSummaryChanged()
    {
        OnPropertyChanged(nameof(HasUnread));
        OnPropertyChanged(nameof(HasMentions));
    }
}
