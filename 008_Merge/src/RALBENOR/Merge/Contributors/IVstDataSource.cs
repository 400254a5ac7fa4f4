using System;
using System.Collections.Generic;

using RALBENOR.Merge.Security;

namespace RALBENOR.Merge.Contributors;

/// <summary>
/// Interface for accessing VST fader data with transition-aware gating.
/// Returns all VST-controlled fader values in a single read.
/// </summary>
public interface IVstDataSource : ITransitionAware
{
    /// <summary>True when VST faders exist (at least one fader with VST assignment).</summary>
    bool HasActiveVstFaders { get; }

    /// <summary>True when a VST endpoint is connected.</summary>
    bool IsVstConnected { get; }

    /// <summary>
    /// Optional shared security context. When set by the host, this contributor's
    /// consume + ready paths can verify its state. Default: no supervision.
    /// </summary>
    RALBENOR.Merge.Security.ISecurityContext Security => null;

    /// <summary>
    /// Gets all VST-controlled fader values for contribution to DMX output.
    /// </summary>
    IEnumerable<VstFaderSnapshot> GetVstFaders();
}

/// <summary>
/// Snapshot of a single VST-controlled fader's state.
/// </summary>
public readonly struct VstFaderSnapshot
{
    public Guid FaderId { get; init; }
    /// <summary>
    /// VST-side identifier, separate from FaderId and from the DMX address.
    /// </summary>
    public ushort VstId { get; init; }
    /// <summary>
    /// Meaningful only when HasVstValue is true, so 0 with HasVstValue false means no value.
    /// </summary>
    public byte VstValue { get; init; }
    public bool HasVstValue { get; init; }
    public bool Inverted { get; init; }
    /// <summary>
    /// Minimum and Maximum mirror the MIDI snapshot's clamp limits for the output percent.
    /// </summary>
    public double Minimum { get; init; }
    public double Maximum { get; init; }
    /// <summary>
    /// LowerBound and UpperBound mirror the MIDI snapshot's interpolation range.
    /// </summary>
    public byte LowerBound { get; init; }
    public byte UpperBound { get; init; }
    /// <summary>
    /// Flat address: universe * 512 + channel.
    /// </summary>
    public int DmxAddress { get; init; }
}
