using RALBENOR.Data.ViewModels;
using RALBENOR.ViewModels.Controls.LedMapping;

namespace RALBENOR.ViewModels;

/// <summary>
/// The scene shown on the LED mapping canvas: the RHI scene's name, the variation's name when a
/// variation is shown, and the knobs of its parameters.
/// </summary>
public sealed record RhiSceneDescription(
    string SceneName,
    string? VariationName,
    IReadOnlyList<SelectableItem<SceneKnobViewModel>> Parameters);
