using System.Collections.Generic;
using System.Linq;

namespace RALBENOR.ViewModels.Show;

/// <summary>
/// How a show's stored output settings take in the settings of the current device patch: a
/// device the patch knows is described by the patch; a device it does not know keeps its stored
/// entry, so the binding of a device that is away is not forgotten.
/// </summary>
public static class OutputSettingsMergePolicy
{
    public static IEnumerable<Data.OutputConfig> Merge(
        IEnumerable<Data.OutputConfig> existing,
        IEnumerable<Data.OutputConfig> incoming,
        ISet<string> knownDeviceIds)
    {
        var fromPatch = new Dictionary<string, Data.OutputConfig>();
        foreach (var config in incoming)
        {
            // The last entry for a device wins, as it would when written one after another.
            fromPatch[config.DeviceId] = config;
        }

        var merged = new List<Data.OutputConfig>();
        var placed = new HashSet<string>();
        foreach (var config in existing)
        {
            if (fromPatch.TryGetValue(config.DeviceId, out var current))
            {
                // A stored device that the patch describes takes the patch's entry in its place.
                if (placed.Add(config.DeviceId))
                {
                    merged.Add(current);
                }
            }
            else if (!knownDeviceIds.Contains(config.DeviceId))
            {
                merged.Add(config);
            }
            // A known device the patch no longer writes was removed from the patch: it is dropped.
        }

        merged.AddRange(fromPatch.Values.Where(config => !placed.Contains(config.DeviceId)));
        return merged;
    }
}
