using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Diagnostics;
using RALBENOR.Merge;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Output.ProManaged.DinPixie;
using RALBENOR.Output.ProManaged.DinPixie.Firmware;
using RALBENOR.Output.ProManaged.DinPixie.V2;
using RALBENOR.Utils.Analytics;

namespace RALBENOR.Output.Adapters
{
    /// <summary>
    /// Output adapter for DIN Pixie interfaces.
    ///
    /// - A unit that streams has each frame's stream portion offered through
    ///   <see cref="IDinPixieUnit.OfferStreamFrame"/>.
    ///
    /// - A unit running the bootloader, or one whose firmware update is running, gets no frames.
    ///
    /// - Everything else (no unit, no snapshot yet, or a unit that neither streams nor runs the
    ///   bootloader) is driven through the v1 driver's patched-universe send by an inner
    ///   <see cref="UsbDmxOutputAdapter"/>.
    ///
    /// Gating is decided per frame from the unit's current snapshot, never from environment variables.
    /// </summary>
    public sealed class DinPixieOutputAdapter : IOutputAdapter, IDisposable
    {
        /// <summary>
        /// These operation names label breadcrumbs; changing one changes what analytics receives.
        /// </summary>
        public const string WithheldForV2Operation = "PixieV1FramesWithheldForV2Unit";
        public const string WithheldForBootloaderOperation = "PixieV1FramesWithheldForBootloader";
        public const string WithheldForFirmwareUpdateOperation = "PixieFramesWithheldForFirmwareUpdate";
        public const string ResumedOperation = "PixieV1FramesResumed";
        public const string StreamFaultOperation = "PixieV2StreamFault";

        /// <summary>
        /// Queried on every frame, so a unit that appears, changes kind or leaves takes effect on
        /// the next send.
        /// </summary>
        private readonly IDinPixieUnitRegistry _units;
        /// <summary>
        /// Called on every frame; a null result means no update can hold frames back.
        /// </summary>
        private readonly Func<IDinPixieFirmwareUpdates?> _firmwareUpdates;
        /// <summary>
        /// Used only when the unit neither streams nor runs the bootloader, and when there is no
        /// unit or snapshot yet.
        /// </summary>
        private readonly UsbDmxOutputAdapter _v1Adapter;

        // Per universe number: index of the route that maps it this frame, -1 when unmapped.
        private int[] _portLastDescriptor = new int[DinPixieV1Constants.WireUniverseCount];

        // Per output address: route-covered ports of the previous frame, of this frame, and the emitted ports.
        private byte[] _previousRoutePortMask = new byte[2];
        /// <summary>
        /// One bit per port, indexed by the port's position in its bank. Bits above 7 cannot be
        /// held, so the bit index is masked with 7.
        /// </summary>
        private byte[] _routePortMask = new byte[2];
        private byte[] _emitMask = new byte[2];

        // Per port: frame stamp of a port whose route was removed and whose zero is not yet written; 0 otherwise.
        private readonly long[] _accumulator = new long[(DinPixieV1Constants.AddressMask + 1) * DinPixieV1Constants.BankWidth];
        /// <summary>
        /// Increases by one per built stream frame, so a larger stamp always means a later frame.
        /// Zero is kept free to mean "no pending zero".
        /// </summary>
        private long _frame;
        private int _tracePhase;
        /// <summary>
        /// Set to 1 once and never cleared, so only the first fault of this adapter's life is
        /// reported.
        /// </summary>
        private int _streamFaultReported;
        /// <summary>
        /// Volatile because Close can be called from outside the send loop while a frame is being
        /// sent.
        /// </summary>
        private volatile bool _closed;
        private readonly string _deviceAddress;

        /// <summary>
        /// Shared by every latched port. It is never written, so all latched ports can carry the
        /// same zeros.
        /// </summary>
        private static readonly ReadOnlyMemory<byte> ZeroChannels = new byte[Media.DmxProtocol.BytesPerUniverse];

        public DinPixieOutputAdapter(
            string address,
            IPixieDriver v1Driver,
            IDinPixieUnitRegistry units,
            int v1MinIntervalMs = 33,
            Func<IDinPixieFirmwareUpdates?>? firmwareUpdates = null,
            TimeProvider? clock = null)
        {
            // An empty address would match no unit or serial in the registry.
            Guard.IsNotNullOrEmpty(address);
            Guard.IsNotNull(v1Driver);
            Guard.IsNotNull(units);

            _deviceAddress = address;
            _units = units;
            // With no provider, no firmware update is ever seen as running.
            _firmwareUpdates = firmwareUpdates ?? (static () => null);
            // The third argument differs from the boundary adapter's own-port use. It is passed
            // through unchanged.
            _v1Adapter = new UsbDmxOutputAdapter(
                address,
                v1Driver.SendPatchedUniverseAsync,
                true,
                v1MinIntervalMs,
                clock);
        }

        #region Fields

        public string DeviceAddress => _deviceAddress;
        public bool IsConnected => !_closed;

        public void Open() => _closed = false;

        public void Close() => _closed = true;

        /// <summary>
        /// Executes SendFrameAsync.
        /// </summary>
        public ValueTask SendFrameAsync(
            IOutputSnapshot snapshot,
            ImmutableArray<DeviceRouteEntry> routes,
            CancellationToken cancellationToken)
        {
            // An empty route list still goes through, so ports whose routes were removed are
            // zeroed on either path.
            if (_closed) return default;

            try
            {
                // Checked before the unit's kind, so an update holds frames back even if the unit
                // still reports itself as streaming.
                if (FirmwareUpdateInProgress())
                {
                    TracePhase(3);
                    return default; // frames withheld for the whole update
                }

                var unit = _units.TryGetUnit(DeviceAddress);
                var state = unit?.Snapshot;

                // The stream path returns without falling back to v1, even when no frame is
                // offered.
                if (unit is not null && state is not null && ShouldOfferStream(state))
                {
                    TracePhase(1);
                    // A unit whose stream is already claimed, or a silent unit that last streamed,
                    // gets nothing this frame. It does not get a v1 send either.
                    if (state.Kind == DinPixieUnitKind.V2Streaming && !unit.IsStreamClaimed)
                    {
                        var streamFrame = BuildStreamFrame(snapshot, routes, unit.UsbFedOutputs);
                        if (streamFrame is not null)
                        {
                            unit.OfferStreamFrame(streamFrame);
                        }
                    }

                    return default;
                }

                // A null state means no snapshot yet, so the frame falls through to the v1 send.
                if (state is not null && ShouldBootloaderStopSending(state))
                {
                    TracePhase(2);
                    return default;
                }
            }
            catch (Exception ex)
            {
                // Any exception on the gating or stream path drops only this frame. Later frames
                // are still attempted.
                PublishStreamFault(ex);
                return default;
            }

            // The v1 send is outside the try, so its faults reach the caller and are not reported
            // here.
            TracePhase(0);
            return _v1Adapter.SendFrameAsync(snapshot, routes, cancellationToken);
        }

        /// <summary>
        /// Executes Dispose.
        /// </summary>
        public void Dispose() => Close();
        #endregion

        #region Methods

        private static bool ShouldOfferStream(DinPixieUnitSnapshot snapshot)
        {
            // The stream path takes priority over the bootloader check in SendFrameAsync.
            if (snapshot.Kind == DinPixieUnitKind.V2Streaming) return true;
            if (snapshot.Kind == DinPixieUnitKind.Silent)
            {
                // A silent unit that last answered as a streaming unit stays on the stream path.
                return snapshot.LastAnsweredKind == DinPixieUnitKind.V2Streaming;
            }
            return false;
        }

        /// <summary>True while the latest firmware update known for the unit's serial is running.</summary>
        private bool FirmwareUpdateInProgress()
        {
            var updates = _firmwareUpdates();
            if (updates is null) return false;

            var serial = _units.TryGetSerial(DeviceAddress);
            // With no known serial, updates cannot be matched, so the unit is treated as not
            // updating.
            if (serial is null || serial.Length == 0)
            {
                return false;
            }

            // Only the latest update for the serial counts; an earlier one still marked running is
            // ignored.
            var latest = updates.Latest(serial);
            return latest is not null && latest.IsRunning;
        }

        private static bool ShouldBootloaderStopSending(DinPixieUnitSnapshot snapshot)
        {
            // A silent unit counts as in the bootloader only if its last answer was the
            // bootloader.
            if (snapshot.Kind == DinPixieUnitKind.V2Bootloader) return true;
            if (snapshot.Kind == DinPixieUnitKind.Silent)
            {
                return snapshot.LastAnsweredKind is DinPixieUnitKind.V2Bootloader;
            }
            return false;
        }

        /// <summary>
        /// Builds the stream frame for one host frame: every port a route maps on a USB-fed output
        /// carries that route's universe data.
        ///
        /// Zero-on-removal: when a port's route goes away, the port is latched with the current
        /// frame stamp and carries zeros every frame until a frame carrying it has been written
        /// (see <see cref="RearmLatchFedPorts"/>).
        ///
        /// Returns null when there is nothing to carry.
        /// </summary>
        private DinPixieStreamFrame? BuildStreamFrame(
            IOutputSnapshot snapshot, ImmutableArray<DeviceRouteEntry> routes, IReadOnlySet<byte>? usbFedOutputs)
        {
            // Port layout: universe number = address * stride + bit. For example, with a stride of
            // 4, universe 9 is address 2, bit 1.
            const int stride = DinPixieV1Constants.BankWidth;
            int channelCount = Media.DmxProtocol.BytesPerUniverse;
            // Without any USB-fed output no port can be carried, and the latch state is left
            // untouched.
            if (usbFedOutputs is null || usbFedOutputs.Count == 0) return null;

            // Reset every frame, so a route from an earlier frame never leaks into this one.
            _portLastDescriptor.AsSpan().Fill(-1);
            Array.Clear(_routePortMask);

            int mapped = 0;

            for (int routeIndex = 0; routeIndex < routes.Length; routeIndex++)
            {
                var route = routes[routeIndex];
                int outputUniverseNumber = route.OutputUniverseNumber;
                int outputAddress = outputUniverseNumber / stride;
                // Routes to outputs that are not USB-fed are skipped. Their ports are never set in
                // the route mask, so removing them latches no zero.
                if (outputAddress > DinPixieV1Constants.AddressMask || !usbFedOutputs.Contains((byte)outputAddress)) continue;

                if (outputUniverseNumber >= _portLastDescriptor.Length)
                {
                    var oldLength = _portLastDescriptor.Length;
                    // Grows to the end of the route's bank, so any bit of the same address stays
                    // in range on later lookups.
                    Array.Resize(ref _portLastDescriptor, (outputAddress + 1) * stride);
                    _portLastDescriptor.AsSpan(oldLength).Fill(-1);
                }

                if (outputAddress >= _routePortMask.Length)
                {
                    // All three masks grow together because they share one index per address.
                    Array.Resize(ref _routePortMask, outputAddress + 1);
                    Array.Resize(ref _previousRoutePortMask, outputAddress + 1);
                    Array.Resize(ref _emitMask, outputAddress + 1);
                }

                // Counts distinct ports, not routes. If two routes map the same port, the later
                // route wins, and the buffer sizing uses this count.
                if (_portLastDescriptor[outputUniverseNumber] < 0) mapped++;
                _portLastDescriptor[outputUniverseNumber] = routeIndex;
                _routePortMask[outputAddress] |= (byte)(1 << (outputUniverseNumber % stride & 7));
            }

            {
                // Every stamp is taken before any latch for this frame, so a write callback for an
                // older frame can never clear it.
                long frame = ++_frame;

                var activeOutputCount = 0;
                var latchFedCount = 0;
                for (var address = 0; address < _routePortMask.Length; address += 1)
                {
                    _emitMask[address] = 0;
                    if (!usbFedOutputs.Contains((byte)address)) continue;

                    int routeMask = _routePortMask[address];
                    // These are ports that had a route last frame and have none now. Each is
                    // latched exactly once, on the frame its route disappears.
                    int removed = _previousRoutePortMask[address] & ~routeMask;
                    _previousRoutePortMask[address] = (byte)routeMask;
                    int emitted = routeMask;
                    for (int bit = 0; bit < stride; bit++)
                    {
                        int mask = 1 << (bit & 7);
                        ref long cell = ref _accumulator[address * stride + bit];
                        if ((routeMask & mask) != 0)
                        {
                            Volatile.Write(ref cell, 0L);    // route-driven: no pending zero
                        }
                        else if ((removed & mask) != 0)
                        {
                            Volatile.Write(ref cell, frame); // route removed this frame: latch a zero
                        }
                        // A port stays latched across frames until a written frame clears it.
                        // Frames that are never written keep the latch.
                        if ((routeMask & mask) == 0 && Volatile.Read(ref cell) != 0)
                        {
                            emitted |= mask;
                            latchFedCount++;
                        }
                    }
                    _emitMask[address] = (byte)emitted;
                    if (emitted != 0) activeOutputCount++;
                }

                // Null means nothing is offered, and the latch state is kept for the next frame.
                if (activeOutputCount == 0) return null;

                // Holds one channel block per mapped port. Latched ports use ZeroChannels and take
                // no space here.
                var channelBuffer = mapped == 0 ? Array.Empty<byte>() : new byte[mapped * channelCount];
                var outputs = new DinPixieStreamOutput[activeOutputCount];
                var latchFedPorts = latchFedCount == 0 ? null : new int[latchFedCount];

                var latchCursor = 0;
                var bufferOffset = 0;
                var emitCursor = 0;
                for (var address = 0; address < _routePortMask.Length; address += 1)
                {
                    int emitted = _emitMask[address];
                    if (emitted == 0) continue;

                    var universes = new DinPixieStreamUniverse[BitOperations.PopCount((uint)emitted)];
                    var count = 0;
                    for (var bit = 0; bit < stride; bit++)
                    {
                        int mask = 1 << (bit & 7);
                        if ((emitted & mask) == 0) continue;

                        int outputPortIndex = address * stride + bit;
                        // Latched ports may lie beyond the descriptor array, which grows only with
                        // routes. These ports count as unmapped.
                        int routeIndex = outputPortIndex < _portLastDescriptor.Length ? _portLastDescriptor[outputPortIndex] : -1;
                        if (routeIndex < 0 || (_routePortMask[address] & mask) == 0)
                        {
                            universes[count++] = new DinPixieStreamUniverse((byte)bit, ZeroChannels);
                            latchFedPorts![latchCursor++] = outputPortIndex;
                            continue;
                        }

                        ReadOnlySpan<byte> channels = snapshot.GetUniverse(routes[routeIndex].RalbenorUniverseNumber - 1);
                        // A universe shorter than channelCount leaves the rest of its block zero,
                        // because the buffer is newly allocated.
                        channels.Slice(0, Math.Min(channels.Length, channelCount)).CopyTo(channelBuffer.AsSpan(bufferOffset, channelCount));
                        universes[count++] = new DinPixieStreamUniverse((byte)bit, channelBuffer.AsMemory(bufferOffset, channelCount));
                        bufferOffset += channelCount;
                    }
                    outputs[emitCursor++] = new DinPixieStreamOutput((byte)address, universes);
                }

                // Latched ports are cleared only once a frame carrying their zeros has been written.
                if (latchFedPorts is not null)
                {
                    // The callback captures this frame's stamp. Latches stamped after this frame
                    // survive its write.
                    return new DinPixieStreamFrame(outputs) { OnWritten = () => RearmLatchFedPorts(frame, latchFedPorts) };
                }
                return new DinPixieStreamFrame(outputs);
            }
        }

        /// <summary>Clears the latch of the ports carried by a written frame.</summary>
        private void RearmLatchFedPorts(long frame, int[] portIndices)
        {
            foreach (var portIndex in portIndices)
            {
                var value = Volatile.Read(ref _accumulator[portIndex]);
                // A port re-latched by a later frame has a larger stamp, so this clear skips it.
                if (value != 0L && value <= frame)
                {
                    // Leave any newer stamp intact.
                    Interlocked.CompareExchange(ref _accumulator[portIndex], 0L, value);
                }
            }
        }

        /// <summary>Drops a breadcrumb once per phase transition.</summary>
        private void TracePhase(int phase)
        {
            // Only a change of phase is recorded, so repeated frames in one phase drop no
            // breadcrumb.
            if (Interlocked.Exchange(ref _tracePhase, phase) == phase) return;

            var name = phase switch
            {
                1 => "V1ArtDmxIdle",
                2 => "V1ArtDmxActive",
                3 => "V1SequenceEmpty",
                _ => "V1SequenceActive",
            };
            Breadcrumbs.Drop(WithheldForV2Operation, name, DeviceAddress);
        }

        /// <summary>Reports a fault of the send path to analytics, once per adapter life.</summary>
        private void PublishStreamFault(Exception ex)
        {
            if (Interlocked.Exchange(ref _streamFaultReported, 1) != 0) return;
            // The exception message goes to analytics as it is, joined to the address and type
            // with "|".
            Breadcrumbs.Drop(StreamFaultOperation, "ProtocolFault", $"{DeviceAddress}|{ex.GetType().Name}|{ex.Message}");
        }
        #endregion
    }
}
