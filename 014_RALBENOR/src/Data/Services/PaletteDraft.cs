using System.Collections.Generic;
using RALBENOR.Data.Fixtures;

namespace RALBENOR.Data.Services;

/// <summary>
/// One row of a palette draft: an <see cref="AttributeCategory"/> with its tick state.
/// </summary>
public readonly record struct PaletteDraftFamily(AttributeCategory Family, bool Ticked);

/// <summary>
/// The transient draft behind creating or refining a palette: the category list for the
/// selected fixtures, each carrying a boolean tick, and whether the draft can be saved.
/// </summary>
public sealed record PaletteDraft(IReadOnlyList<PaletteDraftFamily> Families, bool CanSaveSpot = false);
