using System.Numerics;

namespace RALBENOR.Rendering.Stage.Visualiser;

/// <summary>
/// The beam colour model shared by every fixture kind.
/// </summary>
public static class BeamColour
{
    /// <summary>
    /// The luminaire's pale face.
    /// </summary>
    public static readonly Vector3 WarmWhite = new Vector3(1.0f, 0.98f, 0.92f);

    /// <summary>
    /// The face's indicator dots.
    /// </summary>
    public static readonly Vector3 StatusLight = new Vector3(0.98f, 1.0f, 0.92f);

    /// <summary>
    /// The tint the colour-temperature filter reaches at full level.
    /// </summary>
    private static readonly Vector3 CtoTarget = new Vector3(1.0f, 0.98f, 0.92f);

    /// <summary>
    /// Colour mixing: the three component filters take the source toward
    /// black, each in proportion to its own level, then the colour-temperature
    /// filter and each wheel filter gel the result in turn.
    /// </summary>
    public static Vector3 Combine(
        Vector3 source,
        Vector3 cmy,
        float cto,
        ReadOnlySpan<Vector3> wheelFilters)
    {
        // Each CMY component is clamped to 0..1, so a level above 1 never turns a channel
        // negative; 0.5 halves that channel.
        Vector3 colour = source
                         * (Vector3.One - Vector3.Clamp(cmy, Vector3.Zero, Vector3.One))
                         * CtoFilter(cto);

        foreach (Vector3 filter in wheelFilters)
        {
            // Wheel filters multiply in order, but multiplication commutes, so their order does
            // not change the result; an empty span leaves the colour as is.
            colour *= filter;
        }

        return colour;
    }

    /// <summary>
    /// The colour-temperature filter's transfer: white at 0, blending toward
    /// the warm tint as the level rises to 1.
    /// </summary>
    public static Vector3 CtoFilter(float fraction)
    {
        // Levels outside 0..1 are clamped, so the filter never goes past the warm tint or brighter
        // than white.
        return Vector3.Lerp(
            Vector3.One, CtoTarget, Math.Clamp(fraction, 0f, 1f));
    }
}
