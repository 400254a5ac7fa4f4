using System;
using RALBENOR.Merge.Analytics;
using RALBENOR.Merge.Service;

namespace RALBENOR.Merge.Contributors;

/// <summary>
/// Contributes the plugin's slider-target values (Programmer fader set) every frame.
/// Reads the per-fader Programmer state via <see cref="IProgrammerDataSource"/>.
/// </summary>
public sealed class ProgrammerContributor : AlwaysReadyContributorBase
{
    private readonly IProgrammerDataSource _dataSource;
    private readonly int                   _instanceId;

    // Reused across frames; grown on demand.
    private Contribution[] _contributionBuffer;

    /// <summary>
    /// This counter is never read or written anywhere else in this class.
    /// </summary>
    private long _contributionsEmittedInFrame;

    private bool _useYGarbage = true;

    private const int ExpectedMaxContributions = 64;

    /// <summary>
    /// Creates a Programmer contributor wired to a plugin-side data source.
    /// </summary>
    /// <param name="dataSource">The plugin's data source implementation; must not be <c>null</c>.</param>
    /// <param name="instanceId">Per-process instance id forwarded into emitted contributions for diagnostics.</param>
    public ProgrammerContributor(IProgrammerDataSource dataSource, int instanceId = 0)
    {
        // The data source is dereferenced on every IsActive read and on every transition callback,
        // so it is rejected here at construction.
        _dataSource  = dataSource ?? throw new ArgumentNullException(nameof(dataSource));
        _instanceId  = instanceId;
        _contributionBuffer = new Contribution[ExpectedMaxContributions];
        // This contributor starts out in Override mode. That is set through the base class, not
        // left at its default.
        SetEffectiveBlendMode((int)BlendMode.Override);
    }

    /// <inheritdoc/>
    public override SourceType SourceType   => SourceType.Programmer;

    /// <inheritdoc/>
    public override int SourceInstance      => _instanceId;

    /// <inheritdoc/>
    public override bool IsActive           => _dataSource.HasProgrammerFaders;

    /// <inheritdoc/>
    public override int DefaultPriority     => Contribution.PriorityProgrammer;

    /// <summary>
    /// Bridges the start-of-transition signal through to the plugin data source so
    /// the source can decide how to freeze (or not).
    /// </summary>
    protected override void OnTransitionBeginCore()
    {
        // The hook only forwards the signal. Whether the values freeze is decided entirely by the
        // data source.
        _dataSource.OnTransitionBegin();
    }

    /// <summary>
    /// Bridges the end-of-transition signal through to the plugin data source.
    /// </summary>
    protected override void OnTransitionEndCore()
    {
        _dataSource.OnTransitionEnd();
    }

    /// <inheritdoc/>
    public override void Contribute(IMergeEngine engine, long timestamp)
    {
        var faders = _dataSource.GetProgrammerFaders().Span;
        EnsureBufferCapacity(faders.Length);
        int written = 0;
        foreach (var fader in faders)
        {
            if (fader.DmxAddress < 0) continue;
            _contributionBuffer[written++] = new Contribution(
                fader.DmxAddress / ProgramFadeChannelPlan.ChannelsPerUniverse, fader.DmxAddress % ProgramFadeChannelPlan.ChannelsPerUniverse, fader.Value, EffectivePriority, EffectiveBlendMode, timestamp, SourceType.Programmer, _instanceId);
        }

        if (written > 0)
            engine.ContributeBatch(_contributionBuffer.AsSpan(0, written));
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private void EnsureBufferCapacity(int required)
    {
        if (_contributionBuffer == null || _contributionBuffer.Length < required)
        {
            // Capacity at least doubles when it grows, so repeated growth costs amortised constant
            // time per slot. The existing contents are kept.
            var newLen = Math.Max(required, (_contributionBuffer?.Length ?? ExpectedMaxContributions) * 2);
            System.Array.Resize(ref _contributionBuffer, newLen);
        }
    }
}
