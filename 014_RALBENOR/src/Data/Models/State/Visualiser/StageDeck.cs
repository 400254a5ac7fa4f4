namespace RALBENOR.Data.Models.State.Visualiser;

/// <summary>
/// A deck box for the stage. Centre is its placed centre and RotationDegrees
/// its rotation. Size is the deck footprint; Height is its vertical thickness.
/// Skirted and Locked are flags for how the deck is shown and edited.
/// </summary>
public sealed record StageDeck(
    System.Guid Id,
    System.Numerics.Vector2 Centre,
    System.Numerics.Vector2 Size,
    float RotationDegrees,
    float Height,
    bool Skirted = true,
    bool Locked = false);
