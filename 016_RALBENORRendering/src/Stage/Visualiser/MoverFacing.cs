namespace RALBENOR.Rendering.Stage.Visualiser;

/// <summary>
/// A side of a stand-in mover block.
/// </summary>
public enum MoverFacing
{
    /// <summary>
    /// Sides listed in clockwise order starting from Front.
    /// </summary>
    Front,
    Right,
    Back,
    Left,
}
