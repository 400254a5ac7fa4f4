using System.Numerics;

using RALBENOR.Data.Models.State.Visualiser;

namespace RALBENOR.Rendering.Stage.Visualiser;

/// <summary>
/// Where one fixture landed on the rig. It is what one truss block hands down to the fixtures on
/// it: where on the bar they hang, how the block is rotated, how it is mounted, its tilt, its
/// clamp turn and, when measured, its length.
/// </summary>
public readonly record struct FixtureSpot(Vector3 Position, float RotationDegrees, BlockMount Mount, float TiltDegrees = 0f, ClampTurn? Clamp = null, float? LengthMetres = null);
