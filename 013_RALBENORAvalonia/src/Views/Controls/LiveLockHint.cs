using Avalonia;
using Avalonia.Controls;

namespace RALBENOR.Avalonia.Views.Controls;

/// <summary>
/// Marks controls that change the show's structure and so are locked in Live mode. A gated
/// control carries the "live-gated" class for styling; an unavailable reason becomes its tooltip,
/// shown even while the control is disabled.
/// </summary>
public static class LiveLockHint
{
    public static readonly AttachedProperty<bool> IsGatedProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("IsGated", typeof(LiveLockHint));

    public static readonly AttachedProperty<object?> UnavailableReasonProperty =
        AvaloniaProperty.RegisterAttached<Control, object?>("UnavailableReason", typeof(LiveLockHint));

    static LiveLockHint()
    {
        IsGatedProperty.Changed.AddClassHandler<Control>((c, e) => c.Classes.Set("live-gated", e.GetNewValue<bool>()));
        UnavailableReasonProperty.Changed.AddClassHandler<Control>((c, e) =>
        {
            var reason = e.GetNewValue<object?>();
            ToolTip.SetTip(c, reason);
            ToolTip.SetShowOnDisabled(c, reason is not null);
        });
    }

    public static bool GetIsGated(Control control) => control.GetValue(IsGatedProperty);

    public static void SetIsGated(Control control, bool value) => control.SetValue(IsGatedProperty, value);

    public static object? GetUnavailableReason(Control control) => control.GetValue(UnavailableReasonProperty);

    public static void SetUnavailableReason(Control control, object? value) => control.SetValue(UnavailableReasonProperty, value);
}
