using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations;

/// <summary>
/// The two <see cref="ShowState"/> trees the editor holds for a show: the working copy the operator
/// edits, and the <i>committed</i> copy setup commits advance to. Their difference is the show's
/// unsaved state - dirty-tracking compares them. Both are immutable records; each slot replaces
/// atomically, so a reader sees one consistent state between mutations. Owned by
/// <see cref="RALBENOR.Data.Mediators.ShowMediator"/>,
/// which exposes them to the editor as its state.
/// </summary>
/// <param name="Working">The working tree - what the operator is editing.</param>
/// <param name="Committed">The committed tree - the show's last-committed state.</param>
/// <param name="LiveBaseline">
/// The tree perform mode anchors its own delta against at bind, rebasing after each live commit -
/// while it's set, dirty-tracking reports against it instead of
/// <see cref="Committed"/>: the show-wide unsaved signal in perform mode. Null outside perform
/// mode.
/// </param>
public sealed record ShowStateTrees(ShowState Working, ShowState Committed, ShowState? LiveBaseline)
{
    /// <summary>
    /// The tree a <paramref name="tree"/> choice names.
    /// </summary>
    /// <param name="tree">Which tree.</param>
    /// <returns>The matching tree.</returns>
    public ShowState For(ShowTree tree)
    {
        // A null live baseline falls back to Working rather than Committed, so outside perform
        // mode a LiveBaseline comparison sees no difference against the working tree.
        return tree switch
        {
            ShowTree.Committed => this.Committed,
            ShowTree.LiveBaseline => this.LiveBaseline ?? this.Working,
            _ => this.Working
        };
    }
}
