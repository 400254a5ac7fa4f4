namespace RALBENOR.Rendering.Stage.Visualiser;

/// <summary>A ray's nearest encounter with the rig: a fixture or a deck.</summary>
public readonly record struct StageHit(StageHitKind Kind, int Index, float Distance)
{
    /// <summary>
    /// The hit fixture's index into the list the scene was built from;
    /// <see langword="null"/> for a hit on anything else.
    /// </summary>
    public int? FixtureIndex => Kind == StageHitKind.Fixture ? Index : null;
}
