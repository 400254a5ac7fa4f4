using CommunityToolkit.Diagnostics;
using RALBENOR.Data.Models.LedMapping;

namespace RALBENOR.Avalonia.Models.LedMapping;

/// <summary>
/// A named variation of an existing scene.
/// Name identifies the variation; SceneType is the scene it is based on (BaseScene).
/// </summary>
public sealed class SceneVariation : ISceneDescription
{
    /// <summary>
    /// BaseScene may be any enum value; only the name is checked, and it must be neither null nor
    /// empty.
    /// </summary>
    public SceneVariation(SceneTypeEnum baseScene, string variationName)
    {
        Guard.IsNotNullOrEmpty(variationName);
        BaseScene = baseScene;
        Name = variationName;
    }

    /// <summary>The scene type this variation is based on.</summary>
    public SceneTypeEnum BaseScene { get; }

    /// <summary>The variation's name.</summary>
    public string Name { get; }

    /// <summary>
    /// A variation reports its base scene as its type, so it is handled like the scene it varies.
    /// </summary>
    public SceneTypeEnum SceneType => BaseScene;
}
