using RALBENOR.Data;
using RALBENOR.Data.Models.Selection;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.Visualiser;
using RALBENOR.Data.Services;
using RALBENOR.Data.Enums;
using RALBENOR.Rendering.Stage.Visualiser;
using RALBENOR.Rendering.Stage;
using RALBENOR.Rendering.Stage.Profiles;
using RALBENOR.Visualiser.Pipeline;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Numerics;

using ReactiveUI;
using RALBENOR.ViewModels.Show;
using RALBENOR.Services;
using RALBENOR.Data.Models.LedMapping;
using System.Linq;
using System.Reactive.Disposables;

namespace RALBENOR.Visualiser;

public sealed partial class VisualiserViewModel : ReactiveObject, IVisualiserAim, IShowSessionParticipant, IDisposable, IVisualiserAnchorPlacing, IVisualiserLayoutEditing, IVisualiserPlacing, IVisualiserPicks
{
	/// The stage's width over its height, for the mapping points' horizontal axis.
	private const float StageAspect = 1.7777778f;

	private VisualiserViewpoint ViewpointNow => LatestFrame?.Viewpoint ?? hay;

	public IVisualiserScreen StartingScreen { get => startingScreen; set => startingScreen = value; }

	public void CanvasStartFailed() { FrameSource.Unbind(); DetachScreen(); }

	/// Whether the canvas is still catching up with the show; false before the first layout.
	public bool IsCatchingUp => isBound && currentScene != null && (startingScreen is { IsOnScreen: true } || (drawingScreen is { CanDraw: true } && (gym || gyt > gyw || FrameSource.HasRefusedFrame)));

	/// Raised after the scene changes.
	public event Action SceneRebuilt { add => sceneRebuilt += value; remove => sceneRebuilt -= value; }

	/// Raised after a drawn frame is shown.
	public event Action FrameShown { add => frameShown += value; remove => frameShown -= value; }

	public void Attach(ShowSession session, CompositeDisposable sessionLifetime)
	{
		// A move dragged across the change of show is broken off rather than completed.
		CancelMove();
		activeBlockMove = null;
		haw = null;
		ApplyBlockEdit(null);
		hbg = null; EndOrbit(); hbd = true; gze = null; hao = new Dictionary<Guid, ShownPlace>(); BlockEditor.ClearSelection();
		lastClickedPiece = ImmutableArray<Guid>.Empty;
		has.Reset();
		if (isBound) Rebuild(gxu.Current);
	}

	/// <summary>
	/// A frame drawn from inputs older than minInputsVersion is held back as null.
	/// </summary>
	public VisualiserDrawn Drawn => LatestFrame is { } snapshot && snapshot.InputsVersion >= minInputsVersion ? snapshot : null;

	/// The frame taken from the frame source once per pass posted to the drawing screen; null without a screen.
	private VisualiserDrawn LatestFrame
	{
		get
		{
			// Without a drawing screen no frame is read, and the result is null.
			if (drawingScreen is not { } screen) return null;
			// The frame source is read once, then the result is reused until frameTaken is cleared. The
			// post to the screen follows each new read.
			if (!frameTaken)
			{
				takenFrame = FrameSource.Latest();
				frameTaken = true;
				screen.Post(gzb);
			}
			return takenFrame;
		}
	}

	private void ClearFrameTaken() => frameTaken = false;

	public IReadOnlyList<Guid> SelectedFixtureIds => ((ISelectionView)fixtureSelection).SelectedFixtureIds;

	/// A fixture's placed index in the drawn stage; null when it isn't placed.
	public int? IndexOf(Guid fixtureId) => slotById.TryGetValue(fixtureId, out int index) ? index : (int?)null;

	/// A drawn fixture's kind, null off the drawn set.
	public FixtureKind? ModelKindOf(int index) => Drawn is { Scene: { } scene } && (uint)index < (uint)scene.Fixtures.Length ? modelLibrary.KindOf(scene.Fixtures[index].Rig.Model) : (FixtureKind?)null;

	/// Whether the drawn fixture's model is a standing variant.
	public bool IsDrawnStandingVariant(int index) => Drawn is { Scene: { } scene } && (uint)index < (uint)scene.Fixtures.Length && modelLibrary.IsStandingVariant(scene.Fixtures[index].Rig.Model);

	/// An empty hit clears the block selection alongside the fixtures'.
	public void ClickEmpty() {
		BlockEditor.ClearSelection();
		fixtureSelector.ClickEmpty();
		Picked?.Invoke(VisualiserPick.Empty);
	}

	/// The hit across fixtures and the scene's blocks; null without a show.
	public StageHit? HitAt(Vector2 ndc, float aspect) => Drawn is ({ } scene, { } camera) ? StagePicking.Pick(scene, camera, aspect, ndc) : null;

	internal StageMount? MountOf(int index) => (uint)index < (uint)haj.Length ? haj[index].Mount : null;
	internal BlockMount? BlockMountOf(int index) => (uint)index < (uint)slotBlockMounts.Length ? slotBlockMounts[index] : null;

	/// Each anchor's current hang; null where it has none.
	internal (Vector3 at, BlockMount? mount, Vector3 dir)? HangOf(int i) => IsAnchored(i) && (uint)i < (uint)haj.Length ? (haj[i].HangPoint, BlockMountOf(i), Vector3.Transform(-Vector3.UnitY, haj[i].Orientation ?? Quaternion.Identity)) : null;

	VisualiserLayout IVisualiserAnchorPlacing.Layout => LayoutsNow().Shown;

	float IVisualiserAnchorPlacing.RailCrossHalfSize => TrussCrossHalfSize;

	private float TrussCrossHalfSize => blockModelSet.Truss.CrossHalfSize;

	/// The persisted state itself.
	VisualiserLayout IVisualiserLayoutEditing.Layout => showStore.Current.VisualiserLayout;

	bool IVisualiserLayoutEditing.HasBlocks => BlockEditor.HasSelection;

	/// The mapped points a fixture's pieces span on the first canvas that maps them all; null when none does.
	private IReadOnlyList<Vector2> TiePointsFor(RALBENOR.Data.Models.State.ShowState state, int index)
	{
		// The unsigned comparison rejects negative indices as well as ones past the end.
		if ((uint)index >= (uint)slotPieces.Length) return null;
		// Canvases are tried in program order, and the first one that maps every piece wins. A
		// canvas where any piece has no mapping or no points is skipped.
		foreach (RALBENOR.Data.Models.State.CanvasState canvas in state.ActiveProgram?.CanvasStates ?? new ImmutableListWithValueSemantics<RALBENOR.Data.Models.State.CanvasState>())
		{
			var mappings = state.ResolveCanvasMappings(canvas);
			var points = new List<Vector2>();
			bool all = true;
			foreach (Guid id in slotPieces[index])
			{
				RALBENOR.Data.Models.State.FixtureLedMappingState m = mappings.FirstOrDefault(x => x.FixtureId == id);
				if (m is null || m.LedPoints.Count is 0) { all = false; break; }
				// Points are taken piece by piece in the order of slotPieces, and within a piece by
				// SortOrder. The horizontal value is scaled by StageAspect, so a relative centre
				// of 0.5 becomes about 0.889 while the vertical value stays as it is.
				foreach (RALBENOR.Data.Models.State.LedPointState p in m.LedPoints.OrderBy(x => x.SortOrder)) points.Add(new((float)(p.HorizontalRelativeCenter * StageAspect), (float)p.VerticalRelativeCenter));
			}
			if (all) return points;
		}
		return null;
	}

	/// The one stand pass across every strip fixture; null at each slot that isn't one.
	private StripArrangement.Placed?[] StandLineupFor(RALBENOR.Data.Models.State.ShowState state)
	{
		// There is one slot per entry of stripFlags. Slots that are not strip fixtures stay null, so
		// results line up with fixture indices.
		var slots = new StripArrangement.Placed?[stripFlags.Length];
		var members = new List<int>();
		var anchoring = new List<IReadOnlyList<Vector2>>();
		var widths = new List<float>();
		for (int i = 0; i < stripFlags.Length; i++)
		{
			if (!stripFlags[i]) continue;
			members.Add(i);
			anchoring.Add(TiePointsFor(state, i));
			// A fixture with no entry in slotHangings, or no default length, is given a width of 0.
			widths.Add(i < slotHangings.Length ? slotHangings[i].DefaultLength ?? 0 : 0);
		}
		// The anchoring and width lists are passed in member order, and placed[p] belongs to
		// members[p].
		StripArrangement.Placed[] placed = StripArrangement.Of(anchoring, StripModels.BoardWidthFor(0.0166666675f) + 0.0005f, widths);
		for (int p = 0; p < members.Count; p++) slots[members[p]] = placed[p];
		return slots;
	}

	/// Re-runs the stand pass and re-applies the saved layout when it came back different.
	private void RefreshStandSetup()
	{
		if (currentScene is null || isDisposed) return;
		StripArrangement.Placed?[] pieces = StandLineupFor(showStore.Current);
		// An unchanged stand pass leaves the layout alone, so equal results cause no re-apply.
		if (pieces.SequenceEqual(standLineup)) return;
		standLineup = pieces;
		// The saved layout is re-applied only while no fixture move and no block move is under
		// way, so a drag in progress is not overwritten.
		if (activeFixtureMove is null && activeBlockMove is null) ApplyLayout(har.Saved, null);
	}

	/// The plan for a drawn fixture, carrying the stand pass's anchor, turn and shape when it has one.
	private FixturePlacement PlacementOf(int index)
	{
		Guid fixture = slotIds[index];
		// Without a stand-pass result at this slot, the anchor falls back to slotPositions.
		Vector3 along = (uint)index < (uint)standLineup.Length && standLineup[index] is { } confirmed ? confirmed.Anchor : slotPositions[index];
		float turn1 = 0, crossOffset = 0;
		var mode = IsFreeStanding(index) ? FixtureMount.Free : FixtureMount.Rig;
		float turn = (uint)index < (uint)standLineup.Length && standLineup[index] is { } confirmedTurn ? confirmedTurn.TurnDegrees : 0.0f;
		StripShape strip = (uint)index < (uint)standLineup.Length && standLineup[index] is { } confirmedShape ? confirmedShape.Shape : null;
		return new(fixture, along, turn1, mode, crossOffset, null, null, false, turn, strip, null);
	}

	/// The shown plan's strip at a slot — the persisted plan's own when there is one, the arrangement's otherwise.
	private StripShape LastStrip(int index)
	{
		FixturePlacement placed = currentLayout.PlacementOf(slotIds[index]);
		// Without a persisted plan, this falls back to the stand pass's shape, or null when that
		// slot has none either.
		if (placed is null) return (uint)index < (uint)standLineup.Length && standLineup[index] is { } confirmed ? confirmed.Shape : null;
		return placed.Shape;
	}

	void IVisualiserLayoutEditing.ResyncBlocks()
	{
		if (isBound && !isDisposed) { gze = null;
			Rebuild(gxu.Current);
		}
	}

	/// The selected fixtures' placing details, each placed fixture once.
	IReadOnlyList<FixturePlacingInfo> IVisualiserLayoutEditing.SelectedPlacements
	{
		get
		{
			IReadOnlyList<Guid> selected = ((ISelectionView)fixtureSelection).SelectedFixtureIds;
			var placements = new List<FixturePlacingInfo>(selected.Count);
			// Several selected pieces can map to the same drawn index, and the set keeps one entry
			// per fixture.
			var seen = new HashSet<int>();
			foreach (Guid id in selected)
			{
				// Indices beyond slotHangings are skipped, so the lookups into slotHangings below stay in range.
				if (slotById.TryGetValue(id, out int index) && index < slotHangings.Length && seen.Add(index))
					placements.Add(new FixturePlacingInfo(slotIds[index], gzu[index], slotHangings[index].HasBracket, slotPositions[index], slotHangings[index].TurnsInQuarterTurns, index < ham.Length ? ham[index] : null, slotHangings[index].DefaultLength, gzw[index], gzx[index], IsAnchored(index), IsAnchored(index) ? PlacementOf(index) : null, index < hag.Length ? hag[index] : null, BlockLinkOf(index)));
			}
			return placements;
		}
	}

	void IVisualiserAnchorPlacing.BlockSelectionChanged()
	{
		FixtureEditor?.RefreshSelection();
		if (currentScene is not { } scene) return;
		ImmutableArray<SelectedStageBlock> selected = SelectedStageBlocks();
		// An unchanged block selection returns before the scene is copied and republished.
		if (selected.SequenceEqual(scene.Set.SelectedBlocks)) return;
		currentScene = scene with { Set = scene.Set with { SelectedBlocks = selected } };
		PublishScene(false);
	}

	private ImmutableArray<SelectedStageBlock> SelectedStageBlocks()
	{
		if (BlockEditor is not { HasSelection: true } editor) return ImmutableArray<SelectedStageBlock>.Empty;
		var blocks = ImmutableArray.CreateBuilder<SelectedStageBlock>(editor.SelectedBlocks.Length);
		foreach (BlockSelection block in editor.SelectedBlocks)
		{
			(StageHitKind kind, int index) = HitOf(block);
			// Blocks that HitOf cannot place in the scene come back with a negative index and are
			// left out.
			if (index >= 0) blocks.Add(new SelectedStageBlock(kind, index));
		}
		return blocks.ToImmutable();
	}

	private (StageHitKind kind, int index) HitOf(BlockSelection block) => block.Kind switch
	{
		BlockKind.Truss => (StageHitKind.Truss, currentBlocks.TrussIndexOf(block.Id)),
		BlockKind.Deck => (StageHitKind.Deck, currentBlocks.DeckIndexOf(block.Id)),
		_ => (StageHitKind.Floor, currentBlocks.FloorIndexOf(block.Id)),
	};

	/// A click on a drawn fixture selects all of its pieces.
	public void ClickFixture(int index, SelectGesture gesture)
	{
		if ((uint)index >= (uint)slotIds.Length) return;
		// A fixture made of several pieces passes every piece id to the click, so they are
		// selected together.
		if (slotPieces[index].Length > 1) fixtureSelector.Click((IReadOnlyList<Guid>)slotPieces[index], gesture);
		else fixtureSelector.Click(slotIds[index], gesture);
		// This is recorded for LastClickedPiece.
		lastClickedPiece = PieceOf(index);
		Picked?.Invoke(VisualiserPick.Fixture);
	}

	/// The pieces of the fixture the last click picked.
	public IReadOnlyList<Guid> LastClickedPiece => lastClickedPiece;
	public event Action<VisualiserPick> Picked;

	public void BoxSelect(Vector2 ndcFrom, Vector2 ndcTo, float aspect)
		{
			(Vector2 min, Vector2 max) bounds = default;
			if (Drawn is not ({ } stage, { } camera)) return;
			var fixtures = StagePicking.InRect(stage, camera, aspect, ndcFrom, ndcTo);
			if (fixtures.IsEmpty) return;
			var drawn = new List<ReadingOrder.Drawn<int>>(fixtures.Length);
			foreach (int fixture in fixtures)
				if (StageGeometry.TryDrawnScreenBounds(stage.Fixtures[fixture], camera, aspect, ref bounds)) drawn.Add(new(fixture, bounds.min.X, -bounds.max.Y, bounds.max.X, -bounds.min.Y, fixtureSelection.Presenters.TryGetValue(slotIds[fixture], out FixturePresenter presenter) && presenter.DmxAddress is { } address ? address.Start : int.MaxValue));
			var inRect = new List<Guid>(fixtures.Length);
			// Each fixture adds all of its pieces, in reading order with a tolerance of 0.001.
			foreach (int fixture in ReadingOrder.Of<int>(drawn, 0.001))
				inRect.AddRange(slotPieces[fixture]);
			fixtureSelector.BoxSelect(inRect);
			Picked?.Invoke(VisualiserPick.Box);
		}

	/// Begin a move of the fixture at `index`, taking the rest of the selection and its selected blocks along when the grabbed fixture is selected or shift is held.
	public bool BeginMove(int index, Vector2? grabNdc = null, bool shiftPress = false)
		{
			var viz = Drawn;
			// The index must be valid for both placesBySlot and the drawn scene's fixtures.
			if (viz is null || (uint)index >= (uint)placesBySlot.Length || (uint)index >= (uint)viz.Scene.Fixtures.Length) return false;
			(StageScene scene, OrbitCamera camera) = viz;
			IReadOnlyList<Guid> selected = ((ISelectionView)fixtureSelection).SelectedFixtureIds;
			bool alsoSelected = IsInSelection(index, selected);
			SortedSet<int> movable = SelectedMovableIndices();
			bool extendToSelection = alsoSelected || (shiftPress && movable.Count > 0);
			// A block-bound fixture cannot be dragged on its own. It also cannot be dragged when
			// it is itself selected.
			if (IsBlockBound(index) && (alsoSelected || !extendToSelection)) return false;
			// Any earlier fixture drag or block drag is dropped before the new one starts.
			CancelMove();
			CancelBlockDrag();
			if (extendToSelection && !IsBlockBound(index)) movable.Add(index);
			int[] members = extendToSelection ? movable.ToArray() : [index];
			var pose = scene.Fixtures[index].Pose;
			var pivot = pose.Head.Translation;
			VisualiserViewpoint viewpoint = viz.Viewpoint;
			var grab = grabNdc ?? DefaultGrabPoint(scene, camera, index);
			// The pivot is the grabbed fixture's head position. When no screen point is given, a
			// default grab point for that fixture is used.
			var at = ScreenPlaneDrag.Point(camera, screenAspect, viewpoint, pivot, grab, pivot);
			BlockMove block = null;
			if (extendToSelection)
			{
				var bothered = MovableBlocks(currentLayout, BlockEditor.SelectedBlocks);
				if (!bothered.IsEmpty)
				{
					block = StartBlockMove(bothered, currentLayout, pivot, camera, viewpoint, at, grab, false);
					int[] riding = block.Indices;
					// Fixtures carried by the block move are taken out of the fixture move, so
					// nothing moves twice.
					members = members.Where(m => !riding.Contains(m)).ToArray();
				}
			}
			activeFixtureMove = StartFixtureMove(scene, camera, viewpoint, members, Array.IndexOf(members, index), pivot, at, grab, block?.Indices ?? []);
			// activeFixtureMove and activeBlockMove together mark a move in progress. RefreshStandSetup checks both.
			activeBlockMove = block;
			OnMoveStarted();
			return true;
		}

	/// The indices of the selected fixtures that can be moved on their own.
	private SortedSet<int> SelectedMovableIndices()
	{
		var indices = new SortedSet<int>();
		foreach (Guid id in ((ISelectionView)fixtureSelection).SelectedFixtureIds)
			if (slotById.TryGetValue(id, out int index) && !IsBlockBound(index)) indices.Add(index);
		return indices;
	}

	private ImmutableArray<BlockSelection> MovableBlocks(VisualiserLayout layout, ImmutableArray<BlockSelection> blocks) => blocks.Where(block => IsMovable(layout, block)).ToImmutableArray();
}
