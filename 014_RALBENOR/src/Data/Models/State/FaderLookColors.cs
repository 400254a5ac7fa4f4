namespace RALBENOR.Data.Models.State;

/// <summary>
/// The background colour triple (selected / unselected / text, as packed
/// <c>0xFFRRGGBB</c>) for one <see cref="FaderLook"/>.
/// </summary>
/// <param name="Selected">The selected background.</param>
/// <param name="Unselected">The unselected background.</param>
/// <param name="Text">The text colour.</param>
public readonly record struct FaderLookColors(
    uint Selected,
    uint Unselected,
    uint Text);

/// <summary>
/// The packed colour triples for each <see cref="FaderLook"/>.
/// </summary>
public static class FaderLookPalette
{
    /// <summary>
    /// Shared constants keep the override and disabled rows consistent with each other.
    /// </summary>
    private const uint Black = 0xFF000000;
    private const uint Grey = 0xFF8E8E8E;
    private const uint DarkGrey = 0xFF282A2C;
    private const uint OverrideHighlight = 0xFFFF9466;
    private const uint Override = 0xFFFF6B35;

    /// <summary>All compositions, indexed by <see cref="FaderLook"/> ordinal.</summary>
    public static readonly FaderLookColors[] All =
    {
        new(0xFF7DB671, 0xFF59984C, Black),
        new(0xFFE683B9, 0xFFD9629D, Black),
        new(0xFFAC99E9, 0xFF7F77D9, Black),
        new(0xFF57B5D0, 0xFF0075A2, Black),
        new(0xFFE5BE00, 0xFFCCA300, Black),
        new(0xFFFF7C81, 0xFFFF5259, Black),
        new(OverrideHighlight, Override, Black),
        new(DarkGrey, DarkGrey, Grey),
        new(Override, Override, Grey),
    };

    /// <summary>Resolves the packed colours for <paramref name="look"/>.</summary>
    public static FaderLookColors Of(FaderLook look) => All[(int)look];
}
