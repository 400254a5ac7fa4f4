namespace RALBENOR.Data.Fixtures;

/// <summary>
/// Numbers follow the order they were added in, not the grouping, so new members take the next free
/// number rather than the gap inside a group.
/// </summary>
public enum ChannelFunctionCategory
{
    Unknown = 0,

    // Shutter functions
    ShutterOpen = 1,
    ShutterClosed = 2,
    ShutterStrobe = 3,
    /// <summary>
    /// The strobe variants jump to 20–22 because 4–19 were already used by the gobo, colour, prism
    /// and frost groups below.
    /// </summary>
    ShutterStrobePulse = 20,
    ShutterStrobeRandom = 21,
    ShutterStrobeRandomPulse = 22,

    // Gobo wheel functions
    GoboStatic = 4,
    GoboRotating = 5,
    GoboShake = 6,
    GoboIndexShake = 24,
    GoboWheelSpin = 7,
    GoboWheelRandom = 23,
    GoboIndexing = 8,
    GoboSpeed = 9,
    GoboStop = 10,

    // Color wheel functions
    ColorStatic = 11,
    ColorSplit = 12,
    ColorWheelSpin = 13,
    ColorWheelIndex = 25,
    ColorWheelShake = 26,
    ColorWheelRandom = 27,
    ColorWheelStop = 28,
    ColorMacro = 29,

    // Prism functions
    PrismOff = 14,
    PrismInserted = 15,
    PrismIndexing = 16,
    PrismRotation = 17,
    PrismShake = 30,
    PrismWheelSpin = 31,
    PrismStop = 32,

    // Frost functions
    FrostOff = 18,
    FrostVariable = 19,

    // Iris functions
    IrisVariable = 33,
    IrisPulseOpen = 34,
    IrisPulseClose = 35,
    IrisStrobeRandom = 36,

    // Animation wheel functions (effect/graphics wheels)
    AnimationInsertion = 37,
    AnimationBounce = 38,
    AnimationRandom = 39,
    AnimationWheelSpin = 40,
    AnimationWheelRotation = 41,
    AnimationWheelShake = 42,
    AnimationStop = 43,
    AnimationShake = 44,

    // Effect / Macro function
    EffectPreset = 45
}
