using System.Numerics;

namespace RALBENOR.Rendering.Stage;

/// <summary>Everything a cue sets on a beam besides where it points and how long it burns.</summary>
public readonly record struct BeamLook(
    float HalfAngleDegrees,
    float IrisScale,
    float EdgeSoftness,
    Vector3 SplitColour,
    bool IsSplit,
    int GoboWheel,
    int GoboSlot,
    float GoboRotationDegrees,
    Vector2 GoboShake,
    float GoboBlur,
    int PrismFacets,
    float PrismRotationDegrees,
    BeamCharacter Character,
    float FieldAngleScale,
    float Brightness,
    bool GlowOnly = false)
{
    /// <summary>The softness a stage smoke fixture falls off at. Defined here so the parser and the renderer agree without the renderer reaching up into the stage layer.</summary>
    public const float PlainEdgeSoftness = 0.5f;

    private static float Lerp(float a, float b, float amount) => a + ((b - a) * amount);

    // Shortest way round a circle rather than the long way.
    private static float LerpAngle(float a, float b, float amount)
    {
        float shortest = b - a;
        // Brings the difference into -180 to 180. Example: a 350, b 10 gives a shortest turn of
        // +20, not -340.
        shortest -= 360f * MathF.Round(shortest / 360f);
        // C#'s % keeps the sign of its left operand, so a negative result is shifted up to lie in
        // 0 to 360.
        float angle = (a + (shortest * amount)) % 360f;
        return angle < 0f ? angle + 360f : angle;
    }

    /// <summary>An open, untinted, unshaped beam.</summary>
    public static BeamLook Plain(float halfAngleDegrees) => new(
        halfAngleDegrees,
        1f,
        PlainEdgeSoftness,
        Vector3.Zero,
        false,
        -1,
        -1,
        0f,
        Vector2.Zero,
        0f,
        1,
        0f,
        default,
        1f,
        1f);
}
