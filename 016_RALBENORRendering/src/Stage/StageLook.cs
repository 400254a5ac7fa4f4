/*
 * Builds the colours and tuning numbers for drawing a stage of lighting fixtures as one immutable
 * record, converting sRGB bytes to linear colour when each preset is made. Default fills every
 * positional value, and Visualiser copies it. Selection tint and grid can be changed per instance
 * with init or a with-expression.
 */
using System;
using System.Numerics;

namespace RALBENOR.Rendering.Stage;

// Observer tint and grid are instance properties here; Default and
// Visualiser leave them at the defaults.
public sealed record StageLook(
    Vector3 TrussColour,
    Vector3 YokeColour,
    Vector3 HeadColour,
    Vector3 LensRimColour,
    Vector3 LensCoreColour,
    Vector3 HandleColour,
    Vector3 BackdropColour,
    float ShadeStep,
    float HazeDensity,
    float FloorReflectance,
    float BloomStrength,
    float BloomThreshold,
    float GlowSpread,
    float LensEmissive,
    Vector3 KeyLightDirection,
    float SpotStrength,
    float ToneShoulder)
{
    public Vector3 SelectionColour { get; init; } = Linear(248, 198, 34);
    public float SelectionTint { get; init; } = 0.78f;
    public float StepSetTint { get; init; } = 0.55f;

    public bool Grid { get; init; } = false;
    public Vector3 GridColour { get; init; } = Linear(21, 39, 59);

    // sRGB to linear.
    public static Vector3 Linear(byte r, byte g, byte b)
        => new(Channel(r), Channel(g), Channel(b));

    /// <summary>
    /// Maps a byte from 0 to 255 onto linear 0 to 1, using a straight segment below the threshold
    /// and a power curve above it.
    /// </summary>
    private static float Channel(byte c)
    {
        float x = c / 255f;
        // For example, 10 gives x≈0.0392, which is below the threshold, so the result is ≈0.00304;
        // 128 gives x≈0.502, so the power branch gives ≈0.216.
        return x <= 0.04045f
            ? x / 12.92f
            : MathF.Pow((x + 0.055f) / 1.055f, 2.4f);
    }

    // Colours are linear.
    public static StageLook Default { get; } = new(
        TrussColour: Linear(37, 69, 55),
        YokeColour: Linear(70, 70, 70),
        HeadColour: Linear(37, 69, 55),
        LensRimColour: Linear(29, 71, 72),
        LensCoreColour: Linear(29, 29, 29),
        HandleColour: Linear(70, 70, 70),
        BackdropColour: Vector3.Zero,
        ShadeStep: 0.3f,
        HazeDensity: 0.78f,
        FloorReflectance: 0.16f,
        BloomStrength: 0.42f,
        BloomThreshold: 0.58f,
        GlowSpread: 3.4f,
        LensEmissive: 1.4f,
        KeyLightDirection: Vector3.Normalize(new Vector3(0.5f, 0.16f, 0.3f)),
        SpotStrength: 2.4f,
        ToneShoulder: 0.16f);

    /// <summary>
    /// The with-expression copies every value of Default, so only the haze density differs.
    /// </summary>
    public static StageLook Visualiser { get; } = Default with
    {
        HazeDensity = 0.45f,
    };
}
