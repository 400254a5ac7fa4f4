/*
 * Describes which beam-shaping features a fixture profile offers; a null entry or an empty wheel
 * array means that feature is absent.
 */
using System.Collections.Immutable;
using RALBENOR.Rendering.Stage.Profiles;

namespace RALBENOR.Rendering.Stage.Profiles;

public sealed record BeamCapabilities(
    ZoomCapability? Zoom,
    ChannelFunction? Iris,
    ChannelFunction? Focus,
    ChannelFunction? Frost,
    ImmutableArray<WheelCapability> ColourWheels,
    ImmutableArray<WheelCapability> GoboWheels,
    WheelCapability? Prism,
    ChannelRef? Cto)
{
    /// <summary>
    /// A single shared instance with every feature absent, usable as the default for fixtures
    /// without beam controls.
    /// </summary>
    public static BeamCapabilities None { get; } = new(
        Zoom: null,
        Iris: null,
        Focus: null,
        Frost: null,
        ColourWheels: ImmutableArray<WheelCapability>.Empty,
        GoboWheels: ImmutableArray<WheelCapability>.Empty,
        Prism: null,
        Cto: null);
}
