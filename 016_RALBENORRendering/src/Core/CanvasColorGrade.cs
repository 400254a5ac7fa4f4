using RALBENOR.Rendering.Scenes;

namespace RALBENOR.Rendering.Core;

/// <summary>
/// Composite color grading data exposed through the scene knob system.
/// Provides per-channel control over brightness, contrast, saturation,
/// gamma, hue rotation, RGB trim, black level, and invert.
/// </summary>
/// <remarks>
/// The knob system treats each scalar member as a first-class knob.
/// The grouped object is the semantic unit for presets, saved scenes, and API transport.
/// </remarks>
public sealed class CanvasColorGrade
{
    /// <summary>
    /// Neutral brightness value (identity point).
    /// </summary>
    public const byte NeutralBrightness = 128;

    /// <summary>
    /// Neutral contrast value (identity point).
    /// </summary>
    public const byte NeutralContrast = 128;

    /// <summary>
    /// Neutral saturation value (identity point).
    /// </summary>
    public const byte NeutralSaturation = 128;

    /// <summary>
    /// Neutral gamma value (identity point).
    /// </summary>
    public const byte NeutralGamma = 128;

    /// <summary>
    /// Neutral hue value (identity point).
    /// </summary>
    public const byte NeutralHue = 0;

    /// <summary>
    /// Neutral RGB trim value for all channels (identity point).
    /// </summary>
    public const byte NeutralTrim = 255;

    /// <summary>
    /// Neutral black level value (identity point).
    /// </summary>
    public const byte NeutralBlackLevel = 0;

    /// <summary>
    /// Neutral invert value (no inversion applied).
    /// </summary>
    public const byte NeutralInvert = 0;

    /// <summary>
    /// Brightness control. Neutral (identity): <see cref="NeutralBrightness"/>.
    /// Range [0, 255].
    /// Values below neutral darken; above neutral brighten.
    /// </summary>
    [SceneKnob(DisplayName = "Brightness")]
    public byte Brightness { get; set; } = NeutralBrightness;

    /// <summary>
    /// Contrast control. Neutral (identity): <see cref="NeutralContrast"/>.
    /// Range [0, 255].
    /// Values below neutral reduce contrast; above neutral increase contrast.
    /// </summary>
    [SceneKnob(DisplayName = "Contrast")]
    public byte Contrast { get; set; } = NeutralContrast;

    /// <summary>
    /// Saturation control. Neutral (identity): <see cref="NeutralSaturation"/>.
    /// Range [0, 255].
    /// Values below neutral desaturate; above neutral saturate.
    /// </summary>
    [SceneKnob(DisplayName = "Saturation")]
    public byte Saturation { get; set; } = NeutralSaturation;

    /// <summary>
    /// Gamma control. Neutral (identity): <see cref="NeutralGamma"/>.
    /// Range [0, 255].
    /// Values below neutral reduce gamma; values above neutral increase gamma.
    /// </summary>
    [SceneKnob(DisplayName = "Gamma")]
    public byte Gamma { get; set; } = NeutralGamma;

    /// <summary>
    /// Hue rotation. Neutral (identity): <see cref="NeutralHue"/>.
    /// Range [0, 255] covers a full rotation.
    /// </summary>
    [SceneKnob(DisplayName = "Hue")]
    public byte Hue { get; set; } = NeutralHue;

    /// <summary>
    /// Red RGB trim. Neutral (identity): <see cref="NeutralTrim"/>.
    /// Range [0, 255].
    /// </summary>
    [SceneKnob(DisplayName = "Red Trim", Group = "Advanced")]
    public byte RedTrim { get; set; } = NeutralTrim;

    /// <summary>
    /// Green RGB trim. Neutral (identity): <see cref="NeutralTrim"/>.
    /// Range [0, 255].
    /// </summary>
    [SceneKnob(DisplayName = "Green Trim", Group = "Advanced")]
    public byte GreenTrim { get; set; } = NeutralTrim;

    /// <summary>
    /// Blue RGB trim. Neutral (identity): <see cref="NeutralTrim"/>.
    /// Range [0, 255].
    /// </summary>
    [SceneKnob(DisplayName = "Blue Trim", Group = "Advanced")]
    public byte BlueTrim { get; set; } = NeutralTrim;

    /// <summary>
    /// Black level control. Neutral (identity): <see cref="NeutralBlackLevel"/>.
    /// Range [0, 255].
    /// Raises the shadow floor; higher values compress dark tones toward a lifted baseline.
    /// </summary>
    [SceneKnob(DisplayName = "Black Level", Group = "Advanced")]
    public byte BlackLevel { get; set; } = NeutralBlackLevel;

    /// <summary>
    /// Invert toggle. Neutral (identity): <see cref="NeutralInvert"/>.
    /// 0 = off (normal), 255 = fully inverted.
    /// </summary>
    [SceneKnob(DisplayName = "Invert", Group = "Advanced")]
    public byte Invert { get; set; } = NeutralInvert;

    /// <summary>
    /// Returns true when every channel is at its neutral (identity) value.
    /// In this state the color grade is a passthrough and can be skipped entirely.
    /// </summary>
    public bool IsIdentity =>
        Brightness == NeutralBrightness &&
        Contrast == NeutralContrast &&
        Saturation == NeutralSaturation &&
        Gamma == NeutralGamma &&
        Hue == NeutralHue &&
        RedTrim == NeutralTrim &&
        GreenTrim == NeutralTrim &&
        BlueTrim == NeutralTrim &&
        BlackLevel == NeutralBlackLevel &&
        Invert == NeutralInvert;

    /// <summary>
    /// Resets all grading channels to their neutral (identity) values.
    /// </summary>
    public void Reset()
    {
        // Order does not matter. Each assignment is independent, and afterwards IsIdentity is
        // true.
        Brightness = NeutralBrightness;
        Contrast = NeutralContrast;
        Saturation = NeutralSaturation;
        Gamma = NeutralGamma;
        Hue = NeutralHue;
        RedTrim = NeutralTrim;
        GreenTrim = NeutralTrim;
        BlueTrim = NeutralTrim;
        BlackLevel = NeutralBlackLevel;
        Invert = NeutralInvert;
    }
}
