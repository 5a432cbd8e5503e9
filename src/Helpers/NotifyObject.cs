using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace OrionIntegration.Helpers;

/// <summary>
/// Base of the objects whose state others watch: SetProperty raises PropertyChanged only when the
/// value really changes.
/// </summary>
public abstract class NotifyObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }
}
