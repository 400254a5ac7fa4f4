using System.Reactive.Linq;
using System.Reactive.Subjects;
using RALBENOR.Data;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Mutations;
using RALBENOR.Mutations.Show;

namespace RALBENOR.Services;

/// <summary>
/// Concrete <see cref="IVstLearnService"/> backing the "VST-Learn" ghost dialog.
/// Bulk MAP / UNMAP / UNMAP ALL dispatch one undoable <see cref="BindVstFadersBundle"/>,
/// where a VST id of 0 clears the fader's mapping.
/// </summary>
public sealed class VstLearnService : IVstLearnService, IDisposable
{
    // -- Fields ---------------------------------------------------------------
    private readonly IConfigurationStore configStore;
    /// <summary>
    /// Bulk edits go through this dispatcher so each MAP, UNMAP or UNMAP ALL batch is a single undo
    /// step.
    /// </summary>
    private readonly IUndoableDispatch undoable;
    /// <summary>
    /// Optional; it is passed to MapBlock.For as is, including when null.
    /// </summary>
    private readonly IProgrammerState? programmerState;
    private readonly Subject<IReadOnlyList<Guid>> mappingChanged = new();
    private readonly Subject<IReadOnlyList<RefusedMap>> mapsRefused = new();
    /// <summary>
    /// Once set, no further values are pushed to either subject, because they have been disposed.
    /// </summary>
    private bool isDisposed;

    // -- Constructors ---------------------------------------------------------

    public VstLearnService(IConfigurationStore configStore, IUndoableDispatch undoable,
        IProgrammerState? programmerState = null)
    {
        ArgumentNullException.ThrowIfNull(configStore);
        ArgumentNullException.ThrowIfNull(undoable);
        this.configStore = configStore;
        this.undoable = undoable;
        this.programmerState = programmerState;
    }

    // -- IVstLearnService.MappingChanged --------------------------------------

    /// <inheritdoc />
    public IObservable<IReadOnlyList<Guid>> VstMappingChanged => mappingChanged.AsObservable();

    /// <inheritdoc />
    public IObservable<IReadOnlyList<RefusedMap>> MapsRefused => mapsRefused.AsObservable();

    // -- IVstLearnService.Map / Unmap -----------------------------------------

    /// <inheritdoc />
    public Task ApplyMappingAsync(IEnumerable<Guid> faderIds, ushort startVstId, bool useRange)
    {
        ArgumentNullException.ThrowIfNull(faderIds);

        // Pairs each fader with its VST id (consecutive ids when a range is requested). Faders
        // whose mapping is blocked are skipped and reported instead of being mapped.
        var pairs = faderIds.ToList()
            .Select((id, i) => (id, vstId: useRange ? (ushort)(startVstId + i) : startVstId))
            .ToList();
        // The block check reads one snapshot of the show for the whole batch.
        var show = configStore.Current;
        var refused = new List<RefusedMap>();
        pairs.RemoveAll(p =>
        {
            // A Take whose worth is programmer-owned is refused only when the request actually
            // maps it (a real id). An id of 0 is the per-row Unmap path and unmaps regardless.
            var block = MapBlock.For(show, programmerState, p.id, LiveAutomationKind.Take);
            // Example: three faders mapped from id 10 with a range where the second is blocked
            // gives 10 and 12; the blocked fader is reported and its id 11 is not reused.
            if (block.IsBlocked && p.vstId > 0) refused.Add(new RefusedMap(p.id, block));
            return block.IsBlocked && p.vstId > 0;
        });
        // Report only a non-empty skipped set, and only when not disposed.
        if (refused.Count > 0 && !isDisposed) mapsRefused.OnNext(refused);
        // Unblocked faders are still dispatched even when some were refused.
        return DispatchAsync(pairs);
    }

    /// <inheritdoc />
    public Task ClearMappingAsync(IEnumerable<Guid> faderIds)
    {
        ArgumentNullException.ThrowIfNull(faderIds);
        // An id of 0 clears the mapping, so Unmap skips the programmer block check that Map
        // applies.
        return DispatchAsync(faderIds.Select(id => (id, (ushort)0)).ToList());
    }

    /// <inheritdoc />
    public Task ClearAllMappingsAsync()
    {
        // Faders mapped only through the live-automation override count as mapped, so they are
        // cleared too.
        var show = configStore.Current;
        // A mapping only clears where one is recorded: a fader counts as mapped when its
        // effective VST id, including the show's live-automation override, is set.
        var mapped = show.ActiveFaders
            .Where(fader => EffectiveFaderBinding.EffectiveVstId(fader, show.LiveAutomation) > 0)
            .Select(fader => fader.Id);
        // When nothing is mapped, the empty list means no dispatch and no notification.
        return ClearMappingAsync(mapped);
    }

    // -- Implementation -------------------------------------------------------

    /// <summary>
    /// Dispatches a batch as one undoable bulk mutation, then raises one notification with
    /// every fader id of the batch.
    /// </summary>
    /// <param name="pairs">Faders and their new Live-Automation VST ids, or 0 (clear / none).</param>
    private async Task DispatchAsync(List<(Guid id, ushort vstId)> pairs)
    {
        // An empty batch would otherwise add an undo entry that changes nothing.
        if (pairs.Count == 0) return;
        await undoable.DispatchAsync(new BindVstFadersBundle(pairs));
        // This runs only after the mutation has been dispatched, so listeners see the new state; a
        // throwing dispatch raises nothing.
        if (!isDisposed) mappingChanged.OnNext(pairs.Select(p => p.id).ToList());
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // A second Dispose does nothing, so the subjects are disposed only once.
        if (isDisposed) return;
        isDisposed = true;
        mappingChanged.Dispose();
        mapsRefused.Dispose();
    }
}
