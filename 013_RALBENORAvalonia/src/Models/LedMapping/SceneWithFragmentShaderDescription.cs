/*
 * Describes a scene by type, display name and fragment shader string, storing the three
 * constructor arguments unchanged and unchecked.
 */
using RALBENOR.Data.Models.LedMapping;

namespace RALBENOR.Avalonia.Models.LedMapping;

public sealed class SceneWithFragmentShaderDescription : ISceneDescription
{
    public SceneWithFragmentShaderDescription(SceneTypeEnum sceneType, string name, string fragmentShader)
    {
        Name = name;
        FragmentShader = fragmentShader;
        SceneType = sceneType;
    }

    public string Name { get; }
    public string FragmentShader { get; }
    public SceneTypeEnum SceneType { get; }
}
