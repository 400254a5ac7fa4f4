/*
 * Builds a persistence snapshot of patch state. From copies the bindings and the IDs of enabled
 * devices into value-semantic immutable lists, each sorted into a fixed order.
 */
using System.Collections.Immutable;
using RALBENOR.Data.Models.State.DevicePatch;

namespace RALBENOR.Data.Adapters;

/// <summary>
/// Immutable projection of the patch state suited for JSON persistence.
/// </summary>
[GenerateImmutable]
public sealed partial record PersistedPatchProjection
{
    public required ImmutableListWithValueSemantics<UniverseBindingState> Bindings { get; init; }

    public required ImmutableListWithValueSemantics<string> EnabledDeviceIds { get; init; }

    public static PersistedPatchProjection From(DevicePatchState state)
    {
        // Sorting by device ID (ordinal, so culture-independent), then RALBENOR universe, then
        // output universe gives the same order for the same set of bindings, whatever order the
        // state held them in.
        List<UniverseBindingState> orderedBindings = state.Bindings
            .OrderBy(b => b.DeviceId, StringComparer.Ordinal)
            .ThenBy(b => b.RalbenorUniverseNumber)
            .ThenBy(b => b.OutputUniverseNumber)
            .ToList();

        // Only runtime states with IsEnabled set contribute, and their device IDs are also sorted
        // ordinally.
        List<string> enabledDevices = state.RuntimeStates
            .Where(r => r.IsEnabled)
            .Select(r => r.DeviceId)
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToList();

        return new PersistedPatchProjection
        {
            Bindings          = new ImmutableListWithValueSemantics<UniverseBindingState>(orderedBindings),
            EnabledDeviceIds  = new ImmutableListWithValueSemantics<string>(enabledDevices)
        };
    }
}
