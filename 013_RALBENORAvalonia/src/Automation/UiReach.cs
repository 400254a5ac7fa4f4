using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.VisualTree;

namespace RALBENOR.Avalonia.Automation;

/// <summary>
/// Whether a person could put the pointer on a spot of a control: in a window, shown, enabled,
/// on screen and not covered by something else. Also the texts a control shows as tips.
/// </summary>
public static class UiReach
{
    /// <summary>
    /// Null when the spot <paramref name="at"/> (in the control's own coordinates) can be pressed,
    /// with the window and the spot in it; otherwise why not. <paramref name="area"/> limits where
    /// on the control the spot may be (its bounds when null). With
    /// <paramref name="whatIsOnTopTakesIt"/> a covered spot still counts (what covers it takes the
    /// press); with <paramref name="onPicked"/> a press taken by a surface the control is drawn on
    /// counts too.
    /// </summary>
    public static string? WhyNotReachable(Control control, Point at, out TopLevel top, out Point pressAt,
        Rect? area = null, bool whatIsOnTopTakesIt = false, bool onPicked = false)
    {
        pressAt = default;
        top = TopLevel.GetTopLevel(control)!;
        var label = Label(control);
        if (top is null)
            return $"'{label}' is not in a window.";
        if (!control.IsEffectivelyVisible)
            return $"'{label}' is not visible.";
        if (!control.IsEffectivelyEnabled)
            return $"'{label}' is disabled — a person could not use it now.";

        var on = area ?? new Rect(control.Bounds.Size);
        if (!on.Contains(at))
            return $"({at.X:0.#}, {at.Y:0.#}) is not on '{label}'.";

        if (control.TranslatePoint(at, top) is not { } inTop || !new Rect(top.ClientSize).Contains(inTop))
            return $"'{label}' is not on screen — a person would scroll to it first.";
        pressAt = inTop;

        var hit = top.InputHitTest(inTop) as Visual;
        if (hit is null)
            return whatIsOnTopTakesIt ? null : $"'{label}' does not take the pointer there.";
        if (hit == control || control.IsVisualAncestorOf(hit) || whatIsOnTopTakesIt)
            return null;
        if (onPicked && hit.IsVisualAncestorOf(control))
            return null;
        if (hit.IsVisualAncestorOf(control))
            return $"'{label}' is scrolled or clipped out of view there — a person would scroll to it first.";

        var cover = hit.GetSelfAndVisualAncestors().OfType<Control>().FirstOrDefault();
        return $"'{label}' is covered there by '{(cover is null ? hit.GetType().Name : Label(cover))}'.";
    }

    /// <summary>Where keys go: the topmost open dialog the window owns, else the window itself.</summary>
    public static TopLevel InputTarget(TopLevel top)
    {
        while (top is Window window && window.OwnedWindows.LastOrDefault(w => w.IsVisible) is { } dialog)
        {
            top = dialog;
        }

        return top;
    }

    /// <summary>The control's own tooltip as text, or null when it has none.</summary>
    public static string? TipText(Control control) => ToolTip.GetTip(control) switch
    {
        null => null,
        string text => string.IsNullOrWhiteSpace(text) ? null : text,
        ToolTip { Content: string text } => text,
        Control tip => string.Join(" ", new Visual[] { tip }.Concat(tip.GetVisualDescendants()).Concat(tip.GetLogicalTextBlocks())
            .OfType<TextBlock>().Select(t => t.Text).Where(t => !string.IsNullOrWhiteSpace(t)).Distinct()) is { Length: > 0 } joined ? joined : null,
        var other => other.ToString(),
    };

    /// <summary>The tip the control is showing at the pointer right now, if its tooltip is open.</summary>
    public static string? HintShownAtPointer(Control control) => ToolTip.GetIsOpen(control) ? TipText(control) : null;

    private static IEnumerable<Visual> GetLogicalTextBlocks(this Control control) =>
        global::Avalonia.LogicalTree.LogicalExtensions.GetLogicalDescendants(control).OfType<TextBlock>();

    private static string Label(Control control) =>
        global::Avalonia.Automation.AutomationProperties.GetName(control) is { Length: > 0 } name ? name
            : UiTree.IdOf(control) ?? control.GetType().Name;
}
