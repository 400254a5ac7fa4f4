/*
 * Describes a built-in scene from a localized value: its translation becomes the display name and
 * its initial value the scene type.
 */
using CommunityToolkit.Diagnostics;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.LedMapping;

namespace RALBENOR.Avalonia.Models.LedMapping;

public sealed class DefaultSceneDescription : ISceneDescription
{
    public DefaultSceneDescription(LocalizedValue<SceneTypeEnum> scene)
    {
        Guard.IsNotNull(scene);
        Name = scene.Translation;
        SceneType = scene.InitialValue;
    }

    public string Name { get; }
    public SceneTypeEnum SceneType { get; }
}
