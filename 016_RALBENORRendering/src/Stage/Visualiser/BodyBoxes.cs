using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace RALBENOR.Rendering.Stage.Visualiser;

/// <summary>An oriented box: a child part's mesh bounds, carried to where the part sits.</summary>
public readonly record struct BodyBox(Vector3 Centre, Vector3 AxisX, Vector3 AxisY, Vector3 AxisZ, Vector3 Half);

/// <summary>
/// A body's boxes, with the axis-aligned bounds that hold them all.
/// </summary>
public sealed class Body
{
	internal Body(BodyBox[] boxes, Vector3 min, Vector3 max)
	{
		Boxes = boxes;
		Min = min;
		Max = max;
	}

	public BodyBox[] Boxes { get; }

	public Vector3 Min { get; }

	public Vector3 Max { get; }
}

/// <summary>
/// Body contact for fixtures whose parts stay rigidly connected.
///
/// The fixture mesh remains the visible body.  This class asks whether those same child meshes, transformed by the
/// rig pose, touch walls or one another.
/// </summary>
public static class BodyBoxes
{
	/// <summary>How far each box is drawn in from its mesh bounds, so surfaces that merely touch do not collide.</summary>
	public const float Touch = 0.0005f;              // m

	/// <summary>The step at which a sweep is sampled, and the least half-size a box keeps.</summary>
	public const float SweepStep = 0.002f;           // m

	/// <summary>The rig's body: each part's mesh bounds, boxed and carried through the rig's pose for the yoke and
	/// head parts, and through the rig's frame for the rest.</summary>
	public static Body Of(MovingHeadRig rig)
	{
		ArgumentNullException.ThrowIfNull(rig);
		MovingHeadPose pose = rig.Pose();
		// Part boxes depend only on the model, so they are computed once per model and dropped
		// with it.
		JointBound[] parts = cachedParts.GetValue(rig.Model, ModelBoxes);
		List<BodyBox> boxes = new(parts.Length);
		Vector3 min = new Vector3(float.PositiveInfinity);
		Vector3 max = new Vector3(float.NegativeInfinity);
		foreach (JointBound part in parts)
			if (Box(part.Joint switch { FixtureJoint.Yoke => pose.Yoke, FixtureJoint.Head => pose.Head, _ => rig.Frame }, part.Centre, part.HalfSize) is BodyBox box)
			{
				boxes.Add(box);
				// The axis-aligned half-extent of an oriented box is its projection onto each
				// world axis.
				Vector3 extent = new(Extent(in box, Vector3.UnitX), Extent(in box, Vector3.UnitY), Extent(in box, Vector3.UnitZ));
				min = Vector3.Min(min, box.Centre - extent);
				max = Vector3.Max(max, box.Centre + extent);
			}
		// With no boxes, Min stays +infinity and Max -infinity, so the bounds test in Collide
		// always rejects an empty body.
		return new Body(boxes.ToArray(), min, max);
	}

	/// <summary>True when two bodies meet.</summary>
	public static bool Collide(Body a, Body b)
	{
		ArgumentNullException.ThrowIfNull(a);
		ArgumentNullException.ThrowIfNull(b);
		// The cheap bounds test comes first; the box pairs are checked only when the bounds
		// overlap.
		if (a.Max.X < b.Min.X || b.Max.X < a.Min.X || a.Max.Y < b.Min.Y || b.Max.Y < a.Min.Y || a.Max.Z < b.Min.Z || b.Max.Z < a.Min.Z)
			return false;
		foreach (BodyBox x in a.Boxes)
			foreach (BodyBox y in b.Boxes)
				if (Overlap(x, y)) return true;
		return false;
	}

	/// <summary>Every box of the body carried along an offset.</summary>
	public static Body Moved(Body body, Vector3 by)
	{
		ArgumentNullException.ThrowIfNull(body);
		BodyBox[] boxes = new BodyBox[body.Boxes.Length];
		for (int i = 0; i < boxes.Length; i++)
			boxes[i] = body.Boxes[i] with { Centre = body.Boxes[i].Centre + by };
		// Translation leaves the box axes unchanged, so shifting the bounds by the same offset
		// keeps them tight.
		return new Body(boxes, body.Min + by, body.Max + by);
	}

	/// <summary>
	/// The interval of offsets along an axis over which <paramref name="moving"/> meets <paramref name="other"/>.
	/// Candidate offsets are checked with the same overlap test used by Collide; each end is refined towards the
	/// clear offset beside it.  Null when no sampled offset meets.
	/// </summary>
	public static (float Before, float After)? BlockedAlong(Body moving, Body other, Vector3 axis)
	{
		ArgumentNullException.ThrowIfNull(moving);
		ArgumentNullException.ThrowIfNull(other);
		(float mn, float mx) = Extent(moving, axis);
		(float on, float ox) = Extent(other, axis);
		// The sweep spans every offset at which the two extents along the axis overlap: from is
		// where moving's far end just reaches other's near end, into is where moving's near end
		// just leaves other's far end.
		float from = on - mx, into = ox - mn;
		// An empty body has infinite extents, so from or into stops being finite and nothing is
		// swept.
		if (into <= from || !float.IsFinite(from) || !float.IsFinite(into))
			return null;
		// This is the bounding box of the whole sweep; if it misses other, no sampled offset can
		// meet.
		Vector3 first = Vector3.Min(moving.Min + axis * from, moving.Min + axis * into);
		Vector3 last = Vector3.Max(moving.Max + axis * from, moving.Max + axis * into);
		if (last.X < other.Min.X || other.Max.X < first.X || last.Y < other.Min.Y || other.Max.Y < first.Y || last.Z < other.Min.Z || other.Max.Z < first.Z)
			return null;

		// The extents may meet where no box does, so sample the sweep.
		int samples = (int)MathF.Min(MathF.Ceiling((into - from) / SweepStep), 4096);
		float? firstOverlap = null, lastOverlap = null;
		for (int i = 0; i <= samples; i++)
		{
			// The divisor is kept at least 1 so a span shorter than one step still samples both
			// ends without dividing by zero.
			float distance = from + (into - from) * i / Math.Max(samples, 1);
			if (Overlap(moving, axis * distance, other))
			{
				firstOverlap ??= distance;
				lastOverlap = distance;
			}
		}
		if (firstOverlap == null || lastOverlap == null)
			return null;
		float step = (into - from) / Math.Max(samples, 1);
		// Each end starts bracketed between an overlapping sample and the offset one step outside
		// it, which may lie past the sweep and so counts as clear.
		return (Refine(firstOverlap.Value - step, firstOverlap.Value, axis, moving, other),
			Refine(lastOverlap.Value + step, lastOverlap.Value, axis, moving, other));
	}

	private static float Refine(float tooFar, float tooNear, Vector3 axis, Body body, Body other)
	{
		// Bisection stops once the bracket is within half a step, or after 24 halvings, and
		// returns the clear side, so the result never overlaps.
		for (int i = 0; i < 24 && MathF.Abs(tooFar - tooNear) > SweepStep * 0.5f; i++)
		{
			float middle = (tooFar + tooNear) * 0.5f;
			if (Overlap(body, axis * middle, other)) tooNear = middle;
			else tooFar = middle;
		}
		return tooFar;
	}

	/// <summary>Whether <paramref name="body"/>, displaced by <paramref name="offset"/>, meets <paramref name="other"/>.</summary>
	private static bool Overlap(Body body, Vector3 offset, Body other)
	{
		Vector3 min = body.Min + offset, max = body.Max + offset;
		if (max.X < other.Min.X || other.Max.X < min.X ||
		    max.Y < other.Min.Y || other.Max.Y < min.Y || max.Z < other.Min.Z || other.Max.Z < min.Z)
			return false;
		foreach (BodyBox box in body.Boxes)
		{
			BodyBox moved = box with { Centre = box.Centre + offset };
			foreach (BodyBox collider in other.Boxes)
				if (Overlap(moved, collider)) return true;
		}
		return false;
	}

	private static (float Min, float Max) Extent(Body body, Vector3 axis)
	{
		float min = float.PositiveInfinity, max = float.NegativeInfinity;
		foreach (BodyBox box in body.Boxes)
		{
			float centre = Vector3.Dot(box.Centre, axis), radius = Extent(in box, axis);
			min = MathF.Min(min, centre - radius);
			max = MathF.Max(max, centre + radius);
		}
		return (min, max);
	}

	private static readonly ConditionalWeakTable<FixtureModel, JointBound[]> cachedParts = new();

	/// <summary>Every part's mesh, boxed; a mesh with no bounds is no part.</summary>
	private static JointBound[] ModelBoxes(FixtureModel model)
	{
		List<JointBound> boxed = new(model.Parts.Length);
		foreach (FixturePart part in model.Parts)
		{
			FixtureBounds bounds = FixtureBounds.Empty.Including(part.Mesh);
			if (!bounds.IsEmpty)
				boxed.Add(new JointBound(part.Joint, bounds.Centre, bounds.HalfSize));
		}
		return boxed.ToArray();
	}

	/// <summary>
	/// A box: a mesh's bounds, drawn in by Touch, carried by its node's transform.  The transform's columns are the
	/// node's axes in the box's own scales; a transform with a zero or non-finite axis or centre builds no box.
	/// </summary>
	private static BodyBox? Box(Matrix4x4 transform, Vector3 centre, Vector3 half)
	{
		// Drawing in by Touch comes before the floor so a thin part still keeps a half-size of at
		// least SweepStep; a 0.001 m half becomes 0.002 m, never zero.
		half = Vector3.Max(half - new Vector3(Touch), new Vector3(SweepStep));
		Vector3 carried = Vector3.Transform(centre, transform);
		Vector3 ax = new(transform.M11, transform.M12, transform.M13);
		Vector3 ay = new(transform.M21, transform.M22, transform.M23);
		Vector3 az = new(transform.M31, transform.M32, transform.M33);
		float mx = ax.Length(), my = ay.Length(), mz = az.Length();
		// The negated comparisons also reject NaN lengths; summing the centre's coordinates lets
		// one IsFinite check catch any infinite or NaN coordinate.
		if (!(mx > 0f) || !(my > 0f) || !(mz > 0f) || !float.IsFinite(carried.X + carried.Y + carried.Z))
			return null;
		// The axes are normalised and their lengths go into Half, so a node scaled by 2 along X
		// doubles the box's X half-size instead of skewing the projection.
		ax /= mx; ay /= my; az /= mz;
		return new BodyBox(carried, ax, ay, az, half * new Vector3(mx, my, mz));
	}

	/// <summary>How far a box reaches along an axis: its faces' own extents, their projections summed.</summary>
	private static float Extent(in BodyBox box, Vector3 axis) =>
		box.Half.X * MathF.Abs(Vector3.Dot(box.AxisX, axis)) + box.Half.Y * MathF.Abs(Vector3.Dot(box.AxisY, axis)) + box.Half.Z * MathF.Abs(Vector3.Dot(box.AxisZ, axis));

	/// <summary>Separating axis test over both boxes' face axes and their edge crosses; with no separating axis
	/// found, the boxes meet.</summary>
	private static bool Overlap(in BodyBox a, in BodyBox b)
	{
		// This is the vector between centres, not a test axis; Separated projects it onto each
		// candidate direction.
		Vector3 axis = b.Centre - a.Centre;
		Span<Vector3> php = [a.AxisX, a.AxisY, a.AxisZ, b.AxisX, b.AxisY, b.AxisZ];
		foreach (Vector3 x in php)
			if (Separated(in a, in b, axis, x))
				return false;
		foreach (Vector3 x in php[..3])
			foreach (Vector3 y in php[3..])
			{
				Vector3 across = Vector3.Cross(x, y);
				// Parallel face axes give a near-zero cross product that cannot separate anything,
				// and normalising it would blow up, so those pairs are skipped.
				if (across.LengthSquared() > 1E-12f && Separated(in a, in b, axis, Vector3.Normalize(across)))
					return false;
			}
		return true;
	}

	/// <summary>True when the boxes' projections onto the axis do not meet.</summary>
	private static bool Separated(in BodyBox a, in BodyBox b, Vector3 axis, Vector3 d) =>
		MathF.Abs(Vector3.Dot(axis, d)) > Extent(in a, d) + Extent(in b, d);

	private readonly record struct JointBound(FixtureJoint Joint, Vector3 Centre, Vector3 HalfSize);
}
