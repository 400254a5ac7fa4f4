/*
 * While the data source reports live automations, this contributor asks it for the contributions
 * at the tick's timestamp and converts each flat address into a universe and channel. It sends
 * them to the merge engine as one batch, keeping each entry's own source type. The blend mode
 * value is fixed at construction, and transition begin and end are forwarded to the data source.
 */
using System;
using System.Runtime.CompilerServices;

using RALBENOR.Merge.Security;
using RALBENOR.Merge.Service;

namespace RALBENOR.Merge.Contributors;

public sealed class LiveAutomationOverlayContributor : AlwaysReadyContributorBase
{
    private readonly ILiveAutomationOverlayDataSource _dataSource;
    private readonly int _sourceInstance;
    /// <summary>
    /// Reused across ticks and grown on demand; only the first written entries of the current call
    /// are sent.
    /// </summary>
    private Contribution[] contributionBuffer = new Contribution[InitialBufferSize];
    private const int InitialBufferSize = 64;

    public LiveAutomationOverlayContributor(ILiveAutomationOverlayDataSource dataSource, int instanceId = 0)
    {
        _dataSource = dataSource ?? throw new ArgumentNullException(nameof(dataSource));
        _sourceInstance = instanceId;
        // Every contribution from this instance carries blend mode value 1.
        SetEffectiveBlendMode(1);
    }

    public override SourceType SourceType => SourceType.Automation;
    public override int SourceInstance => _sourceInstance;
    public override int DefaultPriority => 243;
    /// <summary>
    /// Uses the same flag that makes Contribute return early.
    /// </summary>
    public override bool IsActive => _dataSource.HasLiveAutomations;

    protected override void OnTransitionBeginCore() { _dataSource.OnTransitionBegin(); }
    protected override void OnTransitionEndCore() { _dataSource.OnTransitionEnd(); }
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public override void Contribute(IMergeEngine engine, long timestamp)
    {
        if (!_dataSource.HasLiveAutomations) return;

        int written = 0;
        foreach (var c in _dataSource.GetContributions(timestamp))
        {
            // DmxAddress is pre-calculated as (universe * 512) + channel
            int universe = c.DmxAddress / ProgramFadeChannelPlan.ChannelsPerUniverse;
            int channel = c.DmxAddress % ProgramFadeChannelPlan.ChannelsPerUniverse;
            // Checked per entry because the count isn't known in advance; the 65th entry doubles
            // 64 slots to 128.
            EnsureBuffer(written + 1);
            contributionBuffer[written++] = new Contribution(
                universe, channel, c.Value, EffectivePriority, EffectiveBlendMode, timestamp, c.Source, _sourceInstance);
        }
        if (written > 0)
            engine.ContributeBatch(contributionBuffer.AsSpan(0, written));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void EnsureBuffer(int required)
    {
        if (contributionBuffer == null || contributionBuffer.Length < required)
            Array.Resize(ref contributionBuffer, Math.Max(required, (contributionBuffer?.Length ?? InitialBufferSize) * 2));
    }
}
