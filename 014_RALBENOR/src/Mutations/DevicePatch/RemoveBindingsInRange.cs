using System.Linq;
using RALBENOR.Data.Models.State.DevicePatch;

using RALBENOR.Data;

namespace RALBENOR.Mutations.DevicePatch;

/// <summary>
/// State mutation that removes all bindings for <see cref="DeviceId"/> whose
/// <c>RalbenorUniverseNumber</c> is in <c>[StartUniverse, EndUniverse]</c>. Idempotent:
/// if there are no matching bindings, the input state is returned unchanged.
/// </summary>
public sealed record RemoveBindingsInRange(string DeviceId, ushort StartUniverse, ushort EndUniverse) : IDevicePatchMutation
{
    public string Description => $"Remove bindings for {DeviceId} in universes {StartUniverse}-{EndUniverse}";

    public DevicePatchState Apply(DevicePatchState state)
    {
        // Keeps a binding if it belongs to another device or falls outside the inclusive range; an
        // EndUniverse below StartUniverse keeps everything.
        var remaining = state.Bindings
            .Where(b =>
                b.DeviceId != DeviceId ||
                b.RalbenorUniverseNumber < StartUniverse ||
                b.RalbenorUniverseNumber > EndUniverse)
            .ToList();

        // No binding was dropped, so the input instance is returned as is.
        if (remaining.Count == state.Bindings.Count)
        {
            return state;
        }

        return state with
        {
            Bindings = new ImmutableListWithValueSemantics<UniverseBindingState>(remaining),
        };
    }
}
