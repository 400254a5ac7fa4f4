namespace RALBENOR.GDTF.Models.Geometries
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Node in a fixture's geometry tree. Mirrors spec 1.2 §10.4
    /// plus the <c>General</c> and <c>Beam</c> subtypes from §10.5.
    /// </summary>
    /// <remarks>
    /// Sealed, recursive. <see cref="ReferencedGeometry"/> is resolved by the
    /// parser (NOT the validator) when materialising a streamed XPath walk into
    /// this model — see <see cref="Validation.TemplateGeometryResolver"/> for
    /// the validator's parallel resolver.
    /// </remarks>
    public sealed record Geometry
    {
        /// <summary>Geometry type plus children — see <see cref="GeometryTypes"/>.</summary>
        public required string Type { get; init; }

        /// <summary>Identifier referenced by <c>DMXChannel/@PhysicalFrom</c>.</summary>
        public required string Name { get; init; }

        /// <summary>Optional reference to another geometry's <see cref="Name"/> for multi-instance mapping.</summary>
        public string? ReferencedGeometry { get; init; }

        /// <summary>Beam-specific params, valid only when <see cref="Type"/> is <c>Beam</c>.</summary>
        public BeamProperties? Beam { get; init; }

        /// <summary>Child geometries, in document order. Always non-null.</summary>
        public IReadOnlyList<Geometry> Children { get; init; } = Array.Empty<Geometry>();
    }

    /// <summary>
    /// Beam-only params from spec 1.2 §10.5.2. All fields optional.
    /// </summary>
    public sealed record BeamProperties
    {
        /// <summary><c>BeamType</c> attribute — values <c>Wash</c>/<c>Spot</c>/<c>None</c>.</summary>
        public string? BeamType { get; init; }

        /// <summary>Full angle in degrees. Equivalent to ANSI/IESNA LM-79 §8.15.</summary>
        public float? BeamAngle { get; init; }

        /// <summary>Field angle in degrees. Equivalent to ANSI/IESNA LM-79 §8.14.</summary>
        public float? FieldAngle { get; init; }

        /// <summary>Luminous flux of the source, in lumens. Not valid for multi-instance geometries.</summary>
        public float? LuminousFlux { get; init; }

        /// <summary>Bulb type — see spec §10.5.2 for legal enumerations.</summary>
        public string? LampType { get; init; }
    }

    /// <summary>
    /// 3D model reference for a geometry node (spec 1.2 §14.4).
    /// </summary>
    public sealed record Model
    {
        /// <summary>Model identifier, to be referenced by some geometry.</summary>
        public required string Name { get; init; }

        /// <summary>X scale factor relative to mesh resource.</summary>
        public float Length { get; init; }

        /// <summary>Y scale factor.</summary>
        public float Width { get; init; }

        /// <summary>Z scale factor.</summary>
        public float Height { get; init; }
    }
}
