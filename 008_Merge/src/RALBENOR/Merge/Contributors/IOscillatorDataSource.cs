using System;
using System.Collections.Generic;

using RALBENOR.Merge.Security;

namespace RALBENOR.Merge.Contributors;

/// <summary>
/// Interface for accessing Oscillator data with transition-aware gating.
/// Returns per-oscillator configuration so the contributor can compute
/// the oscillator output per fader.
/// </summary>
public interface IOscillatorDataSource : ITransitionAware
{
    /// <summary>PPQ position used to compute the oscillator phase.</summary>
    double CurrentPpqPosition { get; }

    /// <summary>True when any oscillators are configured.</summary>
    bool HasActiveOscillators { get; }

    /// <summary>
    /// Advances the transport based on the given timestamp.
    /// Must be called once per Contribute tick before GetOscillators reads the phase.
    /// </summary>
    void AdvanceTransport(long timestamp);

    /// <summary>
    /// Gets oscillator data with their associated faders.
    /// </summary>
    IEnumerable<OscillatorSnapshot> GetOscillators();

    /// <summary>
    /// Optional shared security context. When set by the host, this contributor's
    /// consume + ready paths can verify its state. Default: no supervision.
    /// </summary>
    RALBENOR.Merge.Security.ISecurityContext Security => null;
}

/// <summary>
/// Snapshot of an oscillator's configuration and its associated faders.
/// </summary>
public readonly struct OscillatorSnapshot
{
    /// <summary>
    /// Only running oscillators whose Func is not Off produce output.
    /// </summary>
    public Guid Id { get; init; }
    public bool IsRunning { get; init; }
    public OscillatorFunc Func { get; init; }
    /// <summary>
    /// Speed and PhaseNormalized feed OscillatorMath.ComputePhase together with the transport PPQ
    /// position.
    /// </summary>
    public double Speed { get; init; }
    public double PhaseNormalized { get; init; }
    /// <summary>
    /// Passed to the waveform as its shape parameter, such as the duty cycle for Square or the skew
    /// for Triangle.
    /// </summary>
    public double ShapeNormalized { get; init; }
    /// <summary>
    /// Phase step added between faders, so one oscillator can run a chase across its fader list.
    /// </summary>
    public double ChaseNormalized { get; init; }
    public double Amount { get; init; }
    /// <summary>
    /// Order matters: each fader that produces output moves the chase phase on for the next one.
    /// </summary>
    public IReadOnlyList<FaderOscillatorData> Faders { get; init; }
}

/// <summary>
/// Per-fader data within an oscillator for output computation.
/// BaseValue is the fader value before the oscillator is applied.
/// </summary>
public readonly struct FaderOscillatorData
{
    /// <summary>
    /// The oscillator output is computed relative to this value, not from zero.
    /// </summary>
    public double BaseValue { get; init; }
    public bool Inverted { get; init; }
    /// <summary>
    /// Flat address: universe * 512 + channel.
    /// </summary>
    public int DmxAddress { get; init; }
}
