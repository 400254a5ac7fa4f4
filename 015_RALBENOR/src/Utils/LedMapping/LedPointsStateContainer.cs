/*
 * Captures a state for each point once, at construction, through the assistant, and ApplyState
 * later hands every given point to the assistant to be restored from those captured states.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using CommunityToolkit.Diagnostics;
using RALBENOR.Avalonia.Utils.LedMapping;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Utils.LedMapping
{
    public sealed class LedPointsStateContainer : ILedPointsStateContainer
    {
        private readonly LedPointState[] _initialStates;
        private readonly ILedMappingAssistant _ledMappingAssistant;

        public LedPointsStateContainer(IEnumerable<ILedPoint> points, ILedMappingAssistant ledMappingAssistant)
        {
            Guard.IsNotNull(ledMappingAssistant);
            Guard.IsNotNull(points);

            // ToArray takes the states now, so later changes to the points do not alter what
            // ApplyState restores.
            _initialStates = points.Select(ledMappingAssistant.CreateLedPointState).ToArray();
            _ledMappingAssistant = ledMappingAssistant;
        }

        public void ApplyState(IEnumerable<ILedPoint> points)
        {
            foreach (var p in points)
                _ledMappingAssistant.RestoreState(p, _initialStates);
        }
    }
}
