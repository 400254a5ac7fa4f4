namespace RALBENOR.Rendering.Stage.Visualiser;

/// <summary>
/// What a block stands on: the kind of support, the index of that support,
/// the offset along it, and whether the block stands rather than hangs.
/// </summary>
public readonly record struct BlockMount(
    BlockMountKind Kind,
    int Index = -1,
    float Offset = 0f,
    bool Standing = false)
{
    /// <summary>
    /// Index -1 means no support is referenced; the floor has no index.
    /// </summary>
    public static BlockMount Floor { get; } = new(BlockMountKind.Floor);
}
