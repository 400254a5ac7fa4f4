/*
 * Builds and inverts bundles of LED-mapping show mutations that are applied and undone as one
 * step. The static factories choose the atoms for each gesture and derive the fixture list once
 * through FixturesIn. Inverse reads the show state from before the edit. A bundle made only of
 * lock atoms gets the pixels' earlier lock states re-stated. Any other bundle gets restore atoms,
 * but only for the scopes whose atoms would change that state. CoalescesWith lets repeated
 * gestures with the same key, canvas and fixture set merge, and the bundle adds nothing to the
 * device-patch or fixture-store scopes.
 */
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Mutations;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// A bundle of LED-mapping edits applied together, undone together and coalesced together.
/// <para>Three kinds of edit drive a fixture's LEDs:
///   <list type="bullet">
///     <item><term>Patch lock</term><description>
///       Locks or unlocks pixels on a canvas and in the rig. Written by <see cref="LedMappingEditBundle.Lock"/>.
///     </description></item>
///     <item><term>Map</term><description>
///       Marks a canvas's pixels as mapped or unmapped.
///       Written by <see cref="LedMappingEditBundle.Map"/> and <see cref="LedMappingEditBundle.Drop"/>.
///     </description></item>
///     <item><term>Canvas placement</term><description>
///       Where a fixture's pixels sit on a canvas and in the rig's pixel map.
///       Written by <see cref="LedMappingEditBundle.Move"/> and <see cref="LedMappingEditBundle.Drop"/>.
///     </description></item>
///   </list>
/// </para>
/// </summary>
/// <param name="Description">A short label for undo history.</param>
/// <param name="CanvasId">The canvas whose mapping changes.</param>
/// <param name="FixtureIds">The fixtures the edit touches.</param>
/// <param name="ShowMutations">The per-scope show mutations to apply.</param>
/// <param name="CoalesceKey">A key for coalescing consecutive gestures; <see langword="null"/> disables coalescing.</param>
public sealed record LedMappingEditBundle(
    string Description,
    Guid CanvasId,
    IReadOnlyList<Guid> FixtureIds,
    IReadOnlyList<IShowMutation> ShowMutations,
    object? CoalesceKey = null) : ICoalescingBundle
{
    /// <summary>
    /// The bundle marking a set of a canvas's pixels as mapped or unmapped.
    /// </summary>
    /// <param name="canvasId">The canvas whose pixels change.</param>
    /// <param name="pixels">The pixels to mark.</param>
    /// <param name="mapped">Whether those pixels are mapped or unmapped.</param>
    /// <returns>A bundle holding the one atom.</returns>
    public static LedMappingEditBundle Map(Guid canvasId, IReadOnlyList<PixelRef> pixels, bool mapped) =>
        new(
            mapped ? "Map fixtures" : "Unmap fixtures",
            canvasId,
            FixturesIn(pixels),
            new IShowMutation[]
            {
                new SetCanvasFixturesMapped(canvasId, pixels, mapped),
            });

    /// <summary>
    /// The bundle for a move — the canvas placement and the rig's pixel map both move to
    /// <paramref name="positions"/>.
    /// </summary>
    /// <param name="canvasId">The canvas whose placements change.</param>
    /// <param name="positions">The moved fixtures' <c>(position, pixel)</c> placements.</param>
    /// <param name="coalesceKey">
    /// The <see cref="ICoalescingBundle.CoalesceKey">coalesce key</see>, or <see langword="null"/> to disable
    /// coalescing.
    /// </param>
    /// <returns>A bundle holding both atoms.</returns>
    public static LedMappingEditBundle Move(
        Guid canvasId,
        IReadOnlyList<PixelPosition> positions,
        object? coalesceKey = null) =>
        new(
            "Move fixtures",
            canvasId,
            FixturesIn(positions.Select(p => p.Pixel)),
            new IShowMutation[]
            {
                new MoveCanvasFixturePixels(canvasId, positions),
                new MoveRigFixturePixels(positions),
            },
            coalesceKey);

    /// <summary>
    /// The patch-lock bundle: locks or unlocks the pixels on the canvas and in the rig together.
    /// </summary>
    /// <param name="canvasId">The canvas whose lock row changes.</param>
    /// <param name="pixels">The pixels to lock or unlock.</param>
    /// <param name="locked">Whether the pixels are patch-locked.</param>
    /// <returns>A bundle holding both atoms, under one undo step.</returns>
    public static LedMappingEditBundle Lock(Guid canvasId, IReadOnlyList<PixelRef> pixels, bool locked) =>
        new(
            locked ? "Lock fixtures" : "Unlock fixtures",
            canvasId,
            FixturesIn(pixels),
            LockAtoms(canvasId, pixels, locked));

    /// <summary>The canvas and rig lock atoms for a set of pixels.</summary>
    /// <param name="canvasId">The canvas whose lock row changes.</param>
    /// <param name="pixels">The pixels to lock or unlock.</param>
    /// <param name="locked">Whether the pixels are patch-locked.</param>
    /// <returns>The canvas lock atom followed by the rig lock atom.</returns>
    private static IShowMutation[] LockAtoms(Guid canvasId, IReadOnlyList<PixelRef> pixels, bool locked) =>
        new IShowMutation[]
        {
            new SetCanvasFixturePixelsLocked(canvasId, pixels, locked),
            new SetRigFixturePixelsLocked(pixels, locked),
        };

    /// <summary>
    /// The bundle for a drop: the canvas placement, the rig pixel map and the canvas's mapped flag all change
    /// together.
    /// </summary>
    /// <param name="canvasId">The canvas the fixtures have moved onto.</param>
    /// <param name="positions">The dropped fixtures' <c>(position, pixel)</c> placements.</param>
    /// <param name="mapped">The pixels on <paramref name="canvasId"/> to mark as mapped.</param>
    /// <returns>A bundle holding the three atoms.</returns>
    public static LedMappingEditBundle Drop(Guid canvasId, IReadOnlyList<PixelPosition> positions, IReadOnlyList<PixelRef> mapped) =>
        new(
            "Drop fixtures on canvas",
            canvasId,
            FixturesIn(positions.Select(p => p.Pixel).Concat(mapped)),
            new IShowMutation[]
            {
                new MoveCanvasFixturePixels(canvasId, positions),
                new MoveRigFixturePixels(positions),
                new SetCanvasFixturesMapped(canvasId, mapped, true),
            });

    /// <summary>The fixtures a pixel set names, in order, once — shared by every factory.</summary>
    /// <param name="pixels">The pixels whose <see cref="PixelRef.FixtureId">fixtures</see> to name.</param>
    /// <returns>The distinct fixtures in <paramref name="pixels"/>, in order.</returns>
    private static IReadOnlyList<Guid> FixturesIn(IEnumerable<PixelRef> pixels) => pixels.Select(p => p.FixtureId).Distinct().ToList();

    /// <summary>The bundle's show scope — this bundle is show-only.</summary>
    IEnumerable<IShowMutation> IMutationBundle.ShowMutations => ShowMutations;

    /// <summary>The bundle's device-patch scope — nothing; this bundle is show-only.</summary>
    public IEnumerable<IDevicePatchMutation> PatchMutations => [];

    /// <summary>The bundle's fixture-store scope — nothing; this bundle is show-only.</summary>
    public IEnumerable<IFixtureMutation> FixtureMutations => [];

    /// <inheritdoc />
    public void Validate(ShowState newShowState, DevicePatchState newPatchState, FixtureStoreState newFixtureState)
    {
    }

    /// <summary>
    /// Builds the inverse bundle from the state before the edit. A lock is inverted by re-stating the lock state the
    /// pixels had before it; any other edit restores the canvas and rig mappings its atoms change.
    /// </summary>
    /// <param name="stateBefore">The show state before the edit.</param>
    /// <returns>A bundle that restores the previous state.</returns>
    public IMutationBundle Inverse(BundleStateContext stateBefore)
    {
        // All restore data is read from the working tree before the edit. The inverse therefore
        // has to be built from the pre-edit context; after-state values would make undo a no-op.
        var state = stateBefore.ShowTreesBefore.Working;

        // All returns true when every atom is a canvas or rig lock atom. It also returns true for
        // an empty atom list, which then takes the lock path with no pixels and yields lock atoms
        // over empty lists.
        if (this.IsPatchLocked)
        {
            // A lock is undone by restating the prior values rather than flipping the flag. If
            // pixel A was already locked and the edit locked A and B, undo must lock A and unlock
            // B, not unlock both.
            return this.Unlocked(state);
        }

        // Restore atoms are added per scope, so an edit that only changes the canvas does not
        // rewrite rig entries. If neither scope changes, the list stays empty.
        List<IShowMutation> inverse = [];
        // Moves applies each atom of that kind to the before-state. It counts as a change only
        // when Apply returns a different instance, so atoms that leave the state unchanged add no
        // restore atom.
        if (this.Moves<IPerformanceShowMutation>(state))
        {
            // Captures this canvas's entries for every fixture in FixtureIds. For Drop, that list
            // includes fixtures named only by the mapped pixels, so their mapped flags are
            // restored too.
            inverse.Add(new RestoreCanvasFixtureMappings(this.CanvasId, state.CanvasFixtureEntries(this.CanvasId, this.FixtureIds)));
        }

        // Checked independently of the canvas scope, so a Drop whose rig move is a no-op restores
        // only the canvas.
        if (this.Moves<ISetupShowMutation>(state))
        {
            // Rig entries are not tied to a canvas, so only the fixture list selects them.
            inverse.Add(new RestoreRigFixtureMappings(state.RigFixtureEntries(this.FixtureIds)));
        }

        // The inverse keeps the description, canvas and fixtures but passes no coalesce key.
        // Because CoalescesWith refuses a null key, an undo bundle never merges with its
        // neighbours.
        return new LedMappingEditBundle(this.Description, this.CanvasId, this.FixtureIds, inverse);
    }

    /// <summary>
    /// Decides whether consecutive bundles collapse into one. Only an earlier bundle with the same coalesce key, on
    /// the same canvas, naming the same fixtures, coalesces.
    /// </summary>
    /// <param name="previous">The preceding bundle in the queue.</param>
    /// <returns><see langword="true"/> if this bundle replaces intermediate <c>Set</c> values in <paramref name="previous"/>.</returns>
    public bool CoalescesWith(IMutationBundle previous)
    {
        // A null key opts out of coalescing. The previous bundle must also be of this record type,
        // because only then do its canvas and fixture list exist to compare.
        if (this.CoalesceKey is null || previous is not LedMappingEditBundle other)
        {
            // Coalescing is refused here, so the bundles stay as separate undo steps.
            return false;
        }

        // CoalesceKey is typed object, so != compares references. Each gesture must pass the same
        // key instance, and two equal boxed values would not match.
        if (this.CoalesceKey != other.CoalesceKey || this.CanvasId != other.CanvasId)
        {
            // A different key or canvas means a different gesture, even when the same fixtures are
            // involved.
            return false;
        }

        // The set comparison ignores order and duplicates. [A, B] coalesces with [B, A], but [A]
        // does not coalesce with [A, B].
        return this.FixtureIds.ToHashSet().SetEquals(other.FixtureIds);
    }

    /// <summary>Whether this edit is a patch lock rather than a view of the mapping.</summary>
    private bool IsPatchLocked => this.ShowMutations.All(m => m is SetCanvasFixturePixelsLocked or SetRigFixturePixelsLocked);

    /// <summary>The inverse of a lock: re-stated with whatever lock state the pixels had before it.</summary>
    /// <param name="state">The show state before the edit.</param>
    /// <returns>A bundle that restores the previous lock state of the pixels.</returns>
    private LedMappingEditBundle Unlocked(ShowState state)
    {
        // Collects pixels from both the canvas and rig lock atoms. Lock passes the same list to
        // both, so Distinct leaves one copy of each pixel.
        var pixels = this.ShowMutations
            .SelectMany(m => m is SetCanvasFixturePixelsLocked canvas ? canvas.Pixels : m is SetRigFixturePixelsLocked rig ? rig.Pixels : [])
            .Distinct()
            .ToList();

        // Partitioned by the lock state the pixels had before the edit.
        var locked = state.LockedPixels(this.CanvasId, pixels);
        // Every pixel not already locked before the edit is treated as having been unlocked.
        // Except also drops any repeats.
        var unlocked = pixels.Except(locked).ToList();
        // Each LockAtoms call yields a canvas atom and a rig atom, so the inverse holds four lock
        // atoms and takes the lock path again if it is inverted. Example: if P1, P2 and P3 were
        // locked and only P1 was locked before, the inverse locks [P1] and unlocks [P2, P3].
        return new LedMappingEditBundle(
            this.Description,
            this.CanvasId,
            this.FixtureIds,
            [.. LockAtoms(this.CanvasId, locked, true), .. LockAtoms(this.CanvasId, unlocked, false)]);
    }

    /// <summary>Whether the bundle carries a show mutation of the given kind that changes the state on apply.</summary>
    /// <typeparam name="T">The kind of mutation to check.</typeparam>
    /// <param name="state">The show state before the edit.</param>
    /// <returns>Whether the check succeeds.</returns>
    private bool Moves<T>(ShowState state)
        where T : IShowMutation =>
        this.ShowMutations.OfType<T>().Any(m => !ReferenceEquals(m.Apply(state), state));
}
