namespace RALBENOR.ObveZa;

/// <summary>
/// The ObveZa strobe slider (dial 7) thresholds — the client's device fact.
/// Cloud never names a value: RALBENOR sends a scene's shutter park
/// as a continuous <see cref="ShutterMode"/>, and the fixture — which decodes mode the
/// same way via its <c>NearPositionOfMode</c> — lands on its own band (the generated
/// <c>ShutterModes</c> calc channel).
/// </summary>
public static class StageShutter
{
    /// <summary><see cref="ShutterMode.Closed"/> is the dial's 0 up to this.</summary>
    public const byte ClosedMax = 31;

    /// <summary><see cref="ShutterMode.Open"/> is the dial's 32 up to this.</summary>
    public const byte OpenMax = 63;

    /// <summary>
    /// <see cref="ShutterMode.Open"/>'s mid-band — never a skipped band's bottom. 47 is
    /// where the hardware's single front-panel LED lights green; a skipped band's bottom
    /// (31) lights amber. Cloud sends the mid-band while a two-value pair is in flight, so
    /// an intermediate interpolated mode is never a <c>Closed</c> step, which looks
    /// identical to the destination (spec §3.4).
    /// </summary>
    public const byte OpenMidpoint = 47;
}
