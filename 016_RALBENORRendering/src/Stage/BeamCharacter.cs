namespace RALBENOR.Rendering.Stage;

/// <summary>
/// Beam characteristics shared by spots, washes and pars.
/// </summary>
public enum BeamCharacter
{
    /// <summary>
    /// Beam character for rendering; FixtureKind classifies the fixture separately.
    /// </summary>
    Spot,
    Wash,
    Par,
    Beam,
    Cone,
    Hard,
    Soft,
}
