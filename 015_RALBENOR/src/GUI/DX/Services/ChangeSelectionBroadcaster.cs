/*
 * Collects show mutations as they arrive, then splits them against a set of change selections into
 * those kept for this section and those dropped. A mutation that is not a performance mutation
 * goes whole to one side. A performance mutation is passed to ChangeSelection.Divide, and each
 * non-null half it returns goes to its own side. Record must come before Partition. The received
 * list is never cleared here, so each Partition call sees every mutation recorded so far.
 */
using System.Collections.Generic;
using System.Linq;

using RALBENOR.Data.Enums;
using RALBENOR.Mutations;
using RALBENOR.Mutations.Show;

namespace RALBENOR.GUI.DX.Services;

internal sealed class ChangeSelectionBroadcaster(Guid selfSectionId)
{
    private readonly Guid _selfSectionId = selfSectionId;

    private readonly List<IShowMutation> _received = [];

    public void Record(IShowMutation mutation) => _received.Add(mutation);

    public (IReadOnlyList<IShowMutation> ForSelf, IReadOnlyList<IShowMutation> Dropped) Partition(
            IReadOnlyCollection<ChangeSelection> selections)
    {
        // Reuses the caller's collection when it already is a read-only set; otherwise it copies
        // it into a HashSet, so Keeps and Divide always get a set.
        IReadOnlySet<ChangeSelection> selectionSet = selections as IReadOnlySet<ChangeSelection>
                                                     ?? new HashSet<ChangeSelection>(selections);
        List<IShowMutation> forSelf = [];
        List<IShowMutation> dropped = [];

        foreach (IShowMutation mutation in this._received)
        {
            if (mutation is not IPerformanceShowMutation performance)
            {
                (ChangeSelection.Keeps(selectionSet, this._selfSectionId, []) ? forSelf : dropped).Add(mutation);
                continue;
            }

            (IPerformanceShowMutation? kept, IPerformanceShowMutation? removed) =
                    ChangeSelection.Divide(selectionSet, this._selfSectionId, performance);
            if (kept is not null)
            {
                forSelf.Add(kept);
            }

            if (removed is not null)
            {
                dropped.Add(removed);
            }
        }

        return (forSelf, dropped);
    }

    /// <summary>
    /// Only SetFaderValue mutations count, and the HashSet merges a fader that appears in several
    /// dropped mutations into one id.
    /// </summary>
    public static IReadOnlyCollection<Guid> FaderIdsToUnlock(IEnumerable<IShowMutation> dropped)
        => dropped.OfType<SetFaderValue>().Select(m => m.FaderId).ToHashSet();
}
