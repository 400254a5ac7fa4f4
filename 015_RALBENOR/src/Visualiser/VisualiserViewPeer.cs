using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;

namespace RALBENOR.Visualiser;

/// <summary>
/// The visualiser, as a whole: a pane with a read-only description of what it draws.
/// </summary>
internal sealed class VisualiserViewPeer : ControlAutomationPeer, IValueProvider
{
    public VisualiserViewPeer(VisualiserView owner) : base(owner) { }

    public bool IsReadOnly => true;
    /// <summary>
    /// The description is built afresh on every read, so it follows whatever the view draws now.
    /// </summary>
    public string Value => VisualiserAutomation.OfView((VisualiserView)Owner);
    public void SetValue(string value) => throw new InvalidOperationException("What the visualiser draws is read-only.");

    /// <summary>
    /// Reported as a pane so readers treat the view as a container of the heads and blocks rather
    /// than a control of its own.
    /// </summary>
    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Pane;
}
