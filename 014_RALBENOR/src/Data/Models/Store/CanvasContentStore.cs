/*
 * Converts canvas content between its state form and a mutable storage form. Its parameters are
 * converted one by one through LedMappingSceneParameterStore, in both directions.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Utils;
using RALBENOR.Utils;

namespace RALBENOR.Data.Models.Store;

public sealed class CanvasContentStore
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// -1 marks a scene type that was never stored. ToState then derives the type from Name instead
    /// of casting this number.
    /// </summary>
    public int SceneType { get; set; } = -1;
    public LedMappingSceneParameterStore[] Parameters { get; set; } = Array.Empty<LedMappingSceneParameterStore>();

    public static CanvasContentStore FromState(CanvasContentState state) =>
 new()
 {
     Name = state.Name,
     SceneType = (int)state.SceneType,
     Parameters = state.Parameters.Select(LedMappingSceneParameterStore.FromState).ToArray()
 };

    public CanvasContentState ToState() =>
        new()
        {
            Name = this.Name,
            SceneType = this.SceneType >= 0
                ? (SceneTypeEnum)this.SceneType
                : SceneTypeResolver.ResolveOrDefault(this.Name, SceneTypeEnum.ColorfulVoronoi),
            Parameters = this.Parameters
                .Select(static p => p.ToState())
                .ToImmutableList()
                .WithValueSemantics()
        };


}
