using System;
using System.Collections.Immutable;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Diagnostics;
using RALBENOR.Merge;
using RALBENOR.Data.Models.State.DevicePatch;

namespace RALBENOR.Output.Adapters
{
    /// <summary>
    /// Output adapter composing <see cref="UsbDmxOutputAdapter"/> (the device's own ports) with
    /// <see cref="RalbenorHwOutputAdapterV2"/> (devices behind RALBENOR.Hw) on a boundary device.
    ///
    /// Routes with <c>TargetAddress.Length == 0</c> are the boundary universes, served by the inner
    /// port adapter; that slice is memoised per distinct routes value. The inner HW adapter gets
    /// the whole route table and skips the boundary routes itself. The own ports are sent first,
    /// then the devices behind RALBENOR.Hw.
    /// </summary>
    public sealed class RalbenorHwConnectionAdapter : IOutputAdapter, IDisposable
    {
        /// <summary>
        /// Receives only the boundary routes, sliced from the full table.
        /// </summary>
        private readonly UsbDmxOutputAdapter _ownPort;               // target_address == "" → this adapter's own ports
        private readonly RalbenorHwOutputAdapterV2 _hw;                   // target_address != "" → devices behind RALBENOR.Hw

        /// <summary>
        /// Compared by reference to the underlying array. A new table with the same contents still
        /// causes a new slice, which is correct because routes are only ever replaced whole.
        /// </summary>
        private ImmutableArray<DeviceRouteEntry> _routesMemoKey;     // routes are replaced wholesale only
        private ImmutableArray<DeviceRouteEntry> _ownPortRoutesMemo = ImmutableArray<DeviceRouteEntry>.Empty;

        public RalbenorHwConnectionAdapter(
            string deviceAddress,
            Func<ushort, byte[], CancellationToken, ValueTask> sendOwnPort,                    // (universeNumber, universeBytes, cancel) — boundary ports
            Func<byte[], IPAddress, ushort, CancellationToken, ValueTask> sendToDeviceBehind,  // (universeBytes, target address, universeNumber, cancel)
            int ownPortMinIntervalMs = 33)
        {
            DeviceAddress = deviceAddress;
            // The send frequency of the own ports is limited by ownPortMinIntervalMs; the devices
            // behind are not limited by it.
            _ownPort = new UsbDmxOutputAdapter(deviceAddress, sendOwnPort, false, ownPortMinIntervalMs, null);
            _hw = new RalbenorHwOutputAdapterV2(deviceAddress, sendToDeviceBehind);
        }

        public string DeviceAddress { get; }
        /// <summary>
        /// Only the own-port adapter's state is reported. Open and Close always switch both
        /// adapters together.
        /// </summary>
        public bool IsConnected => _ownPort.IsConnected;

        public void Open()
        {
            _ownPort.Open();
            _hw.Open();
        }

        public void Close()
        {
            _ownPort.Close();
            _hw.Close();
        }

        /// <inheritdoc />
        public async ValueTask SendFrameAsync(IOutputSnapshot snapshot, ImmutableArray<DeviceRouteEntry> routes, CancellationToken cancellationToken)
        {
            // A default array is rejected here, before it could reach the memo comparison or the
            // slice.
            if (!IsConnected || routes.IsDefaultOrEmpty) return;

            if (routes != _routesMemoKey)
            {
                _ownPortRoutesMemo = SliceOwnPortRoutes(routes);
                _routesMemoKey = routes;
            }

            // Runs in sequence: a fault or cancel on the own ports means the devices behind get
            // nothing this frame.
            await _ownPort.SendFrameAsync(snapshot, _ownPortRoutesMemo, cancellationToken).ConfigureAwait(false);
            await _hw.SendFrameAsync(snapshot, routes, cancellationToken).ConfigureAwait(false);
        }

        private static ImmutableArray<DeviceRouteEntry> SliceOwnPortRoutes(ImmutableArray<DeviceRouteEntry> routes)
        {
            // This can return an empty array. The own-port adapter then gets no routes for this
            // frame.
            var builder = ImmutableArray.CreateBuilder<DeviceRouteEntry>();
            foreach (var route in routes)
                if (route.TargetAddress.Length == 0) builder.Add(route);
            return builder.ToImmutable();
        }

        public void Dispose() => Close();
    }
}
