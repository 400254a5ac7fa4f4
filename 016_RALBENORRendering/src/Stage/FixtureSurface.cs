namespace RALBENOR.Rendering.Stage;

/// <summary>
/// Mesh region kinds of a fixture model, so each can be drawn differently.
/// </summary>
public enum FixtureSurface
{
    Body,
    Yoke,
    Head,
    Handle,
    LensRim,
    LensFace,
    LensCore,
    /// <summary>Colour indicator lit in the fixture's current colour.</summary>
    Indicator,
}
