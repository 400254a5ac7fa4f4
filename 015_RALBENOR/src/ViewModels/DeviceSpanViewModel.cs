using RALBENOR.Data.Models.State.DevicePatch;

namespace RALBENOR.ViewModels;

/// <summary>
/// Represents a contiguous run of RALBENOR universe numbers bound to the same device,
/// used for the "CONFIGURE (rendering span)" section of the Network tab.
///
/// Universe numbers on a device with multiple output ports are NOT siblings across
/// ports: each port has its own number range (e.g. Port-0 = universes 0-127,
/// Port-1 = universes 128-255, Port-2 = universes 256-383). We therefore split
/// numerically-contiguous bindings at every gap (port boundary), so each port gets
/// its own entry in the list AND its own auto-increment baseline.
/// </summary>
public sealed class DeviceSpanViewModel
{
    public string DeviceId { get; }
    public string DeviceName { get; }
    public string DeviceAddress { get; }
    public ushort StartUniverse { get; }
    public ushort EndUniverse { get; }
    public ushort[] OutputUniverseNumbers { get; }
    public int SpanLength => EndUniverse - StartUniverse + 1;
    public bool IsPreview { get; set; }
    public bool IsSelected { get; set; }

    /// <summary>
    /// False when a sibling span overlaps the same output-port range.
    /// </summary>
    public bool IsValid { get; set; } = true;

    public DeviceSpanViewModel(
        string deviceId,
        string deviceName,
        string deviceAddress,
        ushort startUniverse,
        ushort endUniverse,
        ushort[] outputUniverseNumbers)
    {
        DeviceId = deviceId;
        DeviceName = deviceName;
        DeviceAddress = deviceAddress;
        StartUniverse = startUniverse;
        EndUniverse = endUniverse;
        OutputUniverseNumbers = outputUniverseNumbers;
    }

    public static List<DeviceSpanViewModel> ComputeSpans(
        IEnumerable<UniverseBindingState> bindings,
        Func<string, string> deviceNameResolver,
        Func<string, string>? deviceAddressResolver = null)
    {
        List<DeviceSpanViewModel> result = [];

        IEnumerable<IGrouping<string, UniverseBindingState>> byDevice = bindings.GroupBy(static b => b.DeviceId);
        foreach (IGrouping<string, UniverseBindingState> deviceGroup in byDevice)
        {
            string deviceId = deviceGroup.Key;
            string deviceName = deviceNameResolver(deviceId);
            // Without an address resolver, every span gets an empty address.
            string deviceAddress = deviceAddressResolver?.Invoke(deviceId) ?? string.Empty;

            List<UniverseBindingState> sortedForDevice = deviceGroup
                .OrderBy(static b => b.RalbenorUniverseNumber)
                .ToList();

            int spanStart = 0;
            // Every group from GroupBy has at least one binding, so index 0 always exists; an
            // empty input yields an empty list.
            ushort runStart = sortedForDevice[0].RalbenorUniverseNumber;
            ushort runEnd = runStart;

            for (int i = 1; i < sortedForDevice.Count; i++)
            {
                ushort current = sortedForDevice[i].RalbenorUniverseNumber;
                // A gap or a duplicate number closes the current run. Sorted 0,1,2,128,129 gives
                // spans 0-2 and 128-129.
                if (current == runEnd + 1)
                {
                    // Numerically contiguous — same port.
                    runEnd = current;
                    continue;
                }

                // Index i is the first binding of the next run, so the slice covers spanStart up
                // to but not including i.
                ushort[] outputs = SliceOutputs(sortedForDevice, spanStart, i);
                result.Add(new DeviceSpanViewModel(deviceId, deviceName, deviceAddress, runStart, runEnd, outputs));

                spanStart = i;
                runStart = current;
                runEnd = current;
            }

            // The loop only emits a run when it sees a gap, so the final run is always emitted
            // here.
            ushort[] lastOutputs = SliceOutputs(sortedForDevice, spanStart, sortedForDevice.Count);
            result.Add(new DeviceSpanViewModel(deviceId, deviceName, deviceAddress, runStart, runEnd, lastOutputs));
        }

        // Spans from all devices are merged and ordered by their first universe, so different
        // devices interleave in the list.
        result.Sort(static (a, b) => a.StartUniverse.CompareTo(b.StartUniverse));
        return result;
    }

    private static ushort[] SliceOutputs(List<UniverseBindingState> sortedForDevice, int start, int endExclusive)
    {
        // Output numbers stay in the same order as the sorted RALBENOR numbers, one per binding in the
        // run.
        ushort[] outputs = new ushort[endExclusive - start];
        for (int i = start; i < endExclusive; i++)
        {
            outputs[i - start] = sortedForDevice[i].OutputUniverseNumber;
        }
        return outputs;
    }
}
