/*
 * Starts a copy drag-and-drop of the control's FixturePresenter data context once a left-button
 * press has moved far enough. The press handler records the start point, the move handler checks
 * the distance and the ILicenseGate, sends the fixture's channel names to the fixtures view model,
 * then runs the drag. The three handlers share the press point and the pressed and started flags,
 * and release or the end of the drag clears both flags.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Xaml.Interactivity;
using RALBENOR.Data.Fixtures;
using RALBENOR.Services;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Behaviors;

public sealed class FavouriteDragBehavior : Behavior<Control>
{
    private const double DragThreshold = 6.0;

    private Point _press;
    private bool _pressed;
    private bool _started;

    protected override void OnAttached()
    {
        base.OnAttached();
        if (AssociatedObject is null) return;
        // Tunnel routing lets these handlers see pointer events before child controls inside the
        // template handle them.
        AssociatedObject.AddHandler(InputElement.PointerPressedEvent, OnPressed, RoutingStrategies.Tunnel);
        AssociatedObject.AddHandler(InputElement.PointerMovedEvent, OnMoved, RoutingStrategies.Tunnel);
        AssociatedObject.AddHandler(InputElement.PointerReleasedEvent, OnReleased, RoutingStrategies.Tunnel);
    }

    protected override void OnDetaching()
    {
        if (AssociatedObject is not null)
        {
            AssociatedObject.RemoveHandler(InputElement.PointerPressedEvent, OnPressed);
            AssociatedObject.RemoveHandler(InputElement.PointerMovedEvent, OnMoved);
            AssociatedObject.RemoveHandler(InputElement.PointerReleasedEvent, OnReleased);
        }

        base.OnDetaching();
    }

    private void OnPressed(object? _, PointerPressedEventArgs e)
    {
        if (AssociatedObject is null) return;
        if (!e.GetCurrentPoint(AssociatedObject).Properties.IsLeftButtonPressed) return;
        _press = e.GetPosition(AssociatedObject);
        _pressed = true;
        _started = false;
    }

    private async void OnMoved(object? _, PointerEventArgs e)
    {
        if (!_pressed || _started) return;
        if (AssociatedObject?.DataContext is not FixturePresenter fixture) return;

        var position = e.GetPosition(AssociatedObject);
        // The distance is the sum of the X and Y offsets, so a move of 4 right and 3 down (7)
        // starts a drag while 3 and 2 (5) does not.
        if (Math.Abs(position.X - _press.X) + Math.Abs(position.Y - _press.Y) < DragThreshold) return;
        // With no gate registered the check is skipped and the drag goes ahead; a refusal leaves
        // the started flag false, so each later move checks again.
        if (App.ServiceProvider?.GetService(typeof(ILicenseGate)) is ILicenseGate gate && !gate.CanPatchManufacturer(fixture.Manufacturer)) return;

        // Set before the await so move events arriving while the drag runs return at the first
        // check instead of starting a second drag.
        _started = true;
        var vm = App.ServiceProvider.GetService(typeof(ViewModels.IFixturesViewModel)) as ViewModels.IFixturesViewModel;
        // Each channel is named by its mapping name when that is non-empty, else by its metadata
        // name.
        vm?.OnGetInformation(null, new FixtureInformationEventArgs(fixture.FixtureName, fixture.Record.Channels.Select(c => c.MappingName.Length > 0 ? c.MappingName : c.Metadata.Name).ToArray(), fixture.FixtureId, false));

        var data = new DataObject();
        data.Set("Fixture", fixture);
        await DragDrop.DoDragDrop(e, data, DragDropEffects.Copy);
        Reset();
    }

    private void OnReleased(object? _, PointerReleasedEventArgs e) => Reset();

    private void Reset()
    {
        _pressed = false;
        _started = false;
    }
}
