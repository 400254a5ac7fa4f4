using System;
using System.Collections.Generic;
using RALBENOR.Merge;

namespace RALBENOR.Output.Transform;

/// <summary>
///   Turns a live merged frame into what one output's DMX bytes hold once the
///   output's properties have acted on it: output dimmer/curve, each per-type
///   dimmer with its gamma and each fixture's virtual dimmer.
/// </summary>
public interface IOutputTransform
{
  /// <summary>
  /// The bytes are changed in place in output; the span must be the universe's length. The poison
  /// argument defaults to none.
  /// </summary>
  void Apply(IOutputSnapshot snapshot, int universeIndex, Span<byte> output, double masterLevel, ChannelTypeMap.Snapshot mapSnapshot, ReadOnlySpan<ChannelTypeMap.VirtualDimmerEntry> virtualDimmerFixtures, IReadOnlyDictionary<Guid, byte> virtualDimmerValues, in OutputPoison poison = default);
}
