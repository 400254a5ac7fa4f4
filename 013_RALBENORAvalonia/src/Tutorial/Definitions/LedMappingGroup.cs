/*
 * String keys naming the tutorial groups of the LED mapping page, each prefixed with "tutorial-".
 */
namespace RALBENOR.Avalonia.Tutorial.Definitions;

public static class LedMappingGroup
{
    public const string CanvasSettings = "tutorial-canvas-settings";
    public const string GridSettings = "tutorial-grid-settings";
    public const string SceneSelection = "tutorial-scene-selection";
    public const string SceneParameters = "tutorial-scene-parameters";
}
