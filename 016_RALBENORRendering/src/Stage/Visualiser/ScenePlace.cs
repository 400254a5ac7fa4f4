using System.Numerics;

namespace RALBENOR.Rendering.Stage.Visualiser;

/// <summary>Where a fixture rests against the scene beneath it.</summary>
/// <param name="Point">The fixture's point, world space.</param>
/// <param name="Standing">Whether the fixture stands. A floor stand rests on its feet, a hung fixture on its body.</param>
/// <param name="IsPlaced">Whether the fixture is on some block already.</param>
public readonly record struct ScenePlace(Vector3 Point, bool Standing, bool IsPlaced);
