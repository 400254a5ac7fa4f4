using System;

namespace RALBENOR.Output.ProManaged.DinPixie.Firmware;

/// <summary>What the user is offered when an update fails</summary>
[Flags]
public enum DinPixieFirmwareRecovery
{
  None = 0,
  /// <summary>
  /// Flags, so both offers can be shown together.
  /// </summary>
  PowerCycleThenRetry = 1,
  RetryWithPadding = 2
}
