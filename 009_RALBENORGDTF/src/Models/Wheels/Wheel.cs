using RALBENOR.GDTF.Values;

namespace RALBENOR.GDTF.Models.Wheels;

/// <summary>
/// Represents a wheel in a GDTF fixture (color wheel, gobo wheel, prism wheel, etc.).
/// </summary>
public sealed record Wheel
{
    /// <summary>Name of the wheel (e.g., "Color1", "Gobo1", "Prism1").</summary>
    public required string Name { get; init; }

    /// <summary>Slots (filter positions) in this wheel.</summary>
    public IReadOnlyList<WheelSlot> Slots { get; init; } = [];

    /// <summary>Gets a slot by index.</summary>
    public WheelSlot? GetSlot(int index) =>
        index >= 0 && index < Slots.Count ? Slots[index] : null;

    /// <summary>Gets a slot by name.</summary>
    public WheelSlot? GetSlot(string name) =>
        Slots.FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Represents a single slot (filter position) in a wheel.
/// </summary>
public sealed record WheelSlot
{
    /// <summary>Name of the slot (e.g., "Red", "Blue", "Open").</summary>
    public required string Name { get; init; }

    /// <summary>Perceived color of the filter (used with color wheels when no media file).</summary>
    public ColorCie? Color { get; init; }

    /// <summary>File reference for a gobo/filter image (used with gobo wheels).</summary>
    public string? MediaFileName { get; init; }

    /// <summary>Filter type identifier.</summary>
    public string? Filter { get; init; }

    /// <summary>Animation system for rotating gobos.</summary>
    public AnimationSystem? AnimationSystem { get; init; }

    /// <summary>Prism facets for prism wheels.</summary>
    public IReadOnlyList<PrismFacet>? PrismFacets { get; init; }

    /// <summary>Whether this slot uses a media file reference (gobo/image).</summary>
    public bool HasImage => !string.IsNullOrEmpty(MediaFileName);

    /// <summary>Whether this is an "Open" (no filter) slot.</summary>
    public bool IsOpen => Name.Equals("Open", StringComparison.OrdinalIgnoreCase);
}
