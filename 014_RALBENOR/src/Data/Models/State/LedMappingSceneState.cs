namespace RALBENOR.Data.Models.State;

/// <summary>
/// One LED mapping scene as the page keeps it: its name, whether it is the selected scene, its
/// parameter values and its grid (square size, columns, rows). The defaults match
/// <see cref="Store.LedMappingSceneStore"/>: a 4 by 4 grid of 20-unit squares.
/// </summary>
public sealed record LedMappingSceneState
{
    public string Name { get; init; } = string.Empty;
    public bool IsSelected { get; init; }
    public ImmutableListWithValueSemantics<LedMappingSceneParameterState> Parameters { get; init; } = [];
    public double LedSquareSize { get; init; } = 20.0;
    public uint GridColumns { get; init; } = 4;
    public uint GridRows { get; init; } = 4;
}
