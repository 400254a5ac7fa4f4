using System;
using System.Linq;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace RALBENOR.Avalonia.Utils
{
  /// <summary>
  /// Attached behavior that turns vertical mouse-wheel input into horizontal scrolling while
  /// the pointer is over an <em>attaching</em> control. If the control is a ScrollViewer, or its
  /// template contains one, that viewer's Offset.X is scrolled.
  ///
  /// Why this exists: a horizontal-only surface would otherwise ignore wheel input. The mouse
  /// wheel, by contrast, is almost universally "one notch forward/back", so these surfaces honor it
  /// as a horizontal displacement.
  ///
  /// Input that already carries a horizontal delta is left untouched.
  /// </summary>
  public static class WheelScrollsSideways
  {
    /// <summary>
    /// Wheel displacement, in pixels, treated as one notch; the horizontal position moves this far
    /// per unit of vertical wheel delta.
    /// </summary>
    public const double NotchDistance = 48;

    /// <summary>
    /// When true, the attaching control's pointer wheel from above is converted into a
    /// horizontal displacement, as described on the type. Attached to the control itself rather than
    /// a wrapping ScrollViewer so no extra container is required around a template that already owns
    /// its own.
    /// </summary>
    public static readonly AttachedProperty<bool> IsEnabledProperty =
      AvaloniaProperty.RegisterAttached<Control, bool>(
        "IsEnabled",
        typeof(WheelScrollsSideways),
        false);

    /// <summary>
    /// Runs once for the type and reacts to every change of IsEnabled on any Control.
    /// </summary>
    static WheelScrollsSideways()
    {
      IsEnabledProperty.Changed.AddClassHandler<Control>((control, change) =>
      {
        // Detaching first means setting true repeatedly never stacks duplicate handlers, and
        // setting false just detaches.
        control.RemoveHandler(InputElement.PointerWheelChangedEvent, OnWheel);
        if (change.NewValue is true)
        {
          // Tunnel routing lets the attaching control see the wheel before a descendant
          // ScrollViewer scrolls vertically. Events already handled are ignored.
          control.AddHandler(InputElement.PointerWheelChangedEvent,
                             OnWheel,
                             RoutingStrategies.Tunnel,
                             handledEventsToo: false);
        }
      });
    }

    public static bool GetIsEnabled(Control control)
      => control.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(Control control, bool value)
      => control.SetValue(IsEnabledProperty, value);

    private static void OnWheel(object? sender, PointerWheelEventArgs e)
    {
      // Only purely vertical wheel input is converted. Diagonal or horizontal input keeps its
      // default handling.
      if (sender is not Control control || e.Delta.Y == 0 || e.Delta.X != 0)
        return;

      // Drive the sender's own scroll offset when it is a ScrollViewer,
      // otherwise the first ScrollViewer in its template.
      ScrollViewer? viewer = control as ScrollViewer ??
                             control.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
      if (viewer is null)
        return;

      // Content that already fits gives max ≤ 0. The event then stays unhandled, so ancestors can
      // still scroll it.
      var max = viewer.Extent.Width - viewer.Viewport.Width;
      if (max <= 0)
        return;

      // For example, with offset 100 and Delta.Y = 1, the new offset is 100 − 48 = 52. With
      // Delta.Y = −2 it is 196, capped at max.
      var next = global::System.Math.Clamp(viewer.Offset.X - e.Delta.Y * NotchDistance, 0, max);
      viewer.Offset = new Vector(next, viewer.Offset.Y);
      e.Handled = true;
    }
  }
}
