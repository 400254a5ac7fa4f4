/*
 * Exposes a tab atop a fixture panel as a selectable tab item. Selection goes through the tab's
 * own SelectFromUser, and the name is the first non-empty of its automation name, string tooltip
 * or title.
 */
using System;

using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using RALBENOR.Avalonia.Views.Controls;

namespace RALBENOR.Avalonia.Automation;

/// <summary>
/// Names one of the tabs atop a fixture panel and lets it be chosen.
/// </summary>
internal sealed class RalbenorAttributeTabItemAutomationPeer : ControlAutomationPeer, ISelectionItemProvider
{
    public RalbenorAttributeTabItemAutomationPeer(RalbenorAttributeTabItem owner) : base(owner)
    {
    }

    private RalbenorAttributeTabItem Tab => (RalbenorAttributeTabItem)Owner;

    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.TabItem;
    protected override bool IsContentElementCore() => true;
    protected override bool IsControlElementCore() => true;

    protected override string? GetNameCore()
    {
        var name = AutomationProperties.GetName(Tab);
        if (!string.IsNullOrEmpty(name)) return name;
        // Only a tooltip that is a string counts; any other tip content falls through to the
        // title.
        var tooltip = global::Avalonia.Controls.ToolTip.GetTip(Tab) as string;
        return string.IsNullOrEmpty(tooltip) ? Tab.Title : tooltip;
    }

    public bool IsSelected => Tab.IsSelected;
    public ISelectionProvider? SelectionContainer => null;

    public void Select()
    {
        if (!IsEnabled()) throw new ElementNotEnabledException();
        // SelectFromUser returns false when the tab has no tab control to be selected in, and that
        // becomes an exception.
        if (!Tab.SelectFromUser())
            throw new InvalidOperationException("This tab is not in a tab control.");
    }

    // A TabControl's tabs are single-selection: selecting one is selecting the tab.
    public void AddToSelection() => Select();
    /// <summary>
    /// A tab can't be deselected on its own; the caller has to select another tab.
    /// </summary>
    public void RemoveFromSelection() =>
        throw new InvalidOperationException("A tab is deselected by selecting another tab.");
}
