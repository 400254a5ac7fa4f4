#pragma warning disable
namespace RALBENOR.Data.Models.Devices
{
    using System;

    public sealed record DeviceEvidence
    {
        public DeviceEvidence(string RawAddress, string RawMacAddress, string RawName, DeviceType Type, OutputMethod OutputMethod, DiscoverySource Source, ushort UniverseCount, System.Collections.Immutable.ImmutableArray<ushort> OutputUniverseNumbers, string SerialNumber = "", string NetworkMask = "", bool IsConfigurable = false, string ParentDeviceId = "", string DevicePath = "")
            => (this.RawAddress, this.RawMacAddress, this.RawName, this.Type, this.OutputMethod, this.Source, this.UniverseCount, this.OutputUniverseNumbers, this.SerialNumber, this.NetworkMask, this.IsConfigurable, this.ParentDeviceId, this.DevicePath) = (RawAddress, RawMacAddress, RawName, Type, OutputMethod, Source, UniverseCount, OutputUniverseNumbers, SerialNumber, NetworkMask, IsConfigurable, ParentDeviceId, DevicePath);

        public string RawAddress { get; init; }

        public string RawMacAddress { get; init; }

        public string RawName { get; init; }

        public DeviceType Type { get; init; }

        public OutputMethod OutputMethod { get; init; }

        public DiscoverySource Source { get; init; }

        public ushort UniverseCount { get; init; }

        public System.Collections.Immutable.ImmutableArray<ushort> OutputUniverseNumbers { get; init; }

        public string SerialNumber { get; init; }

        public string NetworkMask { get; init; }

        public bool IsConfigurable { get; init; }

        public string ParentDeviceId { get; init; }

        public string DevicePath { get; init; }

        public void Deconstruct(out string RawAddress, out string RawMacAddress, out string RawName, out DeviceType Type, out OutputMethod OutputMethod, out DiscoverySource Source, out ushort UniverseCount, out System.Collections.Immutable.ImmutableArray<ushort> OutputUniverseNumbers, out string SerialNumber, out string NetworkMask, out bool IsConfigurable, out string ParentDeviceId, out string DevicePath)
            => (RawAddress, RawMacAddress, RawName, Type, OutputMethod, Source, UniverseCount, OutputUniverseNumbers, SerialNumber, NetworkMask, IsConfigurable, ParentDeviceId, DevicePath) = (this.RawAddress, this.RawMacAddress, this.RawName, this.Type, this.OutputMethod, this.Source, this.UniverseCount, this.OutputUniverseNumbers, this.SerialNumber, this.NetworkMask, this.IsConfigurable, this.ParentDeviceId, this.DevicePath);
    }
}
