using System.Collections.Generic;
using RALBENOR.Data;

namespace RALBENOR.Avalonia.ViewModels.Controls.LedMapping;

/// <summary>
/// The scene a canvas renders, as the LED-mapping page and editor describe it: the render
/// scene's name, the variation chosen of it (null for the base scene), and the LED points the
/// scene is drawn over, relative to the canvas.
/// </summary>
public sealed record RhiSceneDescription(string SceneName, string? VariationName, IReadOnlyList<PointRelativePosition> ScenePoints);
