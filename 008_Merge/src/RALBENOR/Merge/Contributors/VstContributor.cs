using System;
using System.Threading;
using System.Runtime.CompilerServices;
using RALBENOR.Merge.Security;
using RALBENOR.Merge.Service;

namespace RALBENOR.Merge.Contributors;

/// <summary>
/// Per-VST-instance input contributor. Reads the bridge state via <see cref="IVstDataSource"/>,
/// maps each fader's 0..255 VST value through <c>[Lower, Upper]</c> bounds (and
/// <c>[Minimum, Maximum]</c> clamps), applies the Inverted flag, and emits one
/// contribution per DMX touch point.
/// </summary>
/// <remarks>
/// Priority is fixed at <see cref="Contribution.PriorityVstBase"/>, independent of the instance.
/// </remarks>
public sealed class VstContributor : IContributor
{
    private readonly IVstDataSource _dataSource;
    private readonly int            _instanceId;

    // Reused per-frame buffer — sized to expected max across one tick.
    private Contribution[] _buf;
    private long           _framesSinceLastSecurityCheck;

    private const int ExpectedMaxContributions = 64;

    /// <summary>
    /// The check period reuses the numeric value of the Programmer priority constant as a frame
    /// count.
    /// </summary>
    private static readonly int SecurityCheckPeriodContributesFrames = Contribution.PriorityProgrammer;

    // Blend-mode override. Sentinel -1 means "no override".
    private volatile int _effectiveBlendMode = -1;   // -1 = not yet resolved

    /// <inheritdoc/>
    public int EffectivePriority
        => DefaultPriority;

    /// <inheritdoc/>
    public BlendMode EffectiveBlendMode
    {
        get
        {
            // The field is read once into a local, so the sign test and the cast below both use
            // the same value.
            var v = _effectiveBlendMode;
            // Negative = nothing resolved yet; fall back to the LTP default.
            if (v < 0) return BlendMode.LatestTouchWins;
            // Any non-negative int is cast to BlendMode without a range check.
            return (BlendMode)v;
        }
    }

    /// <summary>
    /// Sets the blend-mode override. -1 reverts to the fallback. Read by
    /// <see cref="EffectiveBlendMode"/> on the next per-tick contribution build.
    /// </summary>
    /// <param name="blendMode">The blend-mode int override, or <c>-1</c> to clear.</param>
    public void SetEffectiveBlendMode(int blendMode) {
        _effectiveBlendMode = blendMode;
    }

    /// <summary>
    /// Creates a VST contributor wired to a bridge-state data source.
    /// </summary>
    /// <param name="dataSource">The plugin VST-state data source; must not be <c>null</c>.</param>
    /// <param name="instanceId">Per-process instance id forwarded for diagnostics.</param>
    public VstContributor(IVstDataSource dataSource, int instanceId = 0)
    {
        _dataSource = dataSource ?? throw new ArgumentNullException(nameof(dataSource));
        _instanceId = instanceId;
        _buf = new Contribution[ExpectedMaxContributions];
    }

    /// <inheritdoc/>
    public SourceType SourceType   => SourceType.Vst;

    /// <inheritdoc/>
    public int        SourceInstance => _instanceId;

    /// <inheritdoc/>
    public bool       IsActive     => _dataSource.HasActiveVstFaders && _dataSource.IsVstConnected;

    /// <inheritdoc/>
    public int DefaultPriority
        => Contribution.PriorityVstBase;

    /// <inheritdoc/>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    public void Contribute(IMergeEngine engine, long timestamp)
    {
        // IsActive also checks the connection. This early exit checks only the fader flag, so a
        // disconnected bridge can still emit values here.
        if (!_dataSource.HasActiveVstFaders) return;

        int count = 0;
        foreach (var f in _dataSource.GetVstFaders())
        {
            // A VstId of 0 marks a fader with no channel assigned.
            if (f.VstId == 0)         continue;   // not assigned to a VST channel
            if (!f.HasVstValue)       continue;   // VST hasn't pushed a value for this fader yet

            var dmxValue = MapToDmx(f);

            //   universe = address / width,  channel = address % width
            int universe = f.DmxAddress / ProgramFadeChannelPlan.ChannelsPerUniverse;
            int channel  = f.DmxAddress % ProgramFadeChannelPlan.ChannelsPerUniverse;

            EnsureBufferCapacity(count + 1);
            // Every contribution gets the same priority and blend mode. Both are read again for
            // each fader, so a concurrent override can make one batch mixed.
            _buf[count++] = new Contribution(
                universe,
                channel,
                dmxValue,
                EffectivePriority,
                EffectiveBlendMode,
                timestamp,
                SourceType.Vst,
                _instanceId);
        }

        // Only the filled prefix of the reused buffer is passed. Entries from earlier frames past
        // count are never sent.
        if (count > 0)
            engine.ContributeBatch(_buf.AsSpan(0, count));

        // Periodically poison the security store if a fader reports a VST id beyond
        // the expected channel count.
        if (Interlocked.Increment(ref _framesSinceLastSecurityCheck) % SecurityCheckPeriodContributesFrames == 0)
        {
            var ctx = _dataSource.Security;
            // The scan is skipped when there is no security context or the expected channel count
            // is zero or less.
            if (ctx != null && ctx.ExpectedMaxVstChannels > 0)
            {
                foreach (var f in _dataSource.GetVstFaders())
                {
                    // The limit is converted to uint so the comparison matches the unsigned type
                    // of VstId.
                    if (f.VstId > (uint)ctx.ExpectedMaxVstChannels)
                    {
                        ctx.PoisonStore.Poison(PoisonSource.VstPlugin);
                        // One offending fader is enough. The scan stops after the first poisoning.
                        return;
                    }
                }
            }
        }
    }

    // ---- Math helpers --------------------------------------------------------

    /// <summary>
    /// Maps a fader's hardware-side 0..255 value through its per-fader bounds and
    /// output clamp range, then optionally inverts. Pure function — no IO.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static byte MapToDmx(VstFaderSnapshot f)
    {
        // 0..255 → lower..upper
        double normalized = f.VstValue / 255.0;
        double span       = f.UpperBound - f.LowerBound;
        // Example: a VST value of 51 with bounds 10..110 gives 10 + 0.2 × 100 = 30.
        double postBounds = f.LowerBound + normalized * span;

        // Apply Inverted: out = Maximum - (post-bounds value)
        double inverted   = f.Inverted ? (f.Maximum - postBounds) : postBounds;

        // Clamp to [Minimum, Maximum]
        double clamped    = Math.Clamp(inverted, f.Minimum, f.Maximum);

        // Final clamp to DMX byte range
        return (byte)Math.Clamp(clamped, 0, 255);
    }

    // ---- Buffer growth ------------------------------------------------------

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private void EnsureBufferCapacity(int required)
    {
        if (_buf == null || _buf.Length < required)
        {
            int newLen = Math.Max(required, (_buf?.Length ?? ExpectedMaxContributions) * 2);
            Array.Resize(ref _buf, newLen);
        }
    }
}
