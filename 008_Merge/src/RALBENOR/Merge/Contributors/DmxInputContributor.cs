namespace RALBENOR.Merge.Contributors;

using System;
using System.Runtime.CompilerServices;
using RALBENOR.Merge;
using RALBENOR.Merge.Service;

/// <summary>
/// Merge contributor for <see cref="SourceType.Dmx"/> (priority 95).
/// Reads external DMX input values and produces direct-passthrough DMX contributions.
///
/// Unlike the audio contributor, DMX input has no envelope smoothing —
/// the external value passes through as-is.
///
/// Stateless — no envelope state.
/// Hot path: <see cref="Contribute"/> is zero-allocation in steady state.
/// </summary>
public sealed class DmxInputContributor : IContributor
{
    private readonly IDmxInputDataSource _dataSource;
    private readonly int _instanceId;
    private Contribution[] _buffer;
    private const int MaxFaders = 64;

    /// <summary>Live effective priority. Defaults to DefaultPriority.</summary>
    public int EffectivePriority => DefaultPriority;

    /// <summary>Live effective blend mode — reflects UI-driven layering mode selection.</summary>
    public BlendMode EffectiveBlendMode => _effectiveBlendMode < 0 ? BlendMode.LTP : (BlendMode)_effectiveBlendMode;

    /// <summary>Set the effective blend mode (AI/UI/API-driven). Call before Contribute().</summary>
    public void SetEffectiveBlendMode(int blendMode) => _effectiveBlendMode = blendMode;

    private volatile int _effectiveBlendMode = -1; // -1 = use DefaultBlendMode

    /// <summary>
    /// Constructs a DMX input contributor bound to a specific data source.
    /// </summary>
    /// <param name="dataSource">The DMX input data source providing faders and input values.</param>
    /// <param name="instanceId">Source instance ID for multi-source layering.</param>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="dataSource"/> is null.</exception>
    public DmxInputContributor(IDmxInputDataSource dataSource, int instanceId = 0)
    {
        // A null source is rejected so later calls need no null checks.
        _dataSource = dataSource ?? throw new ArgumentNullException(nameof(dataSource));
        _instanceId = instanceId;
        _buffer = new Contribution[25];
    }

    /// <summary>Spec-locked source kind: Dmx.</summary>
    public SourceType SourceType => SourceType.Dmx;

    /// <summary>Instance ID for multi-source layering.</summary>
    public int SourceInstance => _instanceId;

    /// <summary>True when the DMX input device is producing values.</summary>
    public bool IsActive => _dataSource.HasActiveDmxInputFaders ? _dataSource.IsDmxInputActive : false;

    /// <summary>Default merge priority for direct DMX passthrough.</summary>
    public int DefaultPriority => 95;

    /// <summary>
    /// Produces DMX contributions for all active DMX input-bound faders.
    /// Direct passthrough — no envelope state.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void Contribute(IMergeEngine engine, long timestamp)
    {
        // As in the audio contributor, only the fader flag gates output. IsDmxInputActive does not
        // stop Contribute.
        if (!_dataSource.HasActiveDmxInputFaders) return;

        int count = 0;
        foreach (DmxInputFaderSnapshot fader in _dataSource.GetDmxInputFaders())
        {
            // Read external DMX input value for this fader's bound channel
            byte value = _dataSource.GetInputValue(fader.InputUniverse, fader.InputChannel);

            // The same universe × 512 + channel split is used, so address 513 maps to universe 1,
            // channel 1.
            int universe = fader.DmxAddress / ProgramFadeChannelPlan.ChannelsPerUniverse;
            int channel = fader.DmxAddress % ProgramFadeChannelPlan.ChannelsPerUniverse;

            // Growing inline before the write keeps the index within bounds. The array at least
            // doubles, so steady-state frames do not allocate.
            if (_buffer == null || _buffer.Length <= count)
            {
                int newSize = Math.Max(count + 1, (_buffer?.Length ?? 25) * 2);
                Array.Resize(ref _buffer, newSize);
            }
            _buffer[count++] = new Contribution(
                universe, channel, value,
                EffectivePriority, EffectiveBlendMode,
                timestamp, SourceType.Dmx, _instanceId
            );
        }

        // An empty frame skips the engine call.
        if (count > 0)
            engine.ContributeBatch(_buffer.AsSpan(0, count));
    }
}

/// <summary>
/// Lightweight per-fader DMX input snapshot consumed by the merge layer.
/// </summary>
public readonly struct DmxInputFaderSnapshot
{
    /// <summary>Fader identifier.</summary>
    public Guid FaderId { get; init; }
    /// <summary>External DMX input universe this fader listens on.</summary>
    public ushort InputUniverse { get; init; }
    /// <summary>External DMX input channel this fader listens on.</summary>
    public ushort InputChannel { get; init; }
    /// <summary>Baked absolute DMX address where this fader channel maps to (universe × 512 + channel).</summary>
    public int DmxAddress { get; init; }
}
