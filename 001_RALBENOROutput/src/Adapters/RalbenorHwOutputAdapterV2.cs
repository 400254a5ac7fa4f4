/*
 * Sends each frame's universes to devices behind a RALBENOR.Hw boundary. For each route with a
 * target address, SendFrameAsync resolves that address to an IPAddress, which is parsed once and
 * cached. It then copies the route's universe from the snapshot into one reused buffer and awaits
 * the send delegate before going on to the next route, so sends run one at a time in route order.
 * Open, Close and Dispose only toggle the flag that makes SendFrameAsync return at once.
 */
using System;
using System.Collections.Generic;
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
    /// Output adapter that sends universes to remote devices behind an RALBENOR.Hw boundary device.
    /// Iterates per-frame routes that have non-empty TargetAddress, parses the target IP address
    /// (cached per address), and sends each universe independently.
    /// </summary>
    public sealed class RalbenorHwOutputAdapterV2 : IOutputAdapter, IDisposable
    {
        private readonly Func<byte[], IPAddress, ushort, CancellationToken, ValueTask>
            _sendUniverseDelegate; // (universeData, targetAddress, universeNumber, cancel)
        /// <summary>
        /// The delegate may rely on this buffer only until its task completes, because the next
        /// route's copy overwrites it.
        /// </summary>
        private readonly byte[] _scratch = new byte[Media.DmxProtocol.BytesPerUniverse];   // reused per route
        /// <summary>
        /// Only addresses that parse are stored, so an unparseable address is parsed again and
        /// skipped every frame.
        /// </summary>
        private readonly Dictionary<string, IPAddress> _addrCache = new(StringComparer.Ordinal);
        private bool _closed;
        public string DeviceAddress { get; }

        public RalbenorHwOutputAdapterV2(
            string deviceAddress,
            Func<byte[], IPAddress, ushort, CancellationToken, ValueTask> sendUniverseDelegate)
        {
            DeviceAddress = deviceAddress;
            _sendUniverseDelegate = sendUniverseDelegate;
        }

        /// <inheritdoc />
        public async ValueTask SendFrameAsync(IOutputSnapshot snapshot, ImmutableArray<DeviceRouteEntry> routes, CancellationToken cancellationToken)
        {
            if (_closed) return;

            foreach (var route in routes)
            {
                if (route.TargetAddress.Length == 0) continue;   // boundary-local route

                if (!_addrCache.TryGetValue(route.TargetAddress, out var targetEndpoint))
                {
                    if (!IPAddress.TryParse(route.TargetAddress, out targetEndpoint)) continue;
                    _addrCache[route.TargetAddress] = targetEndpoint;
                }

                // Example: RalbenorUniverseNumber 1 reads snapshot index 0.
                var ralbenorHwUniverseIndex = route.RalbenorUniverseNumber - 1;   // route.RalbenorUniverseNumber: 1-based
                var data = snapshot.GetUniverse(ralbenorHwUniverseIndex);
                data.CopyTo(_scratch);

                await _sendUniverseDelegate(_scratch, targetEndpoint, route.OutputUniverseNumber, cancellationToken).ConfigureAwait(false);
            }
        }

        public bool IsConnected => !_closed;
        public void Open() => _closed = false;
        public void Close() => _closed = true;
        public void Dispose() => Close();
    }
}
