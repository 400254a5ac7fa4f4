using System;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using RALBENOR.Avalonia.Automation;

namespace RALBENOR.Avalonia.Views;

/// <summary>
/// Border subclass for the Group header button area. It is styled as a
/// plain <see cref="Border"/> and exposed to accessibility through
/// <see cref="HeaderButtonAutomationPeer"/>.
/// </summary>
public sealed class HeaderButtonArea : Border
{
    /// <summary>
    /// Uses the Border style key, so this control picks up Border styles instead of needing its
    /// own.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Border);

    /// <summary>
    /// Gives accessibility tools a header button peer for this area instead of the plain Border
    /// peer.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer()
        => new HeaderButtonAutomationPeer(this);
}
