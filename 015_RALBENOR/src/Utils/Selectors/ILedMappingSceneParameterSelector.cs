/*
 * Picks one scene parameter state out of a sequence by its knob name.
 */
using System.Collections.Generic;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Utils.Selectors;

public interface ILedMappingSceneParameterSelector
{
    LedMappingSceneParameterState Select(IEnumerable<LedMappingSceneParameterState> sceneParameterStates, string knobName);
}
