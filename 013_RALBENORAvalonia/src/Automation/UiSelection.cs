using Avalonia;
using Avalonia.Controls;

namespace RALBENOR.Avalonia.Automation;

/// <summary>
/// Lets a control be selected by automation through something attached to it (a behaviour that
/// owns its selection): the attached <see cref="ISelectableItem"/>, if any.
/// </summary>
public static class UiSelection
{
    public static readonly AttachedProperty<ISelectableItem?> ItemProperty =
        AvaloniaProperty.RegisterAttached<Control, ISelectableItem?>("Item", typeof(UiSelection));

    public static ISelectableItem? GetItem(Control control) => control.GetValue(ItemProperty);

    public static void SetItem(Control control, ISelectableItem? item) => control.SetValue(ItemProperty, item);
}
