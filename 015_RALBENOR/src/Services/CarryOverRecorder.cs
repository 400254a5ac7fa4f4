using System;
using System.Collections.Generic;
using System.Linq;
using RALBENOR.Mutations;
using RALBENOR.Mutations.Show;

namespace RALBENOR.Services;

/// <summary>
/// Records the live values carried into an Edit session for the program that was active when the
/// session began, so a Save can tell which of them the user kept.
/// </summary>
internal sealed class CarryOverRecorder
{
    private readonly Guid programId;
    private readonly List<IShowMutation> recorded = [];

    public CarryOverRecorder(Guid programId)
    {
        this.programId = programId;
    }

    public void Record(IShowMutation mutation)
    {
        ArgumentNullException.ThrowIfNull(mutation);
        recorded.Add(mutation);
    }

    /// <summary>
    /// The carried changes the selection keeps (divisible changes are cut down to their kept
    /// attributes), and the same changes again to be dispatched on the return to Live, so the live
    /// output keeps showing what was saved.
    /// </summary>
    public (IReadOnlyList<IShowMutation> Kept, IReadOnlyList<IShowMutation> BackToLive) Split(IReadOnlyCollection<ChangeSelection> keep)
    {
        ArgumentNullException.ThrowIfNull(keep);
        IReadOnlySet<ChangeSelection> selection = keep as IReadOnlySet<ChangeSelection> ?? keep.ToHashSet();
        var kept = new List<IShowMutation>();
        foreach (IShowMutation mutation in recorded)
        {
            if (mutation is IPerformanceShowMutation change)
            {
                if (ChangeSelection.Divide(selection, programId, change).Keep is { } part)
                    kept.Add(part);
            }
            else if (ChangeSelection.Keeps(selection, programId, []))
            {
                kept.Add(mutation);
            }
        }
        return (kept, kept.ToArray());
    }

    /// <summary>The faders (programmer channels) the given carried changes write.</summary>
    public static IReadOnlyCollection<Guid> FaderIds(IEnumerable<IShowMutation> changes) =>
        changes.Select(m => m switch
            {
                SetFaderValue set => set.FaderId,
                FlushFader flush => flush.ChannelId,
                _ => Guid.Empty,
            })
            .Where(id => id != Guid.Empty)
            .ToHashSet();
}
