/*
 * Records how a restore-old-settings run ended, with detail text and an optional reason key for
 * failures.
 */
using RALBENOR.Output.ProManaged.DinPixie.V2;

namespace RALBENOR.Output.ProManaged.DinPixie.Firmware;

/// <summary>
/// Outcome of running the restore-old-settings flow.
/// </summary>
public sealed record DinPixieRestoreResult(DinPixieOperationOutcome Outcome, string Detail)
{
    public string? ReasonKey { get; init; }

    /// <summary>
    /// Builds a Failed outcome and sets ReasonKey through its init accessor; results made any other
    /// way keep ReasonKey null unless an initializer sets it.
    /// </summary>
    public static DinPixieRestoreResult Failed(string detail, string reasonKey) =>
        new(DinPixieOperationOutcome.Failed, detail) { ReasonKey = reasonKey };
}
