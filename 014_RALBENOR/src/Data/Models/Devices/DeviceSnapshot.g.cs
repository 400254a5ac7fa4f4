#pragma warning disable
namespace RALBENOR.Data.Models.Devices
{
    using System;

    public sealed record DeviceSnapshot
    {
        public static readonly DeviceSnapshot Empty = new DeviceSnapshot(System.Collections.Immutable.ImmutableArray<ResolvedDevice>.Empty, System.DateTimeOffset.MinValue, false);

        public DeviceSnapshot(System.Collections.Immutable.ImmutableArray<ResolvedDevice> Devices, System.DateTimeOffset ScannedAt, bool IsScanning)
            => (this.Devices, this.ScannedAt, this.IsScanning) = (Devices, ScannedAt, IsScanning);

        public System.Collections.Immutable.ImmutableArray<ResolvedDevice> Devices { get; init; }

        public System.DateTimeOffset ScannedAt { get; init; }

        public bool IsScanning { get; init; }

        public void Deconstruct(out System.Collections.Immutable.ImmutableArray<ResolvedDevice> Devices, out System.DateTimeOffset ScannedAt, out bool IsScanning)
            => (Devices, ScannedAt, IsScanning) = (this.Devices, this.ScannedAt, this.IsScanning);
    }
}
