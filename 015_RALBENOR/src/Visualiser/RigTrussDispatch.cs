using System.Collections.Immutable;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.Visualiser;
using RALBENOR.Mutations;
using RALBENOR.Mutations.Show;
using RALBENOR.Rendering.Stage.Visualiser;

namespace RALBENOR.Visualiser;

/// <summary>
/// Passes the show's mutations on, widening truss and fixture placements in the visualiser so the
/// rig truss stays whole: a change that touches the shown rig truss first lays its pieces and
/// placements out as plain ones and unpins it, and new truss placed while nothing is pinned pins
/// the rig at the number of pieces that were already there.
/// </summary>
internal sealed class RigTrussDispatch : IUndoableDispatch
{
    private readonly IUndoableDispatch inner;
    private readonly Func<RigTruss> rig;
    private readonly Func<ShowState> show;

    public RigTrussDispatch(IUndoableDispatch inner, Func<RigTruss> rig, Func<ShowState> show)
    {
        this.inner = inner ?? throw new ArgumentNullException(nameof(inner));
        this.rig = rig ?? throw new ArgumentNullException(nameof(rig));
        this.show = show ?? throw new ArgumentNullException(nameof(show));
    }

    public Task DispatchAsync(IMutationBundle bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        if (bundle is not (VisualiserBlockBundle or PlaceVisualiserFixturesBundle))
            return inner.DispatchAsync(bundle);
        var truss = rig();
        if (truss is null || truss.IsEmpty)
            return inner.DispatchAsync(bundle);

        var mutations = bundle.ShowMutations.ToImmutableArray();
        var current = show();
        // The mutations are tried on a layout showing the rig truss, to see if they would touch it
        // before any are dispatched.
        if (truss.Touches(ApplyAll(current.WithVisualiserLayout(truss.Shown), mutations).VisualiserLayout))
        {
            // Pieces are re-added at consecutive slots from the rig's slot, the placements
            // restored, then the rig unpinned, all ahead of the caller's mutations so those apply
            // to plain truss.
            var unfolded = truss.Pieces
                .Select((piece, index) => (IShowMutation)new AddVisualiserTruss(piece, truss.Slot + index))
                .Append(new PlaceVisualiserFixtures(truss.Placements, ImmutableArray<Guid>.Empty))
                .Append(new PinVisualiserRigTruss(null));
            return inner.DispatchAsync(
                new VisualiserBlockBundle([.. unfolded, .. mutations]) { Name = bundle.Description });
        }

        var before = current.VisualiserLayout;
        var after = ApplyAll(current, mutations).VisualiserLayout;
        // Pinning happens only when nothing is pinned and the change adds truss; kept counts the
        // pieces already there, so only those fall inside the rig.
        if (before.RigTrussAt is null && after.Truss.Any(piece => before.IndexOfTruss(piece.Id) < 0))
        {
            var kept = after.Truss.Count(piece => before.IndexOfTruss(piece.Id) >= 0);
            return inner.DispatchAsync(
                new VisualiserBlockBundle([.. mutations, new PinVisualiserRigTruss(kept)]) { Name = bundle.Description });
        }

        return inner.DispatchAsync(bundle);
    }

    private static ShowState ApplyAll(ShowState state, ImmutableArray<IShowMutation> mutations)
    {
        foreach (var mutation in mutations)
            state = ((IMutation<ShowState>)mutation).Apply(state);
        return state;
    }

    public object OpenGesture => inner.OpenGesture;

    public void BeginGesture() => inner.BeginGesture();

    public void EndGesture() => inner.EndGesture();

    public IDisposable BeginGroup(string name) => inner.BeginGroup(name);
}
