namespace RALBENOR.Merge.Contributors;

using System;
using System.Runtime.CompilerServices;
using RALBENOR.Merge;
using RALBENOR.Merge.Service;

/// <summary>
/// Merge contributor for <see cref="SourceType.FaderBase"/>.
/// Reads fader base dimmer levels and produces DMX contributions.
/// </summary>
public sealed partial class FaderBaseContributor : AlwaysReadyContributorBase
{
    private readonly IFaderBaseDataSource _dataSource;
    private readonly int _instanceId;
    private Contribution[] _buffer;
    private long _lastProjectionVersion;

    private const int MaxFaders = 512;

    /// <summary>
    /// Constructs a fader-base contributor bound to a specific data source.
    /// </summary>
    /// <param name="dataSource">Fader base data source providing fader state.</param>
    /// <param name="instanceId">Opaque identifier for multi-source layering (0 for single-instance).</param>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="dataSource"/> is null.</exception>
    public FaderBaseContributor(IFaderBaseDataSource dataSource, int instanceId = 0)
    {
        _dataSource = dataSource ?? throw new ArgumentNullException(nameof(dataSource));
        _instanceId = instanceId;
        // Capacity starts at one 512-channel universe, and EnsureCapacity doubles it from there.
        _buffer = new Contribution[512]; // one universe
    }

    /// <summary>Spec-locked source kind for the FaderBase contributor.</summary>
    public override SourceType SourceType => SourceType.FaderBase;

    /// <summary>Per-instance identifier. 0 = single-source; positive values enable parallel layering.</summary>
    public override int SourceInstance => _instanceId;

    /// <summary>True when the data source has at least one fader to project.</summary>
    public override bool IsActive => _dataSource.HasFaders;

    /// <summary>Default merge priority (0).</summary>
    public override int DefaultPriority => 0;

    /// <summary>
    /// Propagates transition start to the data source.
    /// </summary>
    protected override void OnTransitionBeginCore()
    {
        // The base class has already set the transitioning state and reset the stable-frame window
        // before the data source is told.
        _dataSource.OnTransitionBegin();
    }

    /// <summary>
    /// Propagates transition settle to the data source.
    /// </summary>
    protected override void OnTransitionEndCore()
    {
        // The data source hears about the settle only after the base state is cleared.
        _dataSource.OnTransitionEnd();
    }

    /// <summary>
    /// Writes every fader's value, then locks the channels of locked faders so no other source
    /// changes them this frame.
    /// </summary>
    public override void Contribute(IMergeEngine engine, long timestamp)
    {
        var faders = _dataSource.GetFaders().Span;
        EnsureCapacity(faders.Length);
        int count = 0;
        for (int i = 0; i < faders.Length; i++)
        {
            var fader = faders[i];
            if (fader.DmxAddress < 0) continue;
            _buffer[count++] = new Contribution(
                fader.DmxAddress / ProgramFadeChannelPlan.ChannelsPerUniverse, fader.DmxAddress % ProgramFadeChannelPlan.ChannelsPerUniverse, fader.Value, EffectivePriority, EffectiveBlendMode, timestamp, SourceType.FaderBase, _instanceId);
        }

        if (count > 0)
            engine.ContributeBatch(_buffer.AsSpan(0, count));

        for (int i = 0; i < faders.Length; i++)
        {
            if (faders[i].IsLocked && faders[i].DmxAddress >= 0)
                engine.SetChannelLocked(faders[i].DmxAddress, true);
        }
    }

    /// <summary>
    /// Double contribution buffer capacity when a frame's faders exceed it.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void EnsureCapacity(int needed)
    {
        if (_buffer == null || _buffer.Length < needed)
        {
            // The fallback of 512 applies only when the buffer is null, and matches the initial
            // capacity.
            int newSize = Math.Max(needed, (_buffer?.Length ?? 512) * 2);
            Array.Resize(ref _buffer, newSize);
        }
    }
}
