namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>
/// A schema-provided selectable value for a single DinPixie V2 setting.
/// </summary>
public sealed record DinPixieListItem(int Value, string Key, string Name)
{
    /// <summary>
    /// Byte count for this item.
    /// </summary>
    public int? Bytes { get; init; }

    /// <summary>
    /// First byte covered by this item's properties.
    /// </summary>
    public ushort? BytesFrom { get; init; }

    /// <summary>
    /// Colour count for colour-block items.
    /// </summary>
    public int? Colours { get; init; }
}
