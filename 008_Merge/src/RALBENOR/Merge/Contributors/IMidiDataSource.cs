using System;
using System.Collections.Generic;

using RALBENOR.Merge.Security;

namespace RALBENOR.Merge.Contributors;

/// <summary>
/// Interface for accessing MIDI Input data with transition-aware gating.
/// Returns MIDI-controlled fader values and DMX addresses for contribution.
/// </summary>
public interface IMidiDataSource : ITransitionAware
{
    /// <summary>True when MIDI faders exist (at least one fader with MIDI assignment).</summary>
    bool HasActiveMidiFaders { get; }

    /// <summary>True when MIDI input is active.</summary>
    bool IsMidiInputActive { get; }

    /// <summary>
    /// Gets MIDI-controlled fader snapshots for contribution to DMX output.
    /// The contributor scales them via MidiValueMath.
    /// </summary>
    IEnumerable<MidiFaderSnapshot> GetMidiFaders();

    /// <summary>
    /// Optional shared security context. When set by the host, this contributor's
    /// consume + ready paths can verify its state. Default: no supervision.
    /// </summary>
    RALBENOR.Merge.Security.ISecurityContext Security => null;
}

/// <summary>
/// Snapshot of a single MIDI-controlled fader's state.
/// MidiValue is the scaled 8-bit input [0,255]; MidiValueMath.Calculate must be applied internally by the contributor.
/// </summary>
public readonly struct MidiFaderSnapshot
{
    /// <summary>
    /// Identifies the fader, not its output; the output channel comes only from DmxAddress.
    /// </summary>
    public Guid FaderId { get; init; }

    /// <summary>The MIDI key that drives this fader.</summary>
    public int MidiKey { get; init; }
    /// <summary>
    /// Read only when HasMidiValue is true; the contributor skips faders without a value, so 0 here
    /// is a real value.
    /// </summary>
    public byte MidiValue { get; init; }
    public bool HasMidiValue { get; init; }
    public bool Inverted { get; init; }
    /// <summary>
    /// Minimum and Maximum are the clamp limits for the output value in MidiValueMath.Calculate.
    /// </summary>
    public double Minimum { get; init; }
    public double Maximum { get; init; }
    /// <summary>
    /// LowerBound and UpperBound set the interpolation range that MidiValue 0..255 maps onto.
    /// </summary>
    public byte LowerBound { get; init; }
    public byte UpperBound { get; init; }
    /// <summary>
    /// Flat address: universe * 512 + channel.
    /// </summary>
    public int DmxAddress { get; init; }
}
