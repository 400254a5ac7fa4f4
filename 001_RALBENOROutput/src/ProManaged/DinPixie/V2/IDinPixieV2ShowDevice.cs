using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Output.ProManaged.StandaloneShow;

namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>
/// What the show-handling layer says about a unit without reaching for the protocol class that
/// implements it.
/// </summary>
public interface IDinPixieV2ShowDevice
{
  IEshowSerializer EshowSerializer { get; }
  DinPixieShowTransfers Transfers { get; }
  /// <summary>
  /// Reads a range of the show starting at offset.
  /// </summary>
  Task<DinPixieShowReadResult> ReadAsync(uint offset, uint length, IProgress<DinPixieShowProgress>? progress, CancellationToken cancellationToken);
  /// <summary>
  /// The outputs name which of the unit's outputs play or stop.
  /// </summary>
  Task<DinPixieV2ShowTest> PlayAsync(IReadOnlyCollection<byte> outputs, CancellationToken cancellationToken);
  Task<DinPixieV2ShowTest> StopAsync(IReadOnlyCollection<byte> outputs, CancellationToken cancellationToken);
  /// <summary>
  /// Keyed by output number.
  /// </summary>
  Task<DinPixieV2ConfigChange> SetShowRangesAsync(IReadOnlyDictionary<byte, DinPixieShowRange> ranges, CancellationToken cancellationToken);
}
