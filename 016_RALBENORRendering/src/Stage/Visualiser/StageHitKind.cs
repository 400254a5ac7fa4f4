namespace RALBENOR.Rendering.Stage.Visualiser;

/// <summary>
/// What a stage pick ray hit.
/// </summary>
public enum StageHitKind
{
    Fixture,
    Truss,
    Deck,
    /// <summary>The floor grid plane.</summary>
    Floor,
}
