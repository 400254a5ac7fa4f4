using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.DevicePatch;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// The whole of a fader edit: one fader write — a single fader's flush, a
/// <see cref="FlushFadersBatch"/> or a virtual dimmer value — undone and
/// redone as one step, under one description.
/// </summary>
/// <remarks>
/// Edits sharing a <see cref="CoalesceKey"/> coalesce: the later write's
/// flushes replace the earlier ones per channel and per fixture. The
/// inverse is a <see cref="RestoreFaders"/> write wrapped in a bundle of
/// its own.
/// </remarks>
public sealed record FaderEditBundle(string Description, IShowMutation Write, object? CoalesceKey = null)
    : ICoalescingBundle, IMutationBundle
{
    public const string Subject = "Faders";

    IEnumerable<IShowMutation> IMutationBundle.ShowMutations => [Write];

    public IEnumerable<IDevicePatchMutation> PatchMutations => Array.Empty<IDevicePatchMutation>();

    public IEnumerable<IFixtureMutation> FixtureMutations => Array.Empty<IFixtureMutation>();

    public void Validate(ShowState newShowState, DevicePatchState newPatchState, FixtureStoreState newFixtureState)
    {
    }

    public IMutationBundle Inverse(BundleStateContext stateBefore)
    {
        // A restore is never inverted again here, so undoing a restore yields Nothing rather than
        // a new restore.
        if (Write is not RestoreFaders
            && RestoreFaders.Undoing(Write, stateBefore.ShowTreesBefore.Working, stateBefore.FixtureStoreStateBefore.Fixtures) is { } restore)
        {
            // The restore carries no coalesce key, so an inverse never coalesces with a later
            // edit.
            return new FaderEditBundle(Description, restore);
        }

        return RestoreStatesBundle.Nothing;
    }

    /// <summary>
    /// A null key never coalesces, so edits without a key always stay separate undo steps.
    /// </summary>
    public bool CoalescesWith(IMutationBundle previous) =>
        CoalesceKey is not null && previous is FaderEditBundle prior && object.Equals(CoalesceKey, prior.CoalesceKey);

    /// <summary>
    /// Fuses this edit with the one before it: the earlier flushes are kept
    /// only for channels and fixtures this edit does not write again.
    /// Restores are never joined.
    /// </summary>
    public IMutationBundle JoinedWith(IMutationBundle earlier)
    {
        // Restores are kept as they are so an undo step is never merged into a forward edit.
        if (earlier is not FaderEditBundle prior || prior.Write is RestoreFaders || Write is RestoreFaders)
        {
            return this;
        }

        (IReadOnlyList<FaderFlush> earlierFlushes, IReadOnlyList<VirtualDimmerFlush> earlierDimmers) = SplitWrite(prior.Write);
        (IReadOnlyList<FaderFlush> laterFlushes, IReadOnlyList<VirtualDimmerFlush> laterDimmers) = SplitWrite(Write);

        HashSet<Guid> laterChannels = laterFlushes.Select(flush => flush.ChannelId).ToHashSet();
        HashSet<Guid> laterFixtures = laterDimmers.Select(dimmer => dimmer.FixtureId).ToHashSet();

        // Earlier flushes come first and later ones are appended. With earlier channels A and B
        // and a later channel B, the result is A from the earlier edit followed by B from the
        // later one.
        FaderEditBundle joined = this with
        {
            Write = new FlushFadersBatch(
                earlierFlushes.Where(flush => !laterChannels.Contains(flush.ChannelId)).Concat(laterFlushes).ToList(),
                earlierDimmers.Where(dimmer => !laterFixtures.Contains(dimmer.FixtureId)).Concat(laterDimmers).ToList())
        };
        return joined;
    }

    internal static (IReadOnlyList<FaderFlush> Flushes, IReadOnlyList<VirtualDimmerFlush> VirtualDimmers) SplitWrite(IShowMutation write)
    {
        if (write is FlushFader single)
        {
            return ([new FaderFlush(single.ChannelId, single.Fields, single.Data, single.State, single.Key)], Array.Empty<VirtualDimmerFlush>());
        }

        if (write is FlushFadersBatch batch)
        {
            return (batch.Flushes, batch.VirtualDimmers);
        }

        if (write is SetVirtualDimmerValue dimmer)
        {
            return (Array.Empty<FaderFlush>(), [new VirtualDimmerFlush(dimmer.FixtureId, dimmer.Value)]);
        }

        // Only the three fader write types are accepted; any other mutation cannot be split.
        throw new ArgumentException("Not a fader write: " + write.GetType().Name, nameof(write));
    }

    public IMutationBundle JoinInverses(IMutationBundle earlier, IMutationBundle later)
    {
        if (earlier is FaderEditBundle { Write: RestoreFaders earlierRestore }
            && later is FaderEditBundle { Write: RestoreFaders laterRestore })
        {
            // The later inverse is composed with the earlier one, so undoing the joined edit
            // restores the state from before the first edit.
            return new FaderEditBundle(Description, laterRestore.After(earlierRestore));
        }

        // When the earlier inverse is null or Nothing, the later inverse is the only one with
        // anything to undo.
        if (earlier is null || earlier is RestoreStatesBundle { IsNothing: true })
        {
            return later;
        }

        return earlier;
    }
}
