/*
 * Each tick, while LED mapping is active, this contributor reads the LED engine's 16-bit levels
 * and splits each one into a coarse byte and a fine byte. It converts each flat DMX address into a
 * universe and channel and sends everything to the merge engine in one batch. Transition begin and
 * end are forwarded to the data source. Readiness after a transition waits for two stable frames
 * only when active content declares LED mapping.
 */
using System;

using RALBENOR.Merge.Security;
using RALBENOR.Merge.Service;

namespace RALBENOR.Merge.Contributors;

/// <summary>
/// Contributor that reads LED output from ILedMappingDataSource and injects values into the merge buffer.
/// </summary>
public sealed class LedMappingContributor : ContributorBase
{
    private readonly ILedMappingDataSource dataSource;
    private readonly int sourceInstance;
    /// <summary>
    /// Reused on every tick, so only the first index entries written by the current call are valid;
    /// EnsureBuffer grows it when needed.
    /// </summary>
    private Contribution[] contributionBuffer = new Contribution[MaxLedChannels];
    private long sequence;

    private const int MaxLedChannels = 3072;

    public LedMappingContributor(ILedMappingDataSource dataSource, int instanceId = 0)
    {
        this.dataSource = dataSource ?? throw new ArgumentNullException(nameof(dataSource));
        this.sourceInstance = instanceId;
    }

    public override SourceType SourceType => SourceType.LedMapping;
    public override int SourceInstance => sourceInstance;
    public override int DefaultPriority => 250;
    protected override int RequiredStableFrames => 2;
    protected override bool IsDataSourceReady => true;
    protected override bool IsReadyAfterTransitionCore()
    {
        // With no LED mapping declared there is nothing to wait for, so the contributor is ready
        // at once instead of waiting for the base stability check.
        if (!dataSource.HasLedMappingConfigured)
            return true;
        return base.IsReadyAfterTransitionCore();
    }

    protected override void OnTransitionBeginCore() { dataSource.OnTransitionBegin(); }
    protected override void OnTransitionEndCore() { dataSource.OnTransitionEnd(); }
    /// <summary>
    /// Injects the LED engine output while LED mapping is active: the high byte of each 16-bit
    /// level goes to the coarse channel, the low byte to the fine channel when there is one.
    /// </summary>
    public override void Contribute(IMergeEngine engine, long timestamp)
    {
        if (!dataSource.HasActiveLedMapping) return;
        var outputs = dataSource.GetLedContributions().Span;
        // Each output can add two entries, coarse and fine, so capacity is twice the count: 3072
        // outputs need 6144 slots.
        EnsureBuffer(outputs.Length * 2);
        int index = 0;
        foreach (var output in outputs)
        {
            // Value 0x1234 sends 0x12 to the coarse address here and 0x34 to the fine address on
            // the next line.
            InjectValue(ref index, output.DmxAddress, (byte)(output.Value >> 8), timestamp);
            InjectValue(ref index, output.FineDmxAddress, (byte)(output.Value & 0xFF), timestamp);
        }

        sequence++;
        // Nothing is sent when there are no outputs or every address was negative.
        if (index > 0)
            engine.ContributeBatch(contributionBuffer.AsSpan(0, index));
    }

    /// <summary>Inject a single channel into the buffer (non-hot path).</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private void InjectValue(ref int index, int dmxAddress, byte value, long timestamp)
    {
        // A negative address uses no slot, so index can end below twice the output count.
        if (dmxAddress < 0) return;
        // With 512 channels per universe, address 1030 gives universe 2, channel 6.
        int universe = dmxAddress / ProgramFadeChannelPlan.ChannelsPerUniverse;
        int channel = dmxAddress % ProgramFadeChannelPlan.ChannelsPerUniverse;
        contributionBuffer[index++] = new Contribution(
            universe, channel, value, EffectivePriority, EffectiveBlendMode, timestamp, SourceType.LedMapping, sourceInstance);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private void EnsureBuffer(int required)
    {
        // Grows to at least double the old size, so a 3072-slot buffer that needs 4000 slots
        // becomes 6144.
        if (contributionBuffer == null || contributionBuffer.Length < required)
            Array.Resize(ref contributionBuffer,
                Math.Max(required, (contributionBuffer?.Length ?? MaxLedChannels) * 2));
    }
}
