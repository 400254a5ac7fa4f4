namespace RALBENOR.ViewModels;

/// <summary>
/// The channel-chip letter set of one preset (INTENSITY/POSITION/COLOUR/
/// GOBO/BEAM); null = that family renders no chip.
/// </summary>
public sealed record PaletteChips(
    string? Intensity,
    string? Position,
    string? Colour,
    string? Gobo,
    string? Beam)
{
    /// <summary>
    /// This is a shared instance for presets that show no channel chips. Record equality lets
    /// callers compare against it by value.
    /// </summary>
    public static readonly PaletteChips None = new(null, null, null, null, null);
}
