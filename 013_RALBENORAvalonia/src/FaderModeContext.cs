/*
 * Declares IsLiveMode, a boolean attached property any Control can carry; because it inherits, a
 * value set on a parent flows down to its descendant controls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Show;
using RALBENOR.Data.Logger;


namespace RALBENOR.Avalonia;

public static class FaderModeContext
{
    /// <summary>
    /// Defaults to false, so controls outside any marked subtree read false.
    /// </summary>
    public static readonly AttachedProperty<bool> IsLiveModeProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("IsLiveMode", typeof(FaderModeContext), false, inherits: true);

    public static bool GetIsLiveMode(Control element) => element.GetValue(IsLiveModeProperty);
    public static void SetIsLiveMode(Control element, bool value) => element.SetValue(IsLiveModeProperty, value);
}
