using RALBENOR.Data.Fixtures;

namespace RALBENOR.Data.Services;

/// <summary>
/// Why one member of the selection did not take a palette value, as listed in the apply report.
/// </summary>
public enum PaletteSkipReason
{
    /// <summary>
    /// The palette stores nothing for this attribute.
    /// </summary>
    NotInPalette,
    /// <summary>
    /// The fixture has no such attribute.
    /// </summary>
    NoSuchAttribute,
    /// <summary>
    /// The fixture is not on stage.
    /// </summary>
    NotOnStage,
}

// How a palette that stores predominantly Position values lands on the selection.
// What the stored indices mean on a moving head cannot be generalised - an absent fixture is refused outright
public enum PalettePositionAs
{
    /// <summary>
    /// Each fixture takes its own stored position.
    /// </summary>
    EachFixture,
    /// <summary>
    /// All members are aimed at one spot.
    /// </summary>
    Spot,
}

public enum PaletteTileState
{
    /// <summary>
    /// Drawn plainly; this is the answer for palettes the service never applied.
    /// </summary>
    Normal,

    // Last to apply, selection still agrees
    Lit,

    // Last to apply, selection has since changed
    Partial,

    // Markings exist but nothing on the stage carries the palette
    Greyed,
}
