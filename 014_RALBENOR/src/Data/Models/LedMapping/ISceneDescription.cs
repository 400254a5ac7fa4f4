/*
 * Names an LED mapping scene and gives its SceneTypeEnum kind.
 */
namespace RALBENOR.Data.Models.LedMapping;

public interface ISceneDescription
{
    string Name { get; }
    SceneTypeEnum SceneType { get; }
}
