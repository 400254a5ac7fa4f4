using RALBENOR.Mutations;

namespace RALBENOR.Data.Services;

/// <summary>
/// The programmer's held channel values. Each entry carries an origin, so edit-origin entries can
/// be dropped apart from live ones.
/// </summary>
public interface IProgrammerState
{
    /// <summary>
    /// Starts holding the channel at value; origin decides whether ClearEditOriginEntries will
    /// later drop it.
    /// </summary>
    void MarkGrabbed(global::RALBENOR.Mutations.ChannelTarget target, byte value, ProgrammerEntryOrigin origin);

    /// <summary>
    /// Changes the held value and the origin of a channel that is already held.
    /// </summary>
    void UpdateValue(global::RALBENOR.Mutations.ChannelTarget target, byte value, ProgrammerEntryOrigin origin);

    /// <summary>
    /// Stops holding this one channel; other entries are left alone.
    /// </summary>
    void MarkReleased(global::RALBENOR.Mutations.ChannelTarget target);

    // Applied cues are sampled when they are applied. Nothing keeps them pinned, so edit-origin programmer values are discardable.
    void ClearEditOriginEntries();

    IEnumerable<ProgrammerFaderSnapshot> GetProgrammerFaders();

    bool IsInProgrammerState(global::RALBENOR.Mutations.ChannelTarget target);

    bool TryGetEntry(global::RALBENOR.Mutations.ChannelTarget target, out ProgrammerFaderSnapshot entry);

    /// <summary>
    /// Goes up when entries change, so a reader can compare versions instead of walking every
    /// entry.
    /// </summary>
    long Version { get; }

    bool HasActiveEntries { get; }

    void Clear();

    void ClearTargets(IEnumerable<global::RALBENOR.Mutations.ChannelTarget> targets);

    void ClearFixtures(IEnumerable<Guid> fixtureIds);

    /// <summary>
    /// Removes the entries whose channel is patched at one of these zero-based DMX addresses.
    /// </summary>
    void ClearAddresses(IEnumerable<int> dmxAddresses);

    /// <summary>
    /// The stash holds one saved set: RestoreFromStash brings it back, and DropStash throws it
    /// away.
    /// </summary>
    void StashAndClear();

    void RestoreFromStash();

    void DropStash();

    /// <summary>
    /// Removes only the named channels from the stash, so a later restore does not bring them back.
    /// </summary>
    void DropFromStash(IReadOnlyCollection<Guid> channelIds);
}
