using System;

namespace RALBENOR.Rendering.Scenes;

/// <summary>
/// Marks a public scene property as a runtime-tunable parameter, discoverable by
/// <see cref="SceneKnobReflector"/>. The attribute carries metadata a consumer
/// can use to render an editing UI without per-scene code:
/// suggested min/max, a display name that differs from the property name, and a
/// group label so related properties can be displayed together.
///
/// Setting <see cref="Min"/> or <see cref="Max"/> to <see cref="double.NaN"/>
/// (the property-bag default) is the same as omitting them: the consumer falls back
/// to type-derived defaults.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
public sealed class SceneKnobAttribute : Attribute
{
    /// <summary>
    /// NaN means the property was not given a value. A real bound of NaN cannot be expressed.
    /// </summary>
    public double Min { get; init; } = double.NaN;
    public double Max { get; init; } = double.NaN;
    public string? DisplayName { get; init; }
    public string? Group { get; init; }
    /// <summary>
    /// SnapOnMorph is only copied onto the knob here; nothing in the code shown here reads it.
    /// </summary>
    public bool SnapOnMorph { get; init; } = false;
}
