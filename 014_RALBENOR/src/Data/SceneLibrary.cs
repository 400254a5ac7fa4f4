using RALBENOR.Data.Models.Store;

namespace RALBENOR.Data;

/// <summary>
/// Top-level container for a user's Scene library: the collection of <see cref="SceneVariationStore"/>
/// entries.
/// </summary>
public class SceneLibrary
{
    /// <summary>
    /// All authored scene-variation entries.
    /// </summary>
    public SceneVariationStore[] SceneVariations { get; set; } = [];
}
