/*
 * Immutable record with value equality carrying a pixel ordering, a fader size and a name that
 * defaults to empty.
 */
using RALBENOR.Data.Enums;

namespace RALBENOR.Data.Models.State;

public sealed record AddStripDialogParametersState
{
    public PixelOrderingType PixelOrdering { get; init; }

    public FaderSize FaderSize { get; init; }

    public string Name { get; init; } = string.Empty;
}
