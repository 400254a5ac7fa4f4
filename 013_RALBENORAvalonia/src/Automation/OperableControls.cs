using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using RALBENOR.Avalonia.Views.Controls;

namespace RALBENOR.Avalonia.Automation;

/// <summary>Which controls an automation endpoint shows and acts on: the ones a person can set, read or invoke.
/// Decided once, here, because the endpoint that lists controls and the one that clicks them have to agree — a
/// control the caller cannot find is one it cannot click.
/// </summary>
public static class OperableControls
{
    /// <summary>The control types a person operates.</summary>
    private static readonly Type[] Operable =
    [
        // Avalonia
        typeof(Button),
        typeof(SelectingItemsControl),
        typeof(TextBox),
        typeof(AutoCompleteBox),
        typeof(NumericUpDown),
        typeof(Slider),
        typeof(MenuItem),
        typeof(TabItem),
        typeof(Expander),
        typeof(TreeView),

        // RALBENOR
        typeof(RalbenorButton),
        typeof(RalbenorKnob),
        typeof(RalbenorRangeSlider),
        typeof(RalbenorNumericUpDown),
        typeof(Views.Controls.ColorTools.ColorWheel),
        typeof(RalbenorWheelControl),
        typeof(RalbenorUniverseRun),
        typeof(RalbenorAttributeTabItem),
    ];

    /// <summary>Excluded even where they derive from an operable type: a menu is operated through its items
    /// rather than as a whole.</summary>
    private static readonly Type[] NotOperable =
    [
        typeof(MenuBase),
    ];

    /// <summary>Operable, but reported through their parts.</summary>
    private static readonly Type[] ThroughTheirParts =
    [
        typeof(SelectingItemsControl),
        typeof(TreeView),
        typeof(RalbenorWheelControl),
    ];

    /// <summary>Whether this type is one the controls list shows and that can be operated.</summary>
    public static bool IsOperable(Type type) =>
        Operable.Any(o => o.IsAssignableFrom(type)) &&
        !NotOperable.Any(n => n.IsAssignableFrom(type));

    /// <summary>Whether this type is operated through its parts.</summary>
    public static bool IsOperatedThroughItsParts(Type type) =>
        ThroughTheirParts.Any(t => t.IsAssignableFrom(type));
}
