using System.Linq;
using RALBENOR.Data.Models.State.DevicePatch;

using RALBENOR.Data;

namespace RALBENOR.Mutations.DevicePatch;

/// <summary>
/// Move bindings from this range to this a different one.
/// </summary>
/// <param name="DeviceId">The identifier for the device whose bindings are to be moved.</param>
/// <param name="OldStartUniverse">The starting universe number of the old bindings to be moved. Must be less than or equal to OldEndUniverse.</param>
/// <param name="OldEndUniverse">The ending universe number of the old bindings to be moved. Must be greater than or equal to OldStartUniverse.</param>
/// <param name="NewStartUniverse">The starting universe number where bindings will be moved to.</param>
public sealed record MoveBindings(
    string DeviceId,
    ushort OldStartUniverse,
    ushort OldEndUniverse,
    ushort NewStartUniverse
) : IDevicePatchMutation
{
    public string Description => $"Move bindings for {DeviceId} from {OldStartUniverse}-{OldEndUniverse} to {NewStartUniverse}";

    public DevicePatchState Apply(DevicePatchState state)
    {
        // Only bindings of this device whose ralbenor universe lies in the inclusive old range move;
        // sorting by universe keeps their order when appended.
        var moved = state.Bindings
            .Where(b =>
                b.DeviceId == DeviceId &&
                b.RalbenorUniverseNumber >= OldStartUniverse &&
                b.RalbenorUniverseNumber <= OldEndUniverse)
            .OrderBy(b => b.RalbenorUniverseNumber)
            .ToList();

        // Nothing in range, so the original state instance is returned unchanged.
        if (moved.Count == 0)
        {
            return state;
        }

        // Exact complement of the filter above, so every binding lands in either moved or
        // remaining, never both.
        var remaining = state.Bindings
            .Where(b =>
                b.DeviceId != DeviceId ||
                b.RalbenorUniverseNumber < OldStartUniverse ||
                b.RalbenorUniverseNumber > OldEndUniverse)
            .ToList();

        // Keep relative order in the destination range.
        foreach (var binding in moved)
        {
            // Offset is measured from OldStartUniverse, not the first bound universe, so gaps
            // survive: old 10-14 with bindings at 11 and 13 moved to 20 gives 21 and 23.
            var offset = (ushort)(binding.RalbenorUniverseNumber - OldStartUniverse);
            // Moved bindings are appended after the untouched ones; output universe numbers are
            // copied unchanged.
            remaining.Add(new UniverseBindingState
            {
                DeviceId = DeviceId,
                RalbenorUniverseNumber = (ushort)(NewStartUniverse + offset),
                OutputUniverseNumber = binding.OutputUniverseNumber,
            });
        }

        return state with
        {
            Bindings = new ImmutableListWithValueSemantics<UniverseBindingState>(remaining),
        };
    }
}
