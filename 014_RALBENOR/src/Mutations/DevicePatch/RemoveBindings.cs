/*
 * Removes from a device patch state every binding that matches at least one key, where a key
 * always matches on device id and on ralbenor or output universe only when that part has a value.
 * Apply filters the bindings through MatchesAnyKey and returns the input state itself when no keys
 * are given or nothing was removed; otherwise it returns a copy with the filtered list.
 */
using System.Collections.Generic;
using System.Linq;
using RALBENOR.Data.Models.State.DevicePatch;

using RALBENOR.Data;

namespace RALBENOR.Mutations.DevicePatch;

/// <summary>
/// Remove the specified bindings from the patch.
/// </summary>
/// <param name="Keys">The list of binding keys to be removed.</param>
public sealed record RemoveBindings(IReadOnlyList<BindingKey> Keys) : IDevicePatchMutation
{
    public string Description => $"Remove {Keys.Count} binding(s)";

    public DevicePatchState Apply(DevicePatchState state)
    {
        if (Keys.Count == 0)
        {
            return state;
        }

        var remaining = state.Bindings
            .Where(binding => !MatchesAnyKey(binding))
            .ToList();

        if (remaining.Count == state.Bindings.Count)
        {
            return state;
        }

        return state with
        {
            Bindings = new ImmutableListWithValueSemantics<UniverseBindingState>(remaining),
        };
    }

    private bool MatchesAnyKey(UniverseBindingState binding)
    {
        foreach (var key in Keys)
        {
            if (binding.DeviceId != key.DeviceId)
            {
                continue;
            }

            // A null universe in the key acts as a wildcard, so a key holding only a device id
            // removes all of that device's bindings.
            if (key.RalbenorUniverseNumber.HasValue &&
                binding.RalbenorUniverseNumber != key.RalbenorUniverseNumber.Value)
            {
                continue;
            }

            if (key.OutputUniverseNumber.HasValue &&
                binding.OutputUniverseNumber != key.OutputUniverseNumber.Value)
            {
                continue;
            }

            return true;
        }

        return false;
    }
}
