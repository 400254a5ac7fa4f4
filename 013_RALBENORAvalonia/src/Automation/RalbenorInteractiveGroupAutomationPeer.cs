using System;

using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using RALBENOR.Avalonia.Views;

namespace RALBENOR.Avalonia.Automation;

/// <summary>
/// Lets a selectable group panel be selected by name (<see cref="ISelectableItem"/>): the action
/// of a click. A plain group stays an unnamed container.
/// </summary>
internal sealed class RalbenorInteractiveGroupAutomationPeer : ControlAutomationPeer, ISelectionItemProvider
{
    public RalbenorInteractiveGroupAutomationPeer(RalbenorInteractiveGroup owner) : base(owner)
    {
    }

    private ISelectableItem? Selectable
    {
        get
        {
            // Only an item that declares itself selectable makes the panel a list item; otherwise
            // it stays a bare container.
            var item = UiSelection.GetItem(Owner);
            return item is { IsSelectable: true } ? item : null;
        }
    }

    /// <summary>
    /// Type, content and control flags all follow the same check, so a plain group stays out of the
    /// control view.
    /// </summary>
    protected override AutomationControlType GetAutomationControlTypeCore() =>
        Selectable is null ? AutomationControlType.None : AutomationControlType.ListItem;

    protected override bool IsContentElementCore() => Selectable is not null;
    protected override bool IsControlElementCore() => Selectable is not null;

    /// <summary>
    /// Without a selectable item the selection provider is withheld, so callers don't see a pattern
    /// that would only throw.
    /// </summary>
    protected override object? GetProviderCore(Type providerType) =>
        providerType == typeof(ISelectionItemProvider) && Selectable is null
            ? null
            : base.GetProviderCore(providerType);

    /// <summary>
    /// A plain group always reports not selected.
    /// </summary>
    public bool IsSelected => Selectable?.IsSelected ?? false;
    public ISelectionProvider? SelectionContainer => null;

    public void Select()
    {
        // The selectable item is read again at call time; it may have stopped being selectable
        // since the peer was queried.
        if (!IsEnabled())
            throw new ElementNotEnabledException();
        (Selectable ?? throw new InvalidOperationException("This panel is not selected by a click.")).Select();
    }

    // Selection is single here; there is no set to extend or shrink.
    void ISelectionItemProvider.AddToSelection() => throw new NotSupportedException();
    void ISelectionItemProvider.RemoveFromSelection() => throw new NotSupportedException();
}
