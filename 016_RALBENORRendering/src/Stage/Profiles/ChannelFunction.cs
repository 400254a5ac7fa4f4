using System.Collections.Immutable;
using RALBENOR.Data.Fixtures;

namespace RALBENOR.Rendering.Stage.Profiles;

/// <summary>An inclusive rate span at its two ends.</summary>
/// <param name="AtMin">The rate at the range's <see cref="FunctionRange.Min"/>.</param>
/// <param name="AtMax">The rate at its <see cref="FunctionRange.Max"/>.</param>
public readonly record struct RangeSpeed(float AtMin, float AtMax);

/// <summary>An inclusive intensity span at its two ends.</summary>
/// <param name="AtMin">The intensity at the range's <see cref="FunctionRange.Min"/>.</param>
/// <param name="AtMax">The intensity at its <see cref="FunctionRange.Max"/>.</param>
public readonly record struct RangeLevel(float AtMin, float AtMax);

/// <summary>One span of a channel's raw values and what they mean.</summary>
/// <param name="Min">The range's low end, inclusive.</param>
/// <param name="Max">Its high end, inclusive.</param>
/// <param name="Category">What its raw values mean.</param>
/// <param name="Slot">The wheel or macro slot the values select; <c>null</c> where none.</param>
/// <param name="PhysicalFrom">The unit's value at <see cref="Min"/>; <c>null</c> where physical data does not say.</param>
/// <param name="PhysicalTo">The unit's value at <see cref="Max"/>; <c>null</c> where physical data does not say.</param>
/// <param name="Speed">The rate the values command; <c>null</c> where none.</param>
/// <param name="Level">The intensity the values command; <c>null</c> where none.</param>
public sealed record FunctionRange(byte Min, byte Max, ChannelFunctionCategory Category, int? Slot,
    float? PhysicalFrom, float? PhysicalTo, RangeSpeed? Speed = null, RangeLevel? Level = null) : IDmxRange;

/// <summary>A channel together with the value ranges it defines.</summary>
/// <param name="Channel">The channel itself.</param>
/// <param name="Ranges">Its ranges.</param>
public sealed record ChannelFunction(ChannelRef Channel, ImmutableArray<FunctionRange> Ranges);
