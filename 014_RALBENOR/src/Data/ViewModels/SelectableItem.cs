/*
 * Holds a reactive IsSelected flag. Its command is created once in the constructor, and each
 * execution flips IsSelected and raises the change notification.
 */
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using System.Windows.Input;

namespace RALBENOR.Data.ViewModels;

public partial class SelectableItem : ReactiveObject
{
    [Reactive]
    private bool _isSelected;

    private readonly ICommand _inverseIsSelectedCommand;
    public SelectableItem()
    {
        _inverseIsSelectedCommand = ReactiveCommand.Create(InverseIsSelected);
    }


    public ICommand InverseIsSelectedCommand => _inverseIsSelectedCommand;
  
    public void InverseIsSelected() => IsSelected = !IsSelected;
}
