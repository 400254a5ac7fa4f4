using System.Collections.Generic;
using System.Linq;

namespace RALBENOR.Mutations;

/// <summary>
/// A <c>(program, optional attribute)</c> key selected in the change picker, and the
/// decision made with a set of them: whether a given change survives.
///
/// <para>A change survives if its whole program is selected, or if every attribute its
/// <c>Touches</c> names is selected. A change that touches nothing survives only if
/// its program is selected as a whole or <see cref="AttributeKey.Unitemized"/> is
/// selected for it.</para>
/// </summary>
public readonly record struct ChangeSelection(Guid ProgramId, AttributeKey? Key)
{
    /// <summary>
    /// Whether a change against this program touching these keys survives the selection.
    /// </summary>
    public static bool Keeps(
        IReadOnlySet<ChangeSelection> keep,
        Guid programId,
        IEnumerable<AttributeKey> keys)
    {
        // A whole-program entry has a null key and keeps every change to that program, whatever
        // attributes it touches.
        bool wholeProgram = keep.Contains(new ChangeSelection(programId, null));
        bool sawAttribute = false;

        foreach (var k in keys)
        {
            sawAttribute = true;
            // One unselected attribute is enough to reject the change unless the whole program is
            // selected.
            if (!wholeProgram && !keep.Contains(new ChangeSelection(programId, k)))
            {
                return false;
            }
        }

        // Reached with neither flag set only when the change touches nothing; then it survives
        // only if Unitemized is selected for this program.
        if (!(sawAttribute || wholeProgram))
        {
            return keep.Contains(new ChangeSelection(programId, AttributeKey.Unitemized));
        }
        return true;
    }

    /// <summary>
    /// Splits a change into the part the selection keeps and the part it discards.
    /// A change that is kept whole goes to the keep side; a change that cannot be divided
    /// and is not kept goes to the discard side; otherwise it is divided via
    /// <see cref="IDivisiblePerformanceShowMutation.Only"/> by the selected attributes.
    /// </summary>
    public static (IPerformanceShowMutation? Keep, IPerformanceShowMutation? Discard)
        Divide(IReadOnlySet<ChangeSelection> keep, Guid programId, IPerformanceShowMutation change)
    {
        if (Keeps(keep, programId, change.Touches))
        {
            // A kept change goes through unchanged, with nothing to discard.
            return (change, null);
        }

        if (change is not IDivisiblePerformanceShowMutation divisible)
        {
            // A change that cannot be divided is discarded whole even when some of its attributes
            // are selected.
            return (null, change);
        }

        // Both parts use the same predicate and its negation, so every attribute lands on exactly
        // one side.
        return
        (
            divisible.Only(a => keep.Contains(new ChangeSelection(programId, a))),
            divisible.Only(a => !keep.Contains(new ChangeSelection(programId, a)))
        );
    }
}
