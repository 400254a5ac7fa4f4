namespace RALBENOR.Data.Palettes;

/// <summary>Which section of <see cref="PaletteSummaryFormatter"/> a <see cref="PaletteValue"/>
/// belongs to.</summary>
public enum PaletteSummaryKind
{
    /// <summary>
    /// Pan and Tilt get separate sections, unlike AttributeCategory, which lumps them into
    /// Position.
    /// </summary>
    Intensity,
    Pan,
    Tilt,
    Gobo,
    Beam,
    Colour,
    Spot,
}
