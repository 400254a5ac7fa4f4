using System;
using System.Linq;

using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.VisualTree;
using RALBENOR.Avalonia.Views;

namespace RALBENOR.Avalonia.Automation;

/// <summary>
/// Presents the optional header button to UI Automation: a named button, or — when its view
/// model is a toggle — a toggle whose state is its <c>ToggleState</c>.
/// </summary>
/// <remarks>
/// The action is the host's own <see cref="IHeaderButtonHost.ActivateHeaderButton"/>, found on
/// the visual ancestors.
/// </remarks>
internal sealed class HeaderButtonAutomationPeer : ControlAutomationPeer, IInvokeProvider, IToggleProvider
{
    public HeaderButtonAutomationPeer(HeaderButtonArea owner) : base(owner)
    {
    }

    /// <summary>
    /// The view model comes from the data context; when it is absent the area has no name, no
    /// toggle, and can't be activated.
    /// </summary>
    private HeaderButtonViewModel? Button => Owner.DataContext as HeaderButtonViewModel;

    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Button;

    protected override string? GetNameCore()
    {
        var explicitName = base.GetNameCore();
        // Without an explicit name the view model's tooltip names the button; it may be null.
        return string.IsNullOrEmpty(explicitName) ? Button?.ToolTip : explicitName;
    }

    protected override bool IsContentElementCore() => true;
    protected override bool IsControlElementCore() => true;

    // IToggleProvider is exposed only when the view model is a toggle button: a plain button
    // has no toggle state to report.
    protected override object? GetProviderCore(Type providerType) =>
        providerType == typeof(IToggleProvider) && Button is not { IsToggleButton: true }
            ? null
            : base.GetProviderCore(providerType);

    public void Invoke() => Activate();

    /// <summary>
    /// The state is On only when the view model's ToggleState is exactly true; null or false reads
    /// Off.
    /// </summary>
    public ToggleState ToggleState => Button?.ToggleState == true ? ToggleState.On : ToggleState.Off;

    public void Toggle() => Activate();

    private void Activate()
    {
        if (!IsEnabled())
            throw new ElementNotEnabledException();

        var button = Button;
        // No host is searched for when there is no view model, so both cases end in the same
        // refusal below.
        var host = button is null
            ? null
            : Owner.GetVisualAncestors().OfType<IHeaderButtonHost>().FirstOrDefault();
        // The nearest ancestor that hosts header buttons handles the press; without one there is
        // nothing to run it.
        if (host is null)
            throw new InvalidOperationException("The header button is not in a group or fixture panel.");

        // The area itself is passed as the sender.
        host.ActivateHeaderButton(button!, Owner);
    }
}
