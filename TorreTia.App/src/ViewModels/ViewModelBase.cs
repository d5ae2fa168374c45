using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TorreTia.App.ViewModels;

/// <summary>
/// Base of the view models: raises PropertyChanged for the views that bind to them.
/// </summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Stores the value and raises PropertyChanged; returns false, raising nothing, when it is unchanged.
    /// </summary>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }
}
