using RALBENOR.GDTF.Models.AttributeDefinitions;
using RALBENOR.GDTF.Models.DmxModes;
using RALBENOR.GDTF.Models.Geometries;
using RALBENOR.GDTF.Models.Wheels;
using RALBENOR.GDTF.Values;

namespace RALBENOR.GDTF.Models;

/// <summary>
/// Represents a complete GDTF fixture type definition.
/// A fixture type defines what a physical lighting fixture can do.
/// </summary>
public sealed record FixtureType
{
    /// <summary>Name/identifier of the fixture type.</summary>
    public required string Name { get; init; }

    /// <summary>Short name of the fixture type.</summary>
    public required string ShortName { get; init; }

    /// <summary>Long/display name of the fixture type.</summary>
    public required string LongName { get; init; }

    /// <summary>Manufacturer of the fixture.</summary>
    public required string Manufacturer { get; init; }

    /// <summary>Description of the fixture.</summary>
    public string? Description { get; init; }

    /// <summary>GUID identifying this fixture type.</summary>
    public required string FixtureTypeId { get; init; }

    /// <summary>Thumbnail image file reference.</summary>
    public string? Thumbnail { get; init; }

    /// <summary>Reference to another fixture type (for clones).</summary>
    public string? RefFT { get; init; }

    /// <summary>Whether this fixture can have child fixtures (e.g., line arrays).</summary>
    public bool CanHaveChildren { get; init; }

    /// <summary>GDTF specification version.</summary>
    public required GdtfVersion Version { get; init; }

    /// <summary>All attributes defined for this fixture.</summary>
    public AttributeDefinitions.AttributeDefinitions AttributeDefinitions { get; init; }
        = global::RALBENOR.GDTF.Models.AttributeDefinitions.AttributeDefinitions.Empty;

    /// <summary>Wheels (color, gobo, prism, etc.) defined for this fixture.</summary>
    public IReadOnlyList<Wheel> Wheels { get; init; } = [];

    /// <summary>Physical geometry (body, head, yokes, beams, etc.).</summary>
    public IReadOnlyList<Geometry> Geometries { get; init; } = [];

    /// <summary>3D model definitions used by geometries.</summary>
    public IReadOnlyList<Geometries.Model> Models { get; init; } = [];

    /// <summary>DMX modes (channel profiles) of this fixture.</summary>
    public IReadOnlyList<DmxMode> DmxModes { get; init; } = [];

    /// <summary>Revision history of this fixture type.</summary>
    public IReadOnlyList<Revision> Revisions { get; init; } = [];

    /// <summary>Gets a DMX mode by name.</summary>
    public DmxMode? GetMode(string name) =>
        DmxModes.FirstOrDefault(m => m.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Gets a wheel by name.</summary>
    public Wheel? GetWheel(string name) =>
        Wheels.FirstOrDefault(w => w.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Gets an attribute by name.</summary>
    public GdtfAttribute? GetAttribute(string name) =>
        AttributeDefinitions.GetAttribute(name);

    /// <summary>Full display name (Manufacturer + Name).</summary>
    public string FullName => $"{Manufacturer} {Name}";
}

/// <summary>
/// Revision entry in the fixture type history.
/// </summary>
public sealed record Revision
{
    /// <summary>Description of what changed.</summary>
    public string? Text { get; init; }

    /// <summary>Date of the revision.</summary>
    public DateOnly? Date { get; init; }

    /// <summary>User ID of the modifier.</summary>
    public string? UserId { get; init; }

    /// <summary>Name of the person who made the revision.</summary>
    public string? ModifiedBy { get; init; }
}
