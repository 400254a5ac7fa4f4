/*
 * Reorders the fixture editor's fader list when one fader item is dropped onto another. It takes
 * the editor from the list box's data context, reads the dropped fader from the drag data, and
 * moves it to the target fader's index.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Xaml.Interactivity;
using RALBENOR.Avalonia.Models;
using RALBENOR.ViewModels.Controls;
using RALBENOR.Data;
using RALBENOR.Data.ViewModels;
using DynamicData;
using RALBENOR.ViewModels;

namespace RALBENOR.Behaviors;

public sealed class FadersListDropBehavior : Behavior<Control>
{
    private IFixtureEditorViewModel? _editor;

    protected override void OnAttached()
    {
        base.OnAttached();

        var ctrl = AssociatedObject;
        if (ctrl == null) return;

        ctrl.DataContextChanged += OnDataContextChanged;
        ctrl.AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    protected override void OnDetaching()
    {
        base.OnDetaching();

        var ctrl = AssociatedObject;
        if (ctrl == null) return;

        ctrl.DataContextChanged -= OnDataContextChanged;
        ctrl.RemoveHandler(DragDrop.DropEvent, OnDrop);
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Only a ListBox whose context is a fixtures view model updates the editor; any other
        // context change keeps the previous one.
        if (sender is ListBox listBox && listBox.DataContext is IFixturesViewModel vm)
        {
            _editor = vm.FixtureEditor;
        }
    }

    private void OnDrop(object? sender, DragEventArgs e)
    {
        // The drag source must store the fader under this same interface-name key, or the drop is
        // ignored.
        var droppedData = e.Data.Get(nameof(IFaderInFixtureViewModel)) as IFaderInFixtureViewModel;
        if (droppedData == null) return;

        if (e.Source is not Control source) return;
        if (source.DataContext is not IFaderInFixtureViewModel targetFader) return;

        var editor = _editor;
        if (editor == null) return;

        var faders = editor.Faders;

        int oldIndex = faders.IndexOf(droppedData);
        int newIndex = faders.IndexOf(targetFader);

        // A fader that is missing from the list, or dropped on itself, leaves the list as it is;
        // otherwise, with oldIndex 3 and newIndex 1, the dropped fader lands at 1 and the old
        // entries 1 and 2 move down one place.
        if (oldIndex != -1 && newIndex != -1 && oldIndex != newIndex)
        {
            faders.Move(oldIndex, newIndex);
        }
    }
}
