using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Merge;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Output.Adapters;

/// <summary>
/// <b>UsbDmxOutputAdapter</b> — the <see cref="IOutputAdapter"/> for a USB DMX
/// destination. Per route it reads the universe from the frame snapshot, copies
/// it into a reused scratch buffer and forwards it to the caller-supplied
/// <b>send delegate</b>, which owns the actual device write. The adapter owns no
/// native resource. Sends are throttled to the configured minimum interval
/// (33 ms by default) and skipped entirely while the adapter is closed or has
/// no routes.
/// </summary>
public sealed class UsbDmxOutputAdapter : IOutputAdapter, IDisposable
{
    private readonly Func<ushort, byte[], CancellationToken, ValueTask>? _sendDelegate;
    private readonly byte[] _scratch = new byte[UsbDmxOutput.UniverseSize];
    private readonly bool _supportsPerUniverseAddressing;
    private readonly TimeSpan _minSendInterval;
    private readonly TimeProvider _clock;
    private long? _lastSendTimestamp;
    private bool _isClosed;
    private readonly string _deviceAddress;

    /// <summary>
    /// Creates the adapter. <paramref name="sendDelegate"/> is the host-owned
    /// bound write; its returned <see cref="ValueTask"/> is awaited per route.
    /// </summary>
    /// <param name="supportsPerUniverseAddressing">
    /// When false, only the first route is sent per frame; when true, every
    /// route is sent.
    /// </param>
    public UsbDmxOutputAdapter(
        string deviceAddress,
        Func<ushort, byte[], CancellationToken, ValueTask>? sendDelegate,
        bool supportsPerUniverseAddressing = false,
        int minIntervalMs = 33,
        TimeProvider? clock = null)
    {
        _deviceAddress = deviceAddress;
        _sendDelegate = sendDelegate;
        _supportsPerUniverseAddressing = supportsPerUniverseAddressing;
        // A zero or negative interval disables throttling, since elapsed time is never below it.
        _minSendInterval = TimeSpan.FromMilliseconds(minIntervalMs);
        _clock = clock ?? TimeProvider.System;
    }

    public string DeviceAddress => _deviceAddress;

    public bool IsConnected => !_isClosed;

    public void Open()
    {
        _isClosed = false;
    }

    public void Close()
    {
        _isClosed = true;
    }

    /// <summary>
    /// Per-tick send loop: closed or no routes → no work; throttled to the
    /// minimum send interval; per route copies the universe slice into the
    /// scratch buffer and awaits the host delegate.
    /// </summary>
    public async ValueTask SendFrameAsync(
        IOutputSnapshot snapshot,
        ImmutableArray<DeviceRouteEntry> routes,
        CancellationToken cancellationToken)
    {
        // The closed and empty-route checks come before the throttle, so skipped ticks never
        // consume the send interval.
        if (_isClosed || routes.Length == 0)
        {
            return;
        }
        long nowTimestamp = _clock.GetTimestamp();
        // The first send is never throttled. With the 33 ms default, a tick 20 ms after a send is
        // dropped and one at 40 ms goes out.
        if (_lastSendTimestamp is long previous &&
            _clock.GetElapsedTime(previous, nowTimestamp) < _minSendInterval)
        {
            return;
        }
        // The timestamp is recorded before any route is sent, so a send that throws or is
        // cancelled still starts a new interval.
        _lastSendTimestamp = nowTimestamp;

        // Without per-universe addressing, only routes[0] is sent and later routes are ignored.
        int routeCount = _supportsPerUniverseAddressing ? routes.Length : 1;
        for (int routeIndex = 0; routeIndex < routeCount; routeIndex++)
        {
            DeviceRouteEntry route = routes[routeIndex];
            // Universe numbers are 1-based here, so universe 1 reads pool slot 0.
            int poolIdx = route.RalbenorUniverseNumber - 1;   // 1-based universe → 0-based pool index
            System.ReadOnlySpan<byte> slice = snapshot.GetUniverse(poolIdx);
            // A slice longer than UniverseSize makes CopyTo throw. A shorter slice leaves the tail
            // bytes from the previous copy in place.
            slice.CopyTo(_scratch);

            // The same scratch array is passed for every route and overwritten by the next copy.
            // The delegate must finish with it before its task completes.
            if (_sendDelegate is not null)
            {
                await _sendDelegate(route.OutputUniverseNumber, _scratch, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    public void Dispose()
    {
        // No adapter-owned native resource; disposal only marks the adapter closed.
        Close();
    }
}
