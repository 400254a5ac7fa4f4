using System;
using System.Collections.Immutable;
using RALBENOR.Data.Enums;

namespace RALBENOR.Mutations;

/// <summary>
/// One attribute change as a review row: the program, the fixture and the attribute with its
/// `AttributeFamily`, the before/after readings, and optional review labels.
/// </summary>
public sealed record AttributeChange(
    Guid ProgramId,
    string? ProgramName,
    Guid FixtureId,
    string FixtureName,
    AttributeKey Key,
    string AttributeName,
    AttributeFamily Family,
    string? Before,
    string? After,
    ReviewLabels? Labels = null);
