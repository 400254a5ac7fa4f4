/*
 * Builds a LedMappingSceneState snapshot from an RHI scene source, copying the scene name,
 * selection flag, LED square size and grid size, plus one parameter entry per knob that
 * SceneKnobReflector enumerates on the scene.
 */
using System.Collections.Immutable;
using System.Linq;
using RALBENOR.Rendering.Sources.Rhi;
using RALBENOR.Data.Models.State;
using RALBENOR.Rendering.Scenes;

namespace RALBENOR.Utils.Converters;

/// <inheritdoc cref="ILedMappingSceneStateConverter" />
public sealed class LedMappingSceneStateConverter : ILedMappingSceneStateConverter
{
  public LedMappingSceneState ConvertFromRhiSceneSource(RhiSceneContentSource contentSource, bool selected, double ledSquareSize, uint resolutionHorizontal, uint resolutionVertical)
  {
    CommunityToolkit.Diagnostics.Guard.IsNotNull(contentSource, nameof(contentSource));

    // Each knob becomes a name/value pair stamped with FormatVersion 2, kept in enumeration order.
    Data.ImmutableListWithValueSemantics<LedMappingSceneParameterState> parameters
      = Utils.WithValueSemantics(SceneKnobReflector.Enumerate(contentSource.Scene)
      .Select(x => new LedMappingSceneParameterState
      {
        Name = x.Name,
        Value = x.Value,
        FormatVersion = 2
      })
      .ToImmutableList());

    // Horizontal resolution maps to GridColumns and vertical to GridRows.
    return new()
    {
      Name = contentSource.Scene.Name,
      IsSelected = selected,
      Parameters = parameters,
      LedSquareSize = ledSquareSize,
      GridColumns = resolutionHorizontal,
      GridRows = resolutionVertical
    };
  }
}
