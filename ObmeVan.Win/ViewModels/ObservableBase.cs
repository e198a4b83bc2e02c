using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ObmeVan.Win.ViewModels;

/// <summary>Tells the window which property changed.</summary>
public abstract class ObservableBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Stores the value and raises PropertyChanged for the calling property; false if it was already equal.</summary>
    protected bool Set<T> (ref T field, T value, [CallerMemberName] string name = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }
        field = value;
        Raise(name);
        return true;
    }

    protected void Raise (string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
