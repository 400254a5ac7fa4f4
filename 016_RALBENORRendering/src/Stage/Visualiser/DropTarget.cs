using System;
using System.Collections.Immutable;
using System.Numerics;

namespace RALBENOR.Rendering.Stage.Visualiser;

/// <summary>
/// Where a dropped fixture lands: hung on a truss, seated on a deck, on the floor, or left where it is in the air.
/// </summary>
public static class DropTarget
{
	/// <summary>How near a fixture's bottom must be to a deck's top, or to the floor, to be seated on it.</summary>
	public const float CatchReach = 0.3f;   // m

	/// <summary>
	/// Where <paramref name="point"/> lands: on a truss when one catches the point raised by
	/// <paramref name="clampHeight"/>, or <paramref name="head"/>; seen from above, on the highest deck under the point's
	/// plan position or on the floor, or left hanging when the fixture is not stood; otherwise on the highest deck under
	/// it whose top lies within CatchReach of the fixture's bottom, on the floor when the bottom lies within CatchReach of
	/// it, or left hanging where it is.  rotationDegrees rides through unchanged.
	/// </summary>
	public static SnapResult For(
		Vector3 point, float clampHeight, float rotationDegrees, BlockSet blocks, Vector3 trussHang, Vector3? head = null,
		DropView view = default, DropFixture fixture = default)
	{
		// Truss snapping is tried first, at the clamp point raised by clampHeight, then at the
		// head, so a truss wins over any deck or the floor.
		if (BlockSnapping.TrussSnap(point + new Vector3(0f, clampHeight, 0f), rotationDegrees, blocks, trussHang, view.TowardViewer) is { } hung)
			return hung;
		if (head is { } held && BlockSnapping.TrussSnap(held, rotationDegrees, blocks, trussHang, view.TowardViewer) is { } overHung)
			return overHung;
		Vector2 plan = new(point.X, point.Z);
		if (view.FromAbove)
		{
			// From above, height cannot be judged, so a fixture that is not stood is left hanging,
			// and a stood one drops onto whatever is beneath.
			if (!fixture.Stood)
				return Hanging(point, rotationDegrees, fixture);
			return PlanBetween(point, rotationDegrees, blocks, plan);
		}
		float bottom = point.Y - fixture.LowestBelowPoint;
		ImmutableArray<DeckBlock> decks = blocks.Decks;
		int onto = -1;
		float height = float.NegativeInfinity;
		for (int run = 0; run < decks.Length; run++)
		{
			DeckBlock deck = decks[run];
			float top = deck.DrawnHeight;
			// A deck catches only when its top lies within CatchReach of the fixture's bottom,
			// above or below; among those, the highest deck under the plan point wins.
			if (MathF.Abs(top - bottom) <= CatchReach && top > height && deck.ContainsPlan(plan)) { onto = run; height = top; }
		}
		if (onto >= 0)
			return new SnapResult(
				new BlockMount(BlockMountKind.Deck, onto, 0f, Flush: false),
				point with { Y = height }, rotationDegrees);
		// The floor sits at height zero, so a bottom up to 0.3 m above it, or any distance below
		// it, seats the fixture there.
		if (bottom <= CatchReach)
			return new SnapResult(BlockMount.Floor, point with { Y = 0 }, rotationDegrees);
		return Hanging(point, rotationDegrees, fixture);
	}

	/// <summary>Seen from above: the highest deck containing the plan point, at its drawn height; the floor when there
	/// is none.</summary>
	private static SnapResult PlanBetween(Vector3 point, float rotationDegrees, BlockSet blocks, Vector2 plan)
	{
		ImmutableArray<DeckBlock> decks = blocks.Decks;
		int onto = -1;
		float height = float.NegativeInfinity;
		for (int run = 0; run < decks.Length; run++)
		{
			float here = decks[run].DrawnHeight;
			// Here no reach limit applies: the highest deck under the point wins, however far it
			// lies from the point.
			if (here > height && decks[run].ContainsPlan(plan)) { onto = run; height = here; }
		}
		if (onto < 0)
			return new SnapResult(BlockMount.Floor, point with { Y = 0 }, rotationDegrees);
		return new SnapResult(
			new BlockMount(BlockMountKind.Deck, onto, 0f, Flush: false),
			point with { Y = height }, rotationDegrees);
	}

	private static SnapResult Hanging(Vector3 point, float rotationDegrees, DropFixture fixture) =>
		new(new BlockMount(fixture.Standing ? BlockMountKind.Floor : BlockMountKind.Suspended, -1, 0f, false),
			point, rotationDegrees);
}
