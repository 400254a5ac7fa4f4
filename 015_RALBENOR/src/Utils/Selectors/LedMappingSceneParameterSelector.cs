/*
 * Finds the scene parameter state whose Name matches a knob name, and throws when either argument
 * is null.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Utils.Selectors;

/// <summary>
/// Implementation of selector for <see cref="LedMappingSceneParameterState"/>
/// </summary>
public sealed class LedMappingSceneParameterSelector : ILedMappingSceneParameterSelector
{
    /// <inheritdoc />
    public LedMappingSceneParameterState? Select(IEnumerable<LedMappingSceneParameterState> sceneParameterStates, string knobName)
    {
        Guard.IsNotNull(sceneParameterStates);
        Guard.IsNotNull(knobName);

        // The comparison is ordinal and case-sensitive. When names repeat the first match wins,
        // and null is returned when nothing matches.
        return sceneParameterStates.FirstOrDefault(state => string.CompareOrdinal(state.Name, knobName) == 0);
    }
}
