namespace RALBENOR.Data.Enums;

/// <summary>
/// Provides extension methods for <see cref="AttributeKind"/> <see langword="enum"/>
/// values used by fixture schemas.
/// </summary>
public static class AttributeKindExtensions
{
    #region Kind to category

    /// <summary>
    /// Maps an <see cref="AttributeKind"/> to its semantic family for collapsing
    /// fine/coarse variants into a single role.
    /// </summary>
    /// <param name="kind">The attribute kind to map.</param>
    /// <returns>The corresponding <see cref="AttributeFamily"/>.</returns>
    public static AttributeFamily ToFamily(this AttributeKind kind)
    {
        // Colour components collapse into one family here, while ToCategory below sorts Strobe and
        // Speed differently.
        return kind switch
        {
            AttributeKind.Intensity or AttributeKind.VirtualDimmer => AttributeFamily.Intensity,

            AttributeKind.Red
            or AttributeKind.Green
            or AttributeKind.Blue
            or AttributeKind.White
            or AttributeKind.Amber
            or AttributeKind.Cyan
            or AttributeKind.Magenta
            or AttributeKind.Yellow
            or AttributeKind.UltraViolet
            or AttributeKind.Lime
            or AttributeKind.Mint
            or AttributeKind.WarmWhite
            or AttributeKind.ColorCorrection
            or AttributeKind.Color => AttributeFamily.Color,

            AttributeKind.Pan
            or AttributeKind.Tilt => AttributeFamily.Position,

            AttributeKind.Strobe => AttributeFamily.Strobe,
            _ => AttributeFamily.Other,
        };
    }

    /// <summary>
    /// Maps an <see cref="AttributeKind"/> to its canonical
    /// <see cref="RALBENOR.Data.Fixtures.AttributeCategory"/>.
    /// </summary>
    /// <param name="kind">The attribute kind to map.</param>
    /// <returns>The corresponding <see cref="RALBENOR.Data.Fixtures.AttributeCategory"/>.</returns>
    public static Fixtures.AttributeCategory ToCategory(this AttributeKind kind)
    {
        return kind switch
        {
            AttributeKind.Intensity
            or AttributeKind.Strobe
            or AttributeKind.VirtualDimmer => Fixtures.AttributeCategory.Intensity,

            AttributeKind.Pan
            or AttributeKind.Tilt
            or AttributeKind.Speed => Fixtures.AttributeCategory.Position,

            AttributeKind.Red
            or AttributeKind.Green
            or AttributeKind.Blue
            or AttributeKind.White
            or AttributeKind.Amber
            or AttributeKind.Cyan
            or AttributeKind.Magenta
            or AttributeKind.Yellow
            or AttributeKind.UltraViolet
            or AttributeKind.Lime
            or AttributeKind.Mint
            or AttributeKind.WarmWhite
            or AttributeKind.ColorCorrection
            or AttributeKind.Color => Fixtures.AttributeCategory.Colour,

            AttributeKind.Gobo
            or AttributeKind.Prism
            or AttributeKind.GoboEffect => Fixtures.AttributeCategory.Gobo,

            AttributeKind.Iris
            or AttributeKind.Zoom
            or AttributeKind.Focus
            or AttributeKind.Frost
            or AttributeKind.Framing
            or AttributeKind.BeamOther => Fixtures.AttributeCategory.Beam,

            _ => Fixtures.AttributeCategory.Unknown,
        };
    }

    #endregion
}
