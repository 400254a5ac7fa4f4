using System.Numerics;

namespace RALBENOR.Rendering.Stage.Visualiser;

// Where a placed fixture is shown on the stage, with Width its footprint across the table.
public readonly record struct ShownPlace(Vector3 Point, float Width);
