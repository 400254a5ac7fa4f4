/*
 * Plain holders for scene variations and for video scenes. A scene variation has a scene type
 * number, a name and named byte parameters. A video scene has a name and a file path. Strings and
 * arrays default to empty rather than null.
 */
namespace RALBENOR.Data.Models.Store;

public sealed class SceneVariationParameterStore
{
    public string Name { get; set; } = string.Empty;
    public byte Value { get; set; }
}

public sealed class SceneVariationStore
{
    public int SceneType { get; set; }
    public string VariationName { get; set; } = string.Empty;
    public SceneVariationParameterStore[] Parameters { get; set; } = Array.Empty<SceneVariationParameterStore>();
}

public sealed class VideoSceneDescriptionStore
{
    public string Name { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
}
