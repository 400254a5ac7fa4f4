using System.Collections.Generic;
using System.Linq;
using RALBENOR.Data.Models.State.DevicePatch;

namespace RALBENOR.Mutations.DevicePatch;

/// <summary>
/// Adds new output bindings for a device to the patch.
///
/// <list type="bullet">
///   <item><description>
///     If <see cref="ReplaceMatchingOutputs"/> is <c>true</c>, any existing bindings for the same
///     device that output to one of the requested target universes are removed before adding the
///     new ones.
///   </description></item>
///   <item><description>
///     <see cref="NewBindings"/> specifies exactly which (RalbenorUniverse, OutputUniverse) pairs to add.
///   </description></item>
///   <item><description>
///     If <see cref="EnableDeviceIfDisabled"/> is <c>true</c>, the device is also enabled when it
///     was previously disabled.
///   </description></item>
/// </list>
/// </summary>
public sealed record AddBindings(
    string DeviceId,
    IReadOnlyList<(ushort RalbenorUniverseNumber, ushort OutputUniverseNumber)> NewBindings,
    bool ReplaceMatchingOutputs,
    bool EnableDeviceIfDisabled) : IDevicePatchMutation
{
    public string Description => $"Add {NewBindings.Count} binding(s) for {DeviceId}";

    public DevicePatchState Apply(DevicePatchState state)
    {
        // Works on a copy so the incoming state stays unchanged, which keeps the mutation
        // undoable.
        var bindings = state.Bindings.ToList();

        // Remove existing bindings to the same target universes if requested
        if (ReplaceMatchingOutputs && NewBindings.Count > 0)
        {
            // Collects each distinct output universe named in NewBindings, so two pairs sharing an
            // output, for example (1,5) and (2,5), give the set {5}.
            var targetUniverses = new HashSet<ushort>(NewBindings.Count);
            foreach (var (_, output) in NewBindings)
                targetUniverses.Add(output);

            // Only this device's bindings are removed; another device bound to the same output
            // universe stays, and the new pairs are then appended after the removal.
            bindings.RemoveAll(b =>
                b.DeviceId == DeviceId && targetUniverses.Contains(b.OutputUniverseNumber));
        }

        // Add new bindings
        foreach (var (ralbenorUniverse, outputUniverse) in NewBindings)
        {
            bindings.Add(new UniverseBindingState
            {
                DeviceId = DeviceId,
                RalbenorUniverseNumber = ralbenorUniverse,
                OutputUniverseNumber = outputUniverse,
            });
        }

        // When NewBindings is empty and no replacement happened, this still builds a new bindings
        // list holding the same entries.
        var result = state with { Bindings = new(bindings) };

        // Optionally enable the device
        if (EnableDeviceIfDisabled)
        {
            var runtimes = result.RuntimeStates.ToList();
            var idx = runtimes.FindIndex(r => r.DeviceId == DeviceId);
            // A device with no runtime entry is left as is, and an already enabled one keeps the
            // result without rebuilding RuntimeStates.
            if (idx >= 0 && !runtimes[idx].IsEnabled)
            {
                runtimes[idx] = runtimes[idx] with { IsEnabled = true };
                result = result with { RuntimeStates = new(runtimes) };
            }
        }

        return result;
    }
}
