/*
 * Lets view-models raise PropertyChanged named after the calling member; SetProperty stores a
 * value and notifies only when it changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CylaRex.ViewModels;

/// <summary>Base for the view-models: property change notification.</summary>
public abstract class BaseViewModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Uses default equality, so an equal value returns false and raises nothing.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
