/*
 * Base for view models raising PropertyChanged; when called from a property, the compiler passes
 * that property's name automatically.
 */
namespace RALBENOR.Avalonia.ViewModels;

using System.ComponentModel;
using System.Runtime.CompilerServices;

public class NotifyPropertyChangedBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void RaisePropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
