using System;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using RALBENOR.Avalonia.Models;
using RALBENOR.Avalonia.Views.Controls;

namespace RALBENOR.Avalonia.Automation;

/// <summary>
/// The project setup's universe run, as one automatable value —
/// <see cref="RalbenorUniverseRun.RequestRun"/> is its single write gateway, so automation and clicks
/// share one guarded path.
/// </summary>
internal sealed class RalbenorUniverseRunAutomationPeer : ControlAutomationPeer, IValueProvider
{
    public RalbenorUniverseRunAutomationPeer(RalbenorUniverseRun owner) : base(owner)
    {
    }

    private RalbenorUniverseRun Run => (RalbenorUniverseRun)Owner;

    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Custom;
    protected override bool IsContentElementCore() => true;
    protected override bool IsControlElementCore() => true;

    // Closed while the control is not editable — SetValue then refuses.
    public bool IsReadOnly => !Run.IsEditable;
    /// <summary>
    /// The value reads back in the run's own text form, for SetValue to parse again.
    /// </summary>
    public string Value => Run.Run.ToString();

    // One universe ("2") or a run of adjacent universes ("1-3").
    public void SetValue(string? value)
    {
        if (!IsEnabled())
            throw new ElementNotEnabledException();
        // The editable check comes before parsing, so even a valid string is refused while the run
        // is locked.
        if (IsReadOnly)
            throw new InvalidOperationException("The universes can't be changed right now.");
        // A string that doesn't parse to a run is rejected before RequestRun is called, so the
        // control is never handed an invalid run.
        if (UniverseRun.Parse(value) is not { } run)
            throw new ArgumentException(
                $"'{value}' is not a run of adjacent universes between 1 and 4 ('2' or '1-3').", nameof(value));
        Run.RequestRun(run);
    }
}
