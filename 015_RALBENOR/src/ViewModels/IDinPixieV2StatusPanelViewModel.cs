using System;
using RALBENOR.Output.ProManaged.DinPixie.V2;

namespace RALBENOR.ViewModels;

/// <summary>
/// Read-side projection of a DinPixie V2 snapshot. Drives the single status
/// slot on local device item VMs that hold a DinPixie V2 transmitter: NX gets
/// one of these, every other DinPixie V2 device (DP8808 today, future chassis
/// tomorrow) gets the mode-chooser VM whose <see cref="DP8808Status"/> shares
/// this shape for the "what mode is the unit in" answer.
/// </summary>
public interface IDinPixieV2StatusPanelViewModel
{
    /// <summary>
    /// Kind of DinPixie unit behind the snapshot.
    /// </summary>
    DinPixieUnitKind Kind { get; }
    bool HasSnapshot { get; }
    /// <summary>
    /// IsStale and LastFrameTime only mean something when HasSnapshot is true.
    /// </summary>
    bool IsStale { get; }
    DateTime LastFrameTime { get; }
}
