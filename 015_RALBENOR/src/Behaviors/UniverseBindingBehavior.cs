/*
 * Starts a drag-and-drop when a control is pressed over a SelectableItem of
 * DeviceOutputUniverseDescription, marking the item selected and offering it under a named format
 * with the Move effect. Because the handler is async void, failures are caught and logged so they
 * do not escape.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Xaml.Interactivity;
using RALBENOR.Data.ViewModels;
using RALBENOR.Models;
using RALBENOR.Models.Universe;
using System;

namespace RALBENOR.Behaviors;

public sealed class UniverseBindingBehavior : Behavior<Control>
{
    protected override void OnAttached()
    {
        base.OnAttached();
        if (AssociatedObject != null)
            AssociatedObject.PointerPressed += OnPointerPressed;
    }

    protected override void OnDetaching()
    {
        base.OnDetaching();
        if (AssociatedObject != null)
            AssociatedObject.PointerPressed -= OnPointerPressed;
    }

    private async void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        try
        {
            // Presses over any other data context start nothing.
            if ((e.Source as Control)?.DataContext is not SelectableItem<DeviceOutputUniverseDescription> item)
                return;

            var data = new DataObject();
            var effects = DragDropEffects.Move;
            // A drop target must ask for this same format key to read the item back.
            data.Set(
                "SelectableDeviceOutputUniverseDescription",
                item);

            item.IsSelected = true;
            await DragDrop.DoDragDrop(e, data, effects).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            App.Logger.LogException(ex);
        }
    }
}
