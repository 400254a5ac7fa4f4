using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.VisualTree;

namespace RALBENOR.Avalonia.Automation;

/// <summary>
/// What a person can see of the UI: the main window, the windows it owns and the popups and
/// context menus open on them, walked in tree order.
/// </summary>
public static class UiTree
{
    /// <summary>The window, its open owned windows (dialogs) and every popup or context menu open on them.</summary>
    public static IReadOnlyList<Visual> Surfaces(Window window)
    {
        var surfaces = new List<Visual>();
        AddWindow(window, surfaces);
        return surfaces;
    }

    private static void AddWindow(Window window, List<Visual> surfaces)
    {
        if (!window.IsVisible)
        {
            return;
        }

        surfaces.Add(window);
        AddPopups(window, surfaces);
        foreach (var owned in window.OwnedWindows)
        {
            AddWindow(owned, surfaces);
        }
    }

    /// <summary>The open popups and context menus under <paramref name="root"/>, and those open on them in turn.</summary>
    private static void AddPopups(Visual root, List<Visual> surfaces)
    {
        foreach (var visual in root.GetVisualDescendants().ToList())
        {
            Visual? opened = visual switch
            {
                Popup { IsOpen: true, Child: { } child } => child,
                Control { ContextMenu: { IsOpen: true } menu } => menu,
                _ => null,
            };
            if (opened is not null && !surfaces.Contains(opened))
            {
                surfaces.Add(opened);
                AddPopups(opened, surfaces);
            }
        }
    }

    /// <summary>The container and the popups and context menus open inside it.</summary>
    public static IReadOnlyList<Visual> Scope(Control container)
    {
        var scope = new List<Visual> { container };
        AddPopups(container, scope);
        return scope;
    }

    /// <summary>Every visible control of the roots, each root first, in tree order.</summary>
    public static IEnumerable<Control> VisibleControls(IEnumerable<Visual> roots)
    {
        var seen = new HashSet<Control>();
        foreach (var root in roots)
        {
            foreach (var control in new[] { root }.Concat(root.GetVisualDescendants()).OfType<Control>())
            {
                if (control.IsEffectivelyVisible && seen.Add(control))
                {
                    yield return control;
                }
            }
        }
    }

    /// <summary>The control's automation id, or null when it has none.</summary>
    public static string? IdOf(Control control) =>
        AutomationProperties.GetAutomationId(control) is { Length: > 0 } id ? id : null;

    public static List<Control> WithId(IReadOnlyList<Visual> surfaces, string automationId) =>
        VisibleControls(surfaces).Where(c => IdOf(c) == automationId).ToList();

    public static IEnumerable<string> VisibleIds(IReadOnlyList<Visual> surfaces) =>
        VisibleControls(surfaces).Select(IdOf).OfType<string>().Distinct();

    /// <summary>Two texts read the same: both present and equal once runs of white space are one space.</summary>
    public static bool SameText(string? a, string? b, StringComparison comparison) =>
        a is not null && b is not null && string.Equals(Squeeze(a), Squeeze(b), comparison);

    private static string Squeeze(string text) =>
        string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
}
