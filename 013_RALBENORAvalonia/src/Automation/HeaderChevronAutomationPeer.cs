/*
 * Exposes a group header's collapse chevron as a button that both invokes and toggles. Both
 * actions run one guarded path to the nearest enclosing group's ToggleCollapse, and the toggle
 * state reports whether that group shows its content.
 */
using System;
using System.Linq;

using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.VisualTree;
using RALBENOR.Avalonia.Views;

namespace RALBENOR.Avalonia.Automation;

/// <summary>
/// Presents the header chevron to UI Automation: a named button whose action collapses or
/// expands the enclosing group.
/// </summary>
/// <remarks>
/// Exposed only while the chevron carries an automation id.
/// </remarks>
internal sealed class HeaderChevronAutomationPeer : ControlAutomationPeer, IInvokeProvider, IToggleProvider
{
    private const string NameKey = "PanelCollapseOrExpand";

    public HeaderChevronAutomationPeer(HeaderChevronArea owner) : base(owner)
    {
    }

    /// <summary>
    /// Walks the visual ancestors on each access, nearest first, so the closest enclosing group
    /// wins; null when the chevron is not inside one.
    /// </summary>
    private RalbenorInteractiveGroup? Group => Owner.GetVisualAncestors().OfType<RalbenorInteractiveGroup>().FirstOrDefault();

    private bool IsExposed => !string.IsNullOrEmpty(AutomationProperties.GetAutomationId(Owner));

    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Button;

    protected override string? GetNameCore()
    {
        var explicitName = base.GetNameCore();
        // With no explicit name, the key is looked up through the group's localization; the fixed
        // English text is used when there is no group, no localization or a null result.
        return string.IsNullOrEmpty(explicitName)
            ? Group?.Localization?.FindLocalizedStringOrReturnTheKey(NameKey) ?? "Collapse or expand"
            : explicitName;
    }

    /// <summary>
    /// Without an automation id, the chevron drops out of both the content and control views.
    /// </summary>
    protected override bool IsContentElementCore() => IsExposed;
    protected override bool IsControlElementCore() => IsExposed;

    public void Invoke() => Activate();

    public ToggleState ToggleState => Group?.ShowContent == true ? ToggleState.On : ToggleState.Off;

    public void Toggle() => Activate();

    private void Activate()
    {
        if (!IsEnabled())
            throw new ElementNotEnabledException();

        var group = Group;
        if (group is null)
            throw new InvalidOperationException("The arrow is not in a panel.");
        if (!group.CanHideContent)
            throw new InvalidOperationException("This panel can't be closed.");

        group.ToggleCollapse();
    }
}
