/*
 * Holds one scene's kept parameters within a canvas, where it is found by matching Name against
 * the scene's name.
 */
using System;
using RALBENOR.Data.Models.LedMapping;
using System.Collections.Immutable;
using static RALBENOR.Utils.Utils;
namespace RALBENOR.Data.Models.State;
public sealed record CanvasContentState
{
    public string Name { get; init; }
    public SceneTypeEnum SceneType { get; init; }
    public ImmutableListWithValueSemantics<LedMappingSceneParameterState> Parameters { get; init; }

    /// <summary>
    /// Starts with an empty name and an empty list, never null.
    /// </summary>
    public CanvasContentState()
    {
        Name = String.Empty;
        Parameters = new ImmutableListWithValueSemantics<LedMappingSceneParameterState>();
    }
}
