namespace RALBENOR.Mutations;

/// <summary>
/// A write whose successive edits fold together: the new write replaces the top of the stack, and
/// the original state before the run stays the undo target.
/// </summary>
public interface ICoalescingBundle : IMutationBundle
{
    /// <summary>
    /// True when the new bundle replaces <paramref name="previous"/> rather than stacking a fresh undo
    /// entry.
    /// </summary>
    bool CoalescesWith(IMutationBundle previous);

    /// <summary>
    /// The single inverse that spans the earlier and the later bundle; by default the earlier one.
    /// </summary>
    IMutationBundle? JoinInverses(IMutationBundle earlier, IMutationBundle later) => earlier;

    /// <summary>
    /// The later bundle joined with the earlier stack entry it replaces; by default the later
    /// bundle as it stands.
    /// </summary>
    IMutationBundle JoinedWith(IMutationBundle earlier) => this;
}
