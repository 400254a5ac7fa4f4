using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Services.LedMapping;

/// <summary>
/// Folds the program's fixtures + canvases into the draw-ready projection: one
/// <see cref="LedPixelStore"/> per canvas, the editor's array under its stable identity, the
/// fixture→pixel index lists and the pixel location index.
///
/// Pipeline: fixture store change → <see cref="LedPixelArrayBuilder.Build"/> into the pixel index,
/// then a Build per canvas against its resolved mappings. One ordered fixture chain serves every
/// canvas.
/// </summary>
public sealed class CanvasFixtureProjection : IDisposable
{
   private readonly ISelectionView selection;
   private readonly LedPixelStore editor;
   private readonly LedPixelStore pixelIndex;
   private readonly Subject<ProjectionChange> changed = new();
   private readonly CompositeDisposable subscription = new();

   // Built arrays keyed by canvas id and the editor's stable-identity slot.
   private readonly Dictionary<Guid, LedPixelStore> canvasArrays = new();
   private ShowState? currentShow;
   private Guid? activeProgramId;
   private bool sharedRigLayout;
   private RigLayoutState? rigLayout;
   private FixtureStoreState? currentFixtures;
   private Guid? editorCanvasId;

   // One ordered copy per fixture store, shared by every canvas's build.
   private IReadOnlyList<FixtureRecord> chain = Array.Empty<FixtureRecord>();
   private readonly Dictionary<Guid, List<int>> litsByFixture = new();
   private readonly Dictionary<PixelRef, int> indexByPixel = new();
   private readonly Dictionary<Guid, object?> remappedFixtures = new();

   /// <param name="show">Active program's LED mapping in, plus the shared rig layout.</param>
   /// <param name="fixtures">Fixtures the mappings reference; rebuilt once per distinct snapshot.</param>
   /// <param name="selection">Selection source, read synchronously when the selection is applied.</param>
   /// <param name="selectionChanged">Selection transitions in.</param>
   /// <param name="editor">The editor page's live array, refilled in place.</param>
   /// <param name="pixelIndex">Pixel location index rebuilt from the fixture chain.</param>
   /// <param name="scheduler">Rebuild scheduler.</param>
   public CanvasFixtureProjection(
      IObservable<ShowState?> show,
      IObservable<FixtureStoreState?> fixtures,
      ISelectionView selection,
      IObservable<Unit> selectionChanged,
      LedPixelStore editor,
      LedPixelStore pixelIndex,
      IScheduler scheduler)
   {
      this.selection = selection ?? throw new ArgumentNullException(nameof(selection));
      this.editor = editor ?? throw new ArgumentNullException(nameof(editor));
      this.pixelIndex = pixelIndex ?? throw new ArgumentNullException(nameof(pixelIndex));

      // Rebuild on the composed tuple.
      subscription.Add(ObservableEx.CombineLatest(show, fixtures)
         .ObserveOn(scheduler)
         .Subscribe(x => OnSourceChanged(x.Item1, x.Item2)));

      subscription.Add(selectionChanged
         .ObserveOn(scheduler)
         .Subscribe(_ => OnSelectionEvaluation()));
   }

   /// <summary>The editor's live array — stable identity.</summary>
   public LedPixelStore Editor => editor;

   /// <summary>Built canvas arrays, keyed by canvas id.</summary>
   public IReadOnlyDictionary<Guid, LedPixelStore> CanvasArrays => canvasArrays;

   /// <summary>Best-effort push notification. Emitted on the rebuild scheduler.</summary>
   public IObservable<ProjectionChange> Changed => changed;

   /// <summary>
   /// The canvas whose array is published at the editor's identity. Null when no canvas is set
   /// or the set canvas has no built array.
   /// </summary>
   public Guid? EditorCanvasId =>
      editorCanvasId is Guid id && canvasArrays.ContainsKey(id) ? id : null;

   /// <summary>
   /// Publish which canvas's array the editor is currently editing; null = no editing surface.
   /// Idempotent — re-setting the current id does nothing — and pushes a change with
   /// `EditorRebuilt` set once a show state has arrived. Called on the projection scheduler.
   /// </summary>
   public void SetActiveCanvas(Guid? canvasId)
   {
      // Re-setting the same id, including null to null, neither rebuilds nor notifies.
      if (editorCanvasId == canvasId)
      {
         return;
      }

      editorCanvasId = canvasId;
      // Before the first show state there are no canvas arrays to copy; the id is kept and used by
      // the next source pass.
      if (currentShow is null)
      {
         return;
      }

      RebuildEditor();
      changed.OnNext(new ProjectionChange(
         Array.Empty<Guid>(), Array.Empty<Guid>(), EditorRebuilt: true, SelectionOnly: false));
   }

   /// <summary>
   /// Pixel location index over the editor array.
   /// </summary>
   public bool TryGetPixelIndex(PixelRef pixel, out int index) =>
      indexByPixel.TryGetValue(pixel, out index);

   /// <summary>
   /// Editor-array indices owned by a fixture in its current order; an empty list when the
   /// fixture has none.
   /// </summary>
   public IReadOnlyList<int> PixelIndicesOf(Guid fixtureId) =>
      litsByFixture.TryGetValue(fixtureId, out var list)
         ? list
         : new List<int>();

   #region pipeline

   /// <summary>
   /// Rebuild pipeline:
   /// 1. fixture store reference change → order the color fixtures by start address; when the
   ///    chain's content differs, `LedPixelArrayBuilder.Build` into the pixel index;
   /// 2. a chain change, program handover or shared rig layout swap regenerates every canvas,
   ///    otherwise only canvases whose mappings instance changed;
   /// 3. arrays of canvases no longer active are dropped;
   /// 4. the editor array is rebuilt when its canvas was rebuilt or removed, or when the chain
   ///    changed with no editor canvas set.
   /// </summary>
   private void OnSourceChanged(ShowState? show, FixtureStoreState? fixtures)
   {
      currentShow = show;
      if (show is null)
      {
         return;
      }

      var chainChanged = false;
      if (fixtures is not null && !ReferenceEquals(fixtures, currentFixtures))
      {
         // Assumes every id in ColorFixtureIds has an entry in Fixtures; a missing key throws from
         // the indexer.
         var ordered = fixtures.ColorFixtureIds
            .Select(id => fixtures.Fixtures[id])
            .OrderBy(f => f.AbsoluteStartAddress)
            .ToList();

         // A store re-created with equal content does not rebuild.
         chainChanged = currentFixtures is null || !ChainEquals(ordered, chain);
         chain = ordered;
         if (chainChanged)
         {
            // The pixel index is built from the chain alone, with no mappings.
            LedPixelArrayBuilder.Build(pixelIndex, chain, Array.Empty<FixtureLedMappingState>());
         }
      }

      // Each of these invalidates every canvas build at once; otherwise a canvas is skipped when
      // its FixtureMappings instance is the same reference seen last pass.
      var regenerateAll = chainChanged
         || show.ActiveProgramId != activeProgramId
         || show.UseSharedRigLayout != sharedRigLayout
         || (show.UseSharedRigLayout && !ReferenceEquals(show.RigLayout, rigLayout));

      var canvases = show.ActiveCanvases;

      var added = new List<Guid>();
      foreach (var canvas in canvases)
      {
         // Skip is by reference identity, so a new mappings instance with equal content still
         // rebuilds that canvas.
         if (!regenerateAll && remappedFixtures.TryGetValue(canvas.Id, out var seenInstance)
            && ReferenceEquals(seenInstance, canvas.FixtureMappings))
         {
            continue;
         }

         if (!canvasArrays.TryGetValue(canvas.Id, out var store))
         {
            canvasArrays[canvas.Id] = store = new LedPixelStore();
         }

         LedPixelArrayBuilder.Build(store, chain, show.ResolveCanvasMappings(canvas));
         remappedFixtures[canvas.Id] = canvas.FixtureMappings;
         added.Add(canvas.Id);
      }

      // Any array whose id is not among the active canvases goes, including canvases dropped by a
      // program handover.
      var removed = canvasArrays.Keys.Where(id => canvases.All(c => c.Id != id)).ToList();
      foreach (var id in removed)
      {
         canvasArrays.Remove(id);
         remappedFixtures.Remove(id);
      }

      // Snapshot state is recorded only after builds and removals, so the comparisons above always
      // ran against the previous pass.
      activeProgramId = show.ActiveProgramId;
      sharedRigLayout = show.UseSharedRigLayout;
      rigLayout = show.RigLayout;
      currentFixtures = fixtures;

      // With an editor canvas set, only its own rebuild or removal refreshes the editor; with none
      // set, a chain change still empties and re-indexes it.
      var reselect = editorCanvasId is Guid editing
         ? added.Contains(editing) || removed.Contains(editing)
         : chainChanged;

      if (reselect)
      {
         RebuildEditor();
      }

      // A pass that rebuilt nothing, removed nothing and left the editor alone pushes no change.
      if (added.Count > 0 || removed.Count > 0 || reselect)
      {
         changed.OnNext(new ProjectionChange(added, removed, reselect, false));
      }
   }

   /// <summary>Positional compare of the fields the builder reads.</summary>
   private static bool ChainEquals(IReadOnlyList<FixtureRecord> a, IReadOnlyList<FixtureRecord> b)
   {
      // Differing lengths fail fast; otherwise records are compared pairwise in chain order, so a
      // reorder counts as a change.
      if (a.Count != b.Count)
      {
         return false;
      }

      // Compare only the fields the builder reads.
      for (int i = 0; i < a.Count; i++)
      {
         if (a[i].Id != b[i].Id
            || a[i].AbsoluteStartAddress != b[i].AbsoluteStartAddress
            || a[i].Channels != b[i].Channels)
         {
            return false;
         }
      }
      return true;
   }

   /// <summary>
   /// Re-applies the selection to the editor array, read synchronously from
   /// `ISelectionView`, and pushes a selection-only change.
   /// </summary>
   private void OnSelectionEvaluation()
   {
      LedPixelArrayBuilder.ApplySelection(editor, selection);

      changed.OnNext(new ProjectionChange(
         Array.Empty<Guid>(), Array.Empty<Guid>(), EditorRebuilt: false, SelectionOnly: true));
   }

   /// <summary>
   /// Replaces the editor array's backing storage with the active canvas's built store, or
   /// empties it when no canvas is active, then re-applies the selection and rebuilds the
   /// fixture→pixel lists and the pixel location index over the editor's storage.
   /// </summary>
   private void RebuildEditor()
   {
      if (editorCanvasId is Guid id && canvasArrays.TryGetValue(id, out var store))
      {
         // The editor keeps its own identity; only its contents are replaced from the canvas
         // store.
         editor.ReplaceAll(store.Pixels, store.Count);
      }
      else
      {
         editor.Count = 0;   // No editing surface.
      }

      // Selection is re-applied after the copy because the canvas store's pixels carry no editor
      // selection.
      LedPixelArrayBuilder.ApplySelection(editor, selection);

      // Authoritative clear-and-rebuild; the last occurrence per PixelRef wins the map.
      litsByFixture.Clear();
      indexByPixel.Clear();
      for (int i = 0; i < editor.Count; i++)
      {
         ref var pixel = ref editor.Pixels[i];
         // If two pixels share a fixture and channel offset, the later index overwrites the
         // earlier one.
         indexByPixel[new PixelRef(pixel.FixtureId, pixel.ChannelOffset)] = i;
         if (!litsByFixture.TryGetValue(pixel.FixtureId, out var list))
         {
            litsByFixture[pixel.FixtureId] = list = new List<int>();
         }
         // Indices are appended in array order, so each fixture's list stays ascending.
         list.Add(i);
      }
   }

   #endregion

   public void Dispose()
   {
      subscription.Dispose();
      // Subscribers are completed before the subject is disposed so they see the end of the
      // stream.
      changed.OnCompleted();
      changed.Dispose();
   }
}
