using System.Collections.ObjectModel;
using TorreTia.Core;

namespace TorreTia.App.ViewModels;

/// <summary>
/// A sidebar group of networks, wrapping the saved <see cref="NetworkGroup"/>. Temporary
/// groups hold ad-hoc connections and are never saved.
/// </summary>
public sealed class NetworkGroupViewModel : ViewModelBase
{
    public NetworkGroupViewModel(NetworkGroup model, bool isTemporary)
    {
        Model = model;
        IsTemporary = isTemporary;
    }

    public NetworkGroup Model { get; }

    public bool IsTemporary { get; }

    public ObservableCollection<NetworkViewModel> Networks { get; } = [];

    public string Name
    {
        get => Model.Name;
        set
        {
            if (Model.Name == value) return;
            Model.Name = value;
            OnPropertyChanged();
        }
    }

    /// <summary>Stored on the model, so a profile save remembers it.</summary>
    public bool IsExpanded
    {
        get => Model.SidebarExpanded;
        set
        {
            if (Model.SidebarExpanded == value) return;
            Model.SidebarExpanded = value;
            OnPropertyChanged();
        }
    }

    public bool HasUnread => Networks.Any(network => network.HasUnread);
    public bool HasMentions => Networks.Any(network => network.HasMentions);

    /// <summary>How many of the group's networks are online, recovering and offline.</summary>
    public string ConnectionHealthSummaryText
    {
        get
        {
            int recovering = Networks.Count(network => network.ConnectionQualityLabel == "Recovering");
            int offline = Networks.Count(network => network.ConnectionQualityLabel == "Offline");
            int online = Networks.Count - recovering - offline;
            return $"{online} online · {recovering} recovering · {offline} offline";
        }
    }

    /// <summary>Re-reads the group's unread and mention marks after a network's totals changed.</summary>
    public void NotifyUnreadSummaryChanged()
    {
        OnPropertyChanged(nameof(HasUnread));
        OnPropertyChanged(nameof(HasMentions));
    }

    /// <summary>Re-reads the health summary after a network's connection state or quality changed.</summary>
    public void NotifyConnectionHealthChanged() => OnPropertyChanged(nameof(ConnectionHealthSummaryText));
}
