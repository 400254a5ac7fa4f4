using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Input;

namespace RALBENOR.Avalonia.Automation;

/// <summary>
/// Presents a fixture panel to UI Automation: named ("Sapphire Strobe 1"), and an
/// <see cref="IInvokeProvider"/> whose action is a click on the panel.
/// </summary>
internal sealed class FixturePanelAutomationPeer : ControlAutomationPeer, IInvokeProvider
{
    public FixturePanelAutomationPeer(FixturePanel owner) : base(owner)
    {
    }

    private FixturePanel Panel => (FixturePanel)Owner;

    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Group;

    protected override string? GetNameCore()
    {
        var explicitName = base.GetNameCore();
        // With no explicit name the panel is named after its fixture; an empty explicit name
        // counts as none.
        return string.IsNullOrEmpty(explicitName) ? Panel.FixtureName : explicitName;
    }

    protected override bool IsContentElementCore() => true;
    protected override bool IsControlElementCore() => true;

    public void Invoke()
    {
        if (!IsEnabled())
            throw new ElementNotEnabledException();
        // Invoke is a click with no modifiers, through the same path as pointer input.
        Panel.ClickFromUser(KeyModifiers.None);
    }
}
