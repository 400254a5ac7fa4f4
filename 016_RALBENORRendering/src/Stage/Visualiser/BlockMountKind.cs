namespace RALBENOR.Rendering.Stage.Visualiser;

/// <summary>
/// How a stand-in block sits on the stage.
/// </summary>
public enum BlockMountKind
{
    /// <summary>
    /// Free and FreeStanding are separate members; keep their stored values apart.
    /// </summary>
    Floor,
    Truss,
    Deck,
    Free,
    
    /// <summary>Free-standing block.</summary>
    FreeStanding,
}
