namespace RALBENOR.Rendering.Stage;

/// <summary>
/// How a set piece is built up, one model per kind.
/// </summary>
public sealed record BlockModels(TrussModel Truss, DeckModel Deck, FloorModel Floor)
{
    /// <summary>What a stage is built up from when none of its own has been loaded.</summary>
    public static BlockModels BuiltIn { get; } = new(TrussModel.BuiltIn, DeckModel.BuiltIn, FloorModel.BuiltIn);
}
