namespace RALBENOR.Data.Models.State.Visualiser;

/// <summary>
/// A ground plane the stage rests on. Centre is its placed centre and
/// RotationDegrees its rotation; Size is the footprint. Locked marks the
/// floor as not movable.
/// </summary>
public sealed record StageFloor(
    System.Guid Id,
    System.Numerics.Vector2 Centre,
    System.Numerics.Vector2 Size,
    float RotationDegrees,
    bool Locked = false);
