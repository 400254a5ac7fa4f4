namespace RALBENOR.Rendering.Stage;

/// <summary>
/// Conversions between a fixture's normalised value for an axis and the travel that
/// value drives.
/// </summary>
public static class PanTiltScale
{
    /// <summary>
    ///     How far an axis swings, as signed degrees about its neutral point, from a value in
    ///     <c>[0,1]</c>.
    /// </summary>
    public static float ToDegrees(float fraction, float spanDegrees) =>
        (fraction - 0.5f) * spanDegrees;

    /// <summary>
    ///     The fraction of travel <paramref name="degrees" /> about the neutral point is —
    ///     <see cref="ToDegrees" />'s inverse, and the midpoint <c>0.5</c> where
    ///     there is no travel at all.
    /// </summary>
    public static float ToFraction(float degrees, float spanDegrees) =>
        spanDegrees == 0f ? 0.5f : degrees / spanDegrees + 0.5f;
}
