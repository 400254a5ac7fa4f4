using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Xaml.Interactivity;
using RALBENOR.Data.Models;
using RALBENOR.ViewModels.Show;
using Avalonia;

namespace RALBENOR.Avalonia;

/// <summary>
/// Hands a fader's left press and release to its view model's Click (press, release, key
/// modifiers, and whether the pointer moved between them), also when the slider handled them.
/// </summary>
public class RalbenorFaderBehavior : Behavior
{
    private Point _pressedAt;

    protected override void OnAttached()
    {
        base.OnAttached();
        if (AssociatedObject is not Control control)
            return;
        control.AddHandler(InputElement.PointerPressedEvent, OnPressed, handledEventsToo: true);
        control.AddHandler(InputElement.PointerReleasedEvent, OnReleased, handledEventsToo: true);
    }

    protected override void OnDetaching()
    {
        base.OnDetaching();
        if (AssociatedObject is not Control control)
            return;
        control.RemoveHandler(InputElement.PointerPressedEvent, OnPressed);
        control.RemoveHandler(InputElement.PointerReleasedEvent, OnReleased);
    }

    private void OnPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control { DataContext: IFaderViewModel fader } control || !e.GetCurrentPoint(control).Properties.IsLeftButtonPressed)
            return;
        _pressedAt = e.GetPosition(control);
        // The selection before this click, which the release reads.
        fader.WasSelected = fader.IsSelected;
        fader.Click(new FaderClick(e.KeyModifiers, IsPress: true));
    }

    private void OnReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (sender is Control { DataContext: IFaderViewModel fader } control && e.InitialPressMouseButton == MouseButton.Left)
            fader.Click(new FaderClick(e.KeyModifiers, IsPress: false, WasDragged: e.GetPosition(control) != _pressedAt));
    }
}
