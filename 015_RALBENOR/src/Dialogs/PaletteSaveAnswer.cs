using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Services;

namespace RALBENOR.Dialogs;

/// <summary>
/// Represents the result from the dialog to save palette.
/// </summary>
/// <param name="Name">The name of the palette.</param>
/// <param name="Families">The fixture families that the palette to get values from.</param>
/// <param name="PositionAs">Whether to use profile offsets.</param>
public sealed record PaletteSaveAnswer(string Name, IReadOnlyCollection<AttributeCategory> Families, PalettePositionAs PositionAs = default);
