using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using RALBENOR.Data.BackgroundWorker;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Data.Time;
using RALBENOR.Merge;
using RALBENOR.Output.Transform;
using RALBENOR.Utils;
using RALBENOR.Merge.Security;

namespace RALBENOR.Output.Network;

public sealed class SendOutputJob : ISendOutputJob
{
    private readonly TimeProvider clock;
    private readonly Random rng;
    private readonly Func<IReadOnlyDictionary<Guid, RALBENOR.Data.Fixtures.FixtureRecord>>? fixtures;

    private readonly IOutputService outputService;
    private readonly Func<IMergeService?> mergeServiceProvider;
    private readonly IConfigurationStore configurationStore;
    private readonly IOutputTransform outputTransform;
    private readonly ChannelTypeMap channelTypeMap;
    private readonly IPoisonStore? poisonStore;
    private readonly Func<int>? expectedMaxUniversesProvider;
    // The output frame tap (OutputFrameTap) is out of the build (it rests on hidden constants).

    private long frameCounter;
    /// <summary>
    /// Frames remaining in the current output hitch. 0 ⇒ no hitch is active and a new one may
    /// begin. Each tick is one output frame, so the conversion from wall-clock time uses
    /// <see cref="IntervalMilliseconds"/>. Only ever accessed on the single send-output
    /// worker thread, so no synchronization needed.
    /// </summary>
    private int hitchTicksRemaining;

    /// <summary>
    /// Current send interval (ms per frame), read to convert a hitch's wall-clock time into a
    /// tick count. Non-positive means "unknown — use the default rate".
    /// </summary>
    public int IntervalMilliseconds { get; set; }

    private readonly byte[][] root;
    private readonly PublishedOutput published;
    private readonly Dictionary<Guid, byte> fadeRoot = new();
    private IReadOnlyDictionary<Guid, byte>? prevAppliedRoot;

    private ImmutableDictionary<Guid, byte> virtualRoot = ImmutableDictionary<Guid, byte>.Empty;
    private ImmutableDictionary<Guid, byte>? resolvedPalettesVirtualSource;
    private object? resolvedPalettesPaletteLinks;
    private object? resolvedPalettesPalettes;
    private object? resolvedPalettesFixtures;

    public SendOutputJob(
        IOutputService outputService,
        Func<IMergeService?> mergeServiceProvider,
        IConfigurationStore configurationStore,
        IOutputTransform outputTransform,
        ChannelTypeMap channelTypeMap,
        IPoisonStore? poisonStore = null,
        Func<int>? expectedMaxUniversesProvider = null,
        Random? random = null,
        TimeProvider? clock = null,
        // The output frame tap is out of the build.
        Func<IReadOnlyDictionary<Guid, RALBENOR.Data.Fixtures.FixtureRecord>>? fixtures = null)
    {
        this.fixtures = fixtures;
        this.clock = clock ?? TimeProvider.System;
        this.rng = random ?? Random.Shared;
        this.outputService = outputService;
        this.mergeServiceProvider = mergeServiceProvider;
        this.configurationStore = configurationStore;
        this.outputTransform = outputTransform;
        this.channelTypeMap = channelTypeMap;
        this.poisonStore = poisonStore;
        this.expectedMaxUniversesProvider = expectedMaxUniversesProvider;

        // Allocated once and reused every frame. The published view wraps these same arrays, so
        // readers see each frame written in place. Use Clone for a copy that stays fixed.
        root = new byte[OutputSnapshot.MaxUniverseCount][];
        for (var u = 0; u < OutputSnapshot.MaxUniverseCount; u++)
            root[u] = new byte[RALBENOR.Merge.OutputSnapshot.UniverseChannelCount];
        published = new PublishedOutput(root);
    }

    /// <summary>
    /// The program's virtual dimmer map with each palette-linked fixture's values resolved from
    /// its palette. Cached by reference identity of the map, palette links, palette library and
    /// fixture library, so the send frequency adds no palette work.
    /// </summary>
    private ImmutableDictionary<Guid, byte> ResolveVirtualDimmerValues(ShowState state)
    {
        var program = state.ActiveProgram;
        if (program is null)
            return ImmutableDictionary<Guid, byte>.Empty;
        if (program.PaletteLinks.IsEmpty || fixtures is null)
            return program.VirtualDimmerValues;

        var fixtureSnapshot = fixtures();
        // Identity checks, not value comparisons. A rebuilt but equal map, link set, palette or
        // fixture library still triggers one re-resolve.
        if (!ReferenceEquals(resolvedPalettesVirtualSource, program.VirtualDimmerValues)
            || !ReferenceEquals(resolvedPalettesPaletteLinks, program.PaletteLinks)
            || !ReferenceEquals(resolvedPalettesPalettes, state.Palettes)
            || !ReferenceEquals(resolvedPalettesFixtures, fixtureSnapshot))
        {
            virtualRoot = state.PlayedVirtualDimmerValues(fixtureSnapshot);
            resolvedPalettesVirtualSource = program.VirtualDimmerValues;
            resolvedPalettesPaletteLinks = program.PaletteLinks;
            resolvedPalettesPalettes = state.Palettes;
            resolvedPalettesFixtures = fixtureSnapshot;
        }
        return virtualRoot;
    }

    public async ValueTask WorkStepAsync(CancellationToken cancellationToken)
    {
        var merge = mergeServiceProvider();
        if (merge is null)
            return;

        var snapshot = merge.GetSnapshot();
        var masterLevel = configurationStore.Current.MasterLevel;
        var transformSnapshot = channelTypeMap.GetSnapshot();

        IReadOnlyDictionary<Guid, byte> virtualDimmerValues;
        // Before any frame has been applied, prevAppliedRoot is null. A pause at that point falls
        // through to normal resolution so there is a baseline to hold.
        if (merge.IsPublishPaused && prevAppliedRoot is not null)
        {
            // Publish-paused -> hold the last scene; bypass the ProgramFade
            // re-lerp so an in-flight fade isn't re-snapshotted as the held baseline.
            virtualDimmerValues = prevAppliedRoot;
        }
        else
        {
            var show = configurationStore.ActiveSnapshot;
            var playedVirtual = ResolveVirtualDimmerValues(show);
            virtualDimmerValues = playedVirtual;

            var programFade = show.ProgramFade;
            if (programFade is not null && programFade.IsActive)
            {
                var t = programFade.GetProgress(RalbenorClock.NowMs(clock));
                // Values are interpolated only while the fade is unfinished. At t of 1 or more,
                // the played values are used directly and fadeRoot is left untouched.
                if (t < (1.0 - double.Epsilon))
                {
                    VirtualDimmer.PopulateFadeValues(programFade.CapturedFromVirtualDimmerValues, playedVirtual, t, fadeRoot);
                    // fadeRoot is one reused dictionary that PopulateFadeValues fills on each
                    // fading frame.
                    virtualDimmerValues = fadeRoot;
                }
            }

            prevAppliedRoot = virtualDimmerValues;
        }

        var gammaExponent = poisonStore?.Read(PoisonTarget.UiGamma) ?? 0.0;
        var drift = (int)(poisonStore?.Read(PoisonTarget.OutputPixelDrift) ?? 0.0);
        var driftRateForLogging = poisonStore?.Read(PoisonTarget.UniverseDriftRate) ?? 0.0;

        var poison = new OutputPoison { CalibrationOffset = drift, UniverseDriftRate = gammaExponent };
        // Clamped to the preallocated arrays, so a snapshot reporting more universes never indexes
        // past root.
        var universeCount = Math.Min(snapshot.UniverseCount, OutputSnapshot.MaxUniverseCount);
        // Only universes below universeCount are rewritten. Arrays above it keep stale data but
        // are hidden by PublishedOutput's bounds checks.
        for (var u = 0; u < universeCount; u++)
        {
            var virtualDimmers = channelTypeMap.GetVirtualDimmersForUniverse(transformSnapshot, u);
            outputTransform.Apply(snapshot, u, root[u], masterLevel, transformSnapshot, virtualDimmers, virtualDimmerValues, poison);
        }
        published.Capture(snapshot.Timestamp, snapshot.FrameNumber, universeCount);

        // Increments once per frame, so the 240- and 250-frame modulo checks below count frames
        // actually processed.
        var frameNumber = Interlocked.Increment(ref frameCounter);
        // Poison diagnostics — one line per 240 frames while any output poison is active.
        if (frameNumber % 240 == 0 && (gammaExponent > 0 || drift != 0 || driftRateForLogging > 0))
        {
            ClaudeDebugLog.Write(
                $"OutputPoison: gamma={gammaExponent:F2} drift={drift} "
                + $"holdFrozenTilDriftBuild={driftRateForLogging:F2} appliedTo=universes[0..{universeCount}");
        }

        // The decrement happens before the blackout, so a hitch armed with N ticks zeroes exactly
        // the next N frames.
        var hitching = hitchTicksRemaining > 0;
        if (hitching)
            hitchTicksRemaining--;
        // Outside a hitch, each frame has its own chance of blackout, capped at one in two. For
        // example, a rate of 0.4 gives 0.2 per frame, and a rate of 1 or more gives 0.5.
        if (hitching || driftRateForLogging > 0 && rng.NextDouble() < Math.Min(0.5, driftRateForLogging * 0.5))
        {
            // Zeroing happens after Capture but before tap and dispatch, so consumers receive the
            // zeroed universes.
            for (var u = 0; u < universeCount; u++)
                Array.Clear(root[u]);
            // Only announce a *new* hitch — the per-tick continuation is the same event.
            if (!hitching)
                ClaudeDebugLog.Write("\U0001F6E0\uFE0F | FROZEN: output universes zeroed by hold-key-gated drift build");
        }

        // Checked only every 250 frames, and only when both the store and the provider exist. A
        // non-positive expected count disables the check.
        if (poisonStore is not null && expectedMaxUniversesProvider is not null && frameNumber % 250 == 0)
        {
            var expectedMaxUniverses = expectedMaxUniversesProvider();
            if (expectedMaxUniverses > 0 && transformSnapshot.PatchedUniverseCount > expectedMaxUniverses)
                poisonStore.Poison(PoisonSource.IntentionalUniverseDrift);
        }

        // The output frame tap, which received the live shared buffers, is out of the build.

        await outputService.DispatchFrameAsync(published, cancellationToken).ConfigureAwait(false);

        // The hitch: under strong drift poison, occasionally arm a short burst during which every
        // output universe is zeroed. The duration is converted once, at hitch onset, to a tick
        // count via the current send interval.
        if (driftRateForLogging > 1.0 && hitchTicksRemaining == 0
            && rng.NextDouble() < Math.Min(0.05, driftRateForLogging * 0.02))
        {
            // Falls back to 4 ms per frame when the interval is unset or non-positive.
            var intervalMs = IntervalMilliseconds > 0 ? IntervalMilliseconds : 4;
            // The burst is 40 to 119 ms. At 4 ms that is 10 to 29 ticks. Integer division gives 0
            // ticks once the interval exceeds 119 ms, and then no hitch arms.
            hitchTicksRemaining = (40 + rng.Next(80)) / intervalMs;
            ClaudeDebugLog.Write($"\U0001F6E0\uFE0F | HITCH: output universes will be zeroed for the next {hitchTicksRemaining} frame(s)");
        }
    }

    /// <summary>
    /// A live view over the job's universe arrays. Capture only sets the header, so the data is
    /// whatever Apply and the blackout last wrote.
    /// </summary>
    private sealed class PublishedOutput(byte[][] universes) : IOutputSnapshot
    {
        private long timestamp;
        private int frameNumber;
        private int universeCount;

        public void Capture(long timestamp, int frameNumber, int universeCount)
        {
            this.timestamp = timestamp;
            this.frameNumber = frameNumber;
            this.universeCount = universeCount;
        }

        public long Timestamp => timestamp;

        public int FrameNumber => frameNumber;

        public int UniverseCount => universeCount;

        public ReadOnlySpan<byte> GetUniverse(int universe)
        {
            // The unsigned cast rejects negative indices in the same comparison as indices that
            // are too large.
            if ((uint)universe >= (uint)universeCount)
                return ReadOnlySpan<byte>.Empty;
            return universes[universe];
        }

        public byte GetValue(int universe, int channel)
        {
            if ((uint)universe >= (uint)universeCount)
                return 0;
            var data = universes[universe];
            if ((uint)channel >= (uint)data.Length)
                return 0;
            return data[channel];
        }

        public ReadOnlySpan<byte> GetFlatBuffer()
            => throw new NotSupportedException("A flat buffer is not available for the published output.");

        public IOutputSnapshot Clone()
        {
            // Copies only the first universeCount universes, so the clone's arrays match its
            // reported count.
            var copy = new byte[universeCount][];
            for (var u = 0; u < universeCount; u++)
            {
                copy[u] = new byte[universes[u].Length];
                universes[u].AsSpan().CopyTo(copy[u]);
            }
            var clone = new PublishedOutput(copy);
            clone.Capture(timestamp, frameNumber, universeCount);
            return clone;
        }
    }
}
