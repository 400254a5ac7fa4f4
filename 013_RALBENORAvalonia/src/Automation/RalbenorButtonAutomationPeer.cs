using System;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using RALBENOR.Avalonia.Views.Controls;

namespace RALBENOR.Avalonia.Automation;

using RalbenorButton = RALBENOR.Avalonia.Views.Controls.RalbenorButton;

/// <summary>
/// Presents <see cref="RalbenorButton"/> to UI Automation: an <see cref="IInvokeProvider"/>
/// whose invocation is exactly a click — it calls the button's own activation path
/// (<see cref="RalbenorButton.Activate"/>).
/// </summary>
internal sealed class RalbenorButtonAutomationPeer : ControlAutomationPeer, IInvokeProvider, IToggleProvider
{
    public RalbenorButtonAutomationPeer(RalbenorButton owner) : base(owner)
    {
    }

    private RalbenorButton Button => (RalbenorButton)Owner;

    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Button;

    protected override string? GetNameCore()
    {
        var explicitName = base.GetNameCore();
        // With no explicit name the button's own text names it; an empty explicit name counts as
        // none.
        return string.IsNullOrEmpty(explicitName) ? Button.Text : explicitName;
    }

    protected override bool IsContentElementCore() => true;

    protected override bool IsControlElementCore() => true;

    // Only a Toggle-mode button exposes IToggleProvider: the provider's state should
    // describe real state, which a Momentary button doesn't have.
    protected override object? GetProviderCore(Type providerType) =>
        providerType == typeof(IToggleProvider) && Button.Mode != RalbenorButtonMode.Toggle
            ? null
            : base.GetProviderCore(providerType);

    public void Invoke()
    {
        // A disabled button refuses before Activate runs, so automation can't press what a pointer
        // can't.
        EnsureEnabled();
        Button.Activate();
    }

    /// <summary>
    /// Anything but toggled reads as Off; there is no indeterminate state.
    /// </summary>
    public ToggleState ToggleState => Button.IsToggled ? ToggleState.On : ToggleState.Off;

    /// <summary>
    /// Toggling goes through the same Activate path as a click; the new state is whatever the
    /// button does with that press.
    /// </summary>
    public void Toggle()
    {
        EnsureEnabled();
        Button.Activate();
    }

    private void EnsureEnabled()
    {
        if (!IsEnabled())
            throw new ElementNotEnabledException();
    }
}
