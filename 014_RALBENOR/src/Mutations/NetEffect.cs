/*
 * Decides which attribute keys touched by a batch of already-applied show mutations ended up with
 * the same value in the saved and the current show state. UnchangedKeys finds the program in both
 * states and gathers, per touched key, the channel ids the edits name as writers. Settled then
 * judges each key. Non-fader kinds are compared on their own state, and fader kinds are compared
 * only on their named writers' records. A null fixture store is tolerated: writer channels fall
 * back to raw program overrides, and bindings are never settled.
 */
using System.Collections.Immutable;

using RALBENOR.Data.Enums;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Mutations.Show;

namespace RALBENOR.Mutations;

/// <summary>
/// Computes which attribute keys a set of edits leaves unchanged between the saved and the
/// current show state.
/// </summary>
public static class NetEffect
{
    /// <summary>
    /// Keys whose value cannot change if <paramref name="edits"/> are canceled against
    /// <paramref name="saved"/>.
    /// </summary>
    /// <remarks>
    /// Inputs are the exact mutations an op recorded into the slot open around it, already
    /// fully applied, and the program state immediately before and after. The slot's snapshot is
    /// the SAVED program state; net is computed by canceling these edits against that and checking
    /// whether it lands on the CURRENT state.
    /// </remarks>
    public static IReadOnlySet<AttributeKey> UnchangedKeys(
        Guid programId,
        IEnumerable<IPerformanceShowMutation> edits,
        ShowState saved,
        ShowState current,
        IFixtureStore? fixtures)
    {
        // Only these three are checked; fixtures may be null and is handled downstream.
        ArgumentNullException.ThrowIfNull(edits);
        ArgumentNullException.ThrowIfNull(saved);
        ArgumentNullException.ThrowIfNull(current);

        var before = FindProgram(saved, programId);
        var after = FindProgram(current, programId);
        // A program missing from either side proves nothing, so the result is empty rather than an
        // error.
        if (before is null || after is null)
            return new HashSet<AttributeKey>();

        // Each touched key maps to the union of channel ids that wrote it. A null value marks the
        // key as unprovable, and it stays null because later edits skip it.
        var edited = new Dictionary<AttributeKey, HashSet<Guid>?>();
        foreach (var edit in edits)
        {
            // Indexing an ILookup with an absent key yields an empty sequence, so faders[key]
            // below never throws for keys the mutation does not pair with a channel.
            var faders = TouchingFaders(edit);
            foreach (var key in edit.Touches)
            {
                if (!edited.TryGetValue(key, out var set))
                    edited[key] = set = [];

                // Once a key is marked unprovable, no later writer can restore it.
                if (set is null)
                    continue;

                var touching = faders[key];
                // A touched key of an output kind with no named channel, for example from a
                // mutation type that falls to NoTouches, is marked null. Excluded kinds keep an
                // empty set, because Settled compares them before looking at writers.
                if (!touching.Any() && TouchesOutput(key.Kind))
                {
                    // Without a named writer the key is not proven safe.
                    edited[key] = null;
                    continue;
                }

                set.UnionWith(touching);
            }
        }

        var settled = new HashSet<AttributeKey>();
        // Both sides are resolved against the same fixture snapshot, so only program state and
        // palettes can make the values differ.
        var fixtureSnapshot = fixtures?.Current?.Fixtures ?? ImmutableDictionary<Guid, FixtureRecord>.Empty;
        var beforeValues = new ProgramChannelValues(before, saved.Palettes, fixtureSnapshot);
        var afterValues = new ProgramChannelValues(after, current.Palettes, fixtureSnapshot);

        // Keys are judged independently, so one changed key does not exclude the others.
        foreach (var (key, writers) in edited)
            if (Settled(key, writers, saved, current, before, after, beforeValues, afterValues, fixtures))
                settled.Add(key);

        return settled;
    }

    /// <summary>
    /// Maps one mutation to key-to-channel pairs. Single-fader mutations pair every touched key
    /// with their one id, bulk updates pair per update, and batch flushes expand each flush's
    /// fields into the kinds it touches. Flushes without a key are dropped.
    /// </summary>
    internal static ILookup<AttributeKey, Guid> TouchingFaders(object mutation) => mutation switch
    {
        SetFaderValue set       => Single(set, set.FaderId),
        SetFaderRecord set      => Single(set, set.FaderId),
        FlushFader flush        => Single(flush, flush.ChannelId),

        BulkSetFixturesToHome bulk           => bulk.Updates.ToLookup(u => u.Key, u => u.FaderId),
        RestoreFaderValues restore           => restore.Updates.ToLookup(u => u.Key, u => u.FaderId),

        RestoreFaders restore                => restore.TouchedChannelsByKey(),

        FlushFadersBatch batch               =>
            batch.Flushes
                .Where(f => f.Key is not null)
                .SelectMany(f => f.Fields.TouchedKinds(f.Key!.Value.Kind)
                                    .Select(kind => (new AttributeKey(f.Key.Value.FixtureId, kind), f.ChannelId)))
                .ToLookup(t => t.Item1, t => t.Item2),

        _ => NoTouches
    };

    /// <summary>
    /// A shared empty lookup for mutation types that name no writers.
    /// </summary>
    private static readonly ILookup<AttributeKey, Guid> NoTouches =
        Array.Empty<AttributeKey>().ToLookup(_ => _, _ => Guid.Empty);

    /// <summary>
    /// Distinct keeps a key listed twice from producing a duplicate entry in its group.
    /// </summary>
    private static ILookup<AttributeKey, Guid> Single(IPerformanceShowMutation mutation, Guid channelId)
        => mutation.Touches.Distinct().ToLookup(key => key, _ => channelId);

    /// <summary>
    /// Whether a touch of this kind without a named fader leaves the key unproven. The kinds
    /// excluded here are judged on their own state rather than on the faders that wrote them.
    /// </summary>
    private static bool TouchesOutput(AttributeKind kind) => kind is not (
        AttributeKind.VirtualDimmer
        or AttributeKind.LedCanvas
        or AttributeKind.LedPosition
        or AttributeKind.LedMapped
        or AttributeKind.Oscillator
        or AttributeKind.ProgramFade
        or AttributeKind.MasterLevel
        or AttributeKind.MasterSpeed
        or AttributeKind.AutomationOscillators
        or AttributeKind.AutomationAudio
        or AttributeKind.AutomationMidi
        or AttributeKind.AutomationVst
        or AttributeKind.AudioBinding
        or AttributeKind.MidiBinding
        or AttributeKind.VstBinding);

    /// <summary>
    /// Returns true only when the key provably holds the same value on both sides. The switch
    /// returns directly for self-judged kinds; all other kinds fall through to the writer
    /// comparison.
    /// </summary>
    private static bool Settled(AttributeKey key, HashSet<Guid>? writers, ShowState before, ShowState after,
        ProgramState beforeProgram, ProgramState afterProgram,
        ProgramChannelValues beforeValues, ProgramChannelValues afterValues,
        IFixtureStore? fixtures)
    {
        switch (key.Kind)
        {
            // Here key.FixtureId is treated as a canvas id. The static Equals is true when both
            // lookups are null, so a canvas absent on both sides counts as unchanged.
            case AttributeKind.LedCanvas:
                    return Equals(
                        beforeProgram.CanvasStates.FirstOrDefault(c => c.Id == key.FixtureId),
                        afterProgram.CanvasStates.FirstOrDefault(c => c.Id == key.FixtureId));

                case AttributeKind.LedPosition:
                    // Both sequences are ordered by canvas id and then channel offset, and each
                    // item carries both, so the comparison ignores storage order but still detects
                    // a point moving between canvases.
                    return LedValues(beforeProgram, key.FixtureId, l => (l.HorizontalRelativeCenter, l.VerticalRelativeCenter))
                        .SequenceEqual(
                         LedValues(afterProgram, key.FixtureId, l => (l.HorizontalRelativeCenter, l.VerticalRelativeCenter)));

                case AttributeKind.LedMapped:
                    return LedValues(beforeProgram, key.FixtureId, l => l.IsMapped)
                        .SequenceEqual(
                         LedValues(afterProgram, key.FixtureId, l => l.IsMapped));

                case AttributeKind.Oscillator:
                    return Equals(
                        beforeProgram.GroupManager.Oscillators.FirstOrDefault(o => o.Id == key.FixtureId),
                        afterProgram.GroupManager.Oscillators.FirstOrDefault(o => o.Id == key.FixtureId));

                // The effective dimmer level is compared rather than the raw collections.
                case AttributeKind.VirtualDimmer:
                    return VirtualDimmer.Effective(beforeProgram.VirtualDimmerValues, key.FixtureId)
                        == VirtualDimmer.Effective(afterProgram.VirtualDimmerValues, key.FixtureId);

                case AttributeKind.ProgramFade:
                    // Here key.FixtureId is a program id, possibly another program's. If it is
                    // missing on either side, the key is not settled.
                    var beforeFade = FindProgram(before, key.FixtureId);
                    var afterFade = FindProgram(after, key.FixtureId);
                    return beforeFade is not null && afterFade is not null
                        && beforeFade.FadeIn == afterFade.FadeIn;

                case AttributeKind.MasterLevel:
                    return before.MasterLevel == after.MasterLevel;
                case AttributeKind.MasterSpeed:
                    return before.MasterSpeed == after.MasterSpeed;

                case AttributeKind.AutomationOscillators:
                case AttributeKind.AutomationAudio:
                case AttributeKind.AutomationMidi:
                case AttributeKind.AutomationVst:
                    // Compares the on/off state of the automation switch for this kind.
                    return AutomationSwitchKinds.IsOn(key.Kind, before) == AutomationSwitchKinds.IsOn(key.Kind, after);

                // Bindings are keyed by the bound channel; its fader record is compared directly.
                case AttributeKind.AudioBinding:
                case AttributeKind.MidiBinding:
                case AttributeKind.VstBinding:
                    // key.FixtureId is a channel id searched across every fixture. Without a store
                    // or a match, the binding is not settled.
                    var (boundFixture, boundChannel) = FindChannel(fixtures, key.FixtureId);
                    return boundFixture is not null && boundChannel is not null
                        && SameFader(beforeValues.For(boundFixture, boundChannel), afterValues.For(boundFixture, boundChannel));
            }

        // The only fader that could now commit a value for this key is a known set of
        // channels, so every other channel produces the same value on both sides.
        if (writers is null || writers.Count == 0)
            return false;

        // May be null when the store is null or does not know the fixture. Each writer then falls
        // back to its raw program override.
        var fixture = fixtures?.GetFixture(key.FixtureId);

        foreach (var channelId in writers)
        {
            var channel = fixture?.Channels.FirstOrDefault(c => c.Id == channelId);
            // When the channel resolves, the fully resolved value is compared. Otherwise the raw
            // override is compared, where absent on both sides counts as equal.
            var committed = fixture is not null && channel is not null
                ? beforeValues.For(fixture, channel)
                : beforeProgram.Overrides.GetValueOrDefault(channelId);

            var proposed = fixture is not null && channel is not null
                ? afterValues.For(fixture, channel)
                : afterProgram.Overrides.GetValueOrDefault(channelId);

            // One differing writer is enough to leave the key unproven.
            if (!SameFader(committed, proposed))
                return false;
        }

        // Reached only when at least one writer exists and all of them match.
        return true;
    }

    /// <summary>
    /// Compares two fader records, ignoring <c>ShadowValue</c>.
    /// </summary>
    private static bool SameFader(FaderProgramData? a, FaderProgramData? b) =>
        a is not null && b is not null
            ? a with { ShadowValue = null } == b with { ShadowValue = null }
            : ReferenceEquals(a, b);

    /// <summary>
    /// Linear scan over all fixtures and channels; the first channel with the id wins.
    /// </summary>
    private static (FixtureRecord? Fixture, ChannelRecord? Channel) FindChannel(IFixtureStore? fixtures, Guid channelId)
    {
        if (fixtures is null)
            return (null, null);

        foreach (var fixture in fixtures.GetAllFixtures())
        foreach (var channel in fixture.Channels)
            if (channel.Id == channelId)
                return (fixture, channel);

        return (null, null);
    }

    /// <summary>
    /// Yields (canvas id, channel offset, selected value) for every LED point of one fixture across
    /// all canvases, in a deterministic order.
    /// </summary>
    private static IEnumerable<(Guid Channel, ushort Offset, T Value)> LedValues<T>(
        ProgramState state, Guid fixtureId, Func<LedPointState, T> select)
        => state.CanvasStates.OrderBy(c => c.Id).SelectMany(canvas => canvas.FixtureMappings
                .Where(m => m.FixtureInstanceId == fixtureId)
                .SelectMany(m => m.LedPoints)
                .OrderBy(l => l.ChannelOffset)
                .Select(l => (canvas.Id, l.ChannelOffset, select(l))));

    /// <summary>
    /// Returns the first program with the id across all banks, or null when none matches.
    /// </summary>
    private static ProgramState? FindProgram(ShowState state, Guid programId)
    {
        foreach (var bank in state.Banks)
        foreach (var program in bank.Programs)
            if (program.Id == programId)
                return program;

        return null;
    }
}
