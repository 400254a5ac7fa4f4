/*
 * Turns a device patch into a list of output bindings and writes each one into the package stream.
 * CollectBindings keeps only bindings whose device is an EMUHW or RalbenorHwArtNet device. An
 * EMUHW device becomes a DMX entry with no address. An Art-Net device becomes an entry carrying
 * the device's output address and output universe. Write then emits one record per binding, laid
 * out according to its type byte.
 */
using System.Net;
using RALBENOR.Data.Models.State.DevicePatch;

namespace RALBENOR.Data.Services.ShowPackage;

public static class OutputBindingEncoder
{
    public static List<OutputBinding> CollectBindings(DevicePatchState patchState)
    {
        var bindings = new List<OutputBinding>();
        // ToDictionary throws if two kept devices share a DeviceId, so device ids must be unique
        // within these two types.
        var devicesById = patchState.Devices
            .Where(d => d.Type == DeviceType.EMUHW || d.Type == DeviceType.RalbenorHwArtNet)
            .ToDictionary(d => d.DeviceId);

        foreach (var b in patchState.Bindings)
        {
            // Bindings whose device is missing or is neither EMUHW nor RalbenorHwArtNet are
            // dropped, so the table can be shorter than the patch's binding list.
            if (!devicesById.TryGetValue(b.DeviceId, out var deviceState))
                continue;

            if (deviceState.Type == DeviceType.EMUHW)
            {
                bindings.Add(new OutputBinding(b.RalbenorUniverseNumber, ShowPackageConstants.OutputTypeDmx, null, 0));
            }
            else if (deviceState.Type == DeviceType.RalbenorHwArtNet)
            {
                bindings.Add(new OutputBinding(
                    b.RalbenorUniverseNumber,
                    ShowPackageConstants.OutputTypeArtNet,
                    deviceState.AddressForOutput,
                    b.OutputUniverseNumber));
            }
        }
        return bindings;
    }

    public static void Write(BinaryWriter bw, OutputBinding binding)
    {
        // Only the low byte of the universe is stored, so universe 300 would be written as 44.
        bw.Write((byte)binding.RalbenorUniverse);
        bw.Write(binding.Type);
        // DMX records stop after the type byte (2 bytes). Art-Net records add four address bytes
        // and a two-byte universe (8 bytes), matching DmxBindingSize and ArtNetBindingSize.
        if (binding.Type == ShowPackageConstants.OutputTypeArtNet)
        {
            // A null or unparsable address still writes four zero bytes, so the record keeps its
            // fixed 8-byte length.
            if (IPAddress.TryParse(binding.IpAddress ?? "", out var ip))
            {
                var bytes = ip.GetAddressBytes();
                // An IPv6 address also parses, but only its first four bytes are written.
                bw.Write(bytes, 0, 4);
            }
            else
            {
                bw.Write((uint)0);
            }
            bw.Write(binding.ArtNetUniverse);
        }
    }
}

public readonly record struct OutputBinding(
    ushort RalbenorUniverse,
    byte Type,
    string? IpAddress,
    ushort ArtNetUniverse);
