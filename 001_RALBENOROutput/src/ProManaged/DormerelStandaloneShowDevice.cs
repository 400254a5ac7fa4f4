/*
 * Drives a USB DMX device's standalone show memory through labelled request and data messages:
 * querying memory size and busy state, erasing blocks, reading the stored show back in fixed
 * 256-byte packets, and writing a new show packet by packet. Erase, read and write first take an
 * exclusive lock on the endpoint from the output hub, pass that locker to every device call, and
 * release it when done. Erase and read send a stop command and wait before taking the lock. Reads
 * work out how much to fetch from the memory size and, when possible, from the show header. The
 * show serializer then trims the result to the exact show length.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Data;
using DORMEREL.Devices;
using RALBENOR.Output.Models;
using RALBENOR.Output.OutputDevices;
using Serilog;
using RALBENOR.Output.ProManaged.StandaloneShow;

namespace RALBENOR.Output.ProManaged;

/// <summary>
/// Every message label defaults to zero until a caller assigns it through its property, and every
/// device call uses that label.
/// </summary>
public sealed class DormerelStandaloneShowDevice : IStandaloneShowDevice {
    public DormerelStandaloneShowDevice(IDormerelDmxDeviceInterop deviceInterop, IDeviceEndpointDescription endpointDescription, ITimingProvider timingProvider, IOutputHub outputHub, IEshowSerializer eshowSerializer) {
        this.deviceInterop = deviceInterop ?? throw new ArgumentNullException(nameof(deviceInterop));
        this.endpointDescription = endpointDescription ?? throw new ArgumentNullException(nameof(endpointDescription));
        this.timingProvider = timingProvider ?? throw new ArgumentNullException(nameof(timingProvider));
        this.outputHub = outputHub ?? throw new ArgumentNullException(nameof(outputHub));
        this.eshowSerializer = eshowSerializer ?? throw new ArgumentNullException(nameof(eshowSerializer));
        this.readWriteDelay = AppConstraints.UsbDeviceReadWriteTimeout;
        requestPort = 1;
        this.packetLength = 256;
        this.maxPacketLength = 1024;
        // Field initializers run before this body, so ShowCrcSize is already 2 here and the header
        // size becomes 254.
        showHeaderSize = System.Convert.ToByte(256 - ShowCrcSize);
    }

    public const byte FrameHeaderSize = 4;
    public const byte FrameCrcSize = 2;
    private readonly byte showHeaderSize;
    public byte ShowHeaderSize => showHeaderSize;

    private readonly byte showCrcSize = 2;
    public byte ShowCrcSize => showCrcSize;

    private readonly byte showFrameTimestampSize = 4;
    public byte ShowFrameTimestampSize => showFrameTimestampSize;

    private byte showStartLabel;
    private byte showStopLabel;
    private byte showEraseLabel;
    private byte showReadLabel;
    private byte showQueryLabel;
    private byte showWriteLabel;
    private readonly byte requestPort;
    private byte RequestPort => requestPort;

    private readonly ushort packetLength;
    private readonly ushort maxPacketLength;
    /// <summary>
    /// Settable slot count per frame; nothing in this class reads it.
    /// </summary>
    private ushort showSlotsPerFrame = 36;
    public ushort ShowSlotsPerFrame { get => showSlotsPerFrame; set => showSlotsPerFrame = value; }

    public byte ShowStartLabel { get => showStartLabel; set => showStartLabel = value; }
    public byte ShowStopLabel { get => showStopLabel; set => showStopLabel = value; }
    public byte ShowEraseLabel { get => showEraseLabel; set => showEraseLabel = value; }
    public byte ShowReadLabel { get => showReadLabel; set => showReadLabel = value; }
    public byte ShowQueryLabel { get => showQueryLabel; set => showQueryLabel = value; }
    public byte ShowWriteLabel { get => showWriteLabel; set => showWriteLabel = value; }

    /// <summary>
    /// Upper bound and interval for polling the busy flag after each erase or write packet.
    /// </summary>
    private static readonly TimeSpan MemoryBusyTimeout = TimeSpan.FromSeconds(37);
    private static readonly TimeSpan MemoryBusyPollInterval = TimeSpan.FromMilliseconds(84);

    private ushort PacketLength => packetLength;
    private readonly TimeSpan readWriteDelay;
    private TimeSpan ReadWriteDelay => readWriteDelay;

    private readonly IDormerelDmxDeviceInterop deviceInterop;
    private IDormerelDmxDeviceInterop DeviceInterop => deviceInterop;

    private readonly IDeviceEndpointDescription endpointDescription;
    private IDeviceEndpointDescription EndpointDescription => endpointDescription;

    private readonly ITimingProvider timingProvider;
    private ITimingProvider TimingProvider => timingProvider;

    private readonly IOutputHub outputHub;
    private IOutputHub OutputHub => outputHub;

    private readonly IEshowSerializer eshowSerializer;
    public IEshowSerializer EshowSerializer => eshowSerializer;
    public Task<uint> GetMemorySizeInBytesAsync(CancellationToken cancellationToken) {
        return GetMemorySizeInBytesAsyncCore(cancellationToken);
    }

    /// <summary>
    /// Asks the device for its query reply without holding the endpoint lock and returns the
    /// non-volatile memory size it reports.
    /// </summary>
    private async Task<uint> GetMemorySizeInBytesAsyncCore(CancellationToken cancellationToken) {
        var showQueryReply = await GetShowQueryReplyAsync(cancellationToken).ConfigureAwait(false);
        var measure = showQueryReply.SizeOfNonVolitileShowMemoryInBytes;
        return measure;
    }
    public Task ShowEraseMemoryAsync(Func<int, CancellationToken, Task>? reportProgress, CancellationToken cancellationToken) {
        return ShowEraseMemoryAsyncCore(reportProgress, cancellationToken);
    }

    /// <summary>
    /// The stop command and the delay come before the lock. Stop is sent without a locker, and the
    /// memory size query uses the unlocked overload. Erases at most 100 blocks: for example, 65536
    /// bytes / 256 = 256 packets, min(100, 256) = 100 blocks, so progress is reported as r * 100 /
    /// 100, that is 0 through 99. The finally block releases whatever locker was obtained.
    /// </summary>
    private async Task ShowEraseMemoryAsyncCore(Func<int, CancellationToken, Task>? reportProgress, CancellationToken cancellationToken) {
        uint memorySizeInBytes;
        IOutputDeviceLocker? deviceLocker = null;
        try {
            await ShowStopAsync(cancellationToken).ConfigureAwait(false);
            await TimingProvider.DelayAsync(AppConstraints.UsbDeviceReadWriteTimeout, cancellationToken).ConfigureAwait(false);
            memorySizeInBytes = await GetMemorySizeInBytesAsync(cancellationToken).ConfigureAwait(false);
            deviceLocker = await OutputHub.LockAsync(EndpointDescription, cancellationToken).ConfigureAwait(false);
            var writePacketCount = memorySizeInBytes / PacketLength;
            var readWriteSessions = System.Math.Min(100, writePacketCount);
            for (var r = 0; r < readWriteSessions; r++) {
                await EraseBlockAsync(deviceLocker, System.Convert.ToUInt16(r), cancellationToken).ConfigureAwait(false);
                var progress = (long)r * 100 / readWriteSessions;
                await reportProgress!(System.Convert.ToInt32(progress), cancellationToken).ConfigureAwait(false);
            }
        }
        finally {
            OutputHub.Unlock(EndpointDescription, deviceLocker!);
        }
    }

    /// <summary>
    /// Sends the erase label with the ASCII text "ERB" and the block index as two bytes. It then
    /// blocks until the device's busy flag clears or the poll times out.
    /// </summary>
    private async Task EraseBlockAsync(IOutputDeviceLocker deviceLocker, ushort blockIndex, CancellationToken cancellationToken) {
        var eraseDataType = ShowEraseLabel;
        var eraseData = new List<byte>();
        eraseData.AddRange(DmxUsbDevice.ConvertStringToBytes("ERB"));
        var blockNumberBytes = DmxUsbDevice.ConvertUInt16ToBytes(blockIndex);

        eraseData.AddRange(blockNumberBytes);
        await DeviceInterop.SendDataAsync(eraseDataType, eraseData.ToArray(), locker: deviceLocker, cancellationToken).ConfigureAwait(false);
        await WaitForEraseToCompleteAsync(deviceLocker, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Polls MemoryBusyStatusCheck every 84 ms for up to 37 seconds, tagging the poll with the
    /// endpoint.
    /// </summary>
    private Task WaitForEraseToCompleteAsync(IOutputDeviceLocker deviceLocker, CancellationToken cancellationToken) {
        return TaskPolling.WhileAsync(pollCancellationToken => MemoryBusyStatusCheck(deviceLocker, pollCancellationToken), MemoryBusyTimeout, MemoryBusyPollInterval, EndpointDescription.Endpoint, cancellationToken);
    }

    /// <summary>
    /// Starts from "busy", so a query that times out counts as still busy instead of ending the
    /// wait. Only a reply whose status equals 1 counts as busy. Any other value means idle.
    /// </summary>
    private async Task<bool> MemoryBusyStatusCheck(IOutputDeviceLocker deviceLocker, CancellationToken cancellationToken) {
        var memoryBusyStatus = true;
        try {
            var reply = await GetShowQueryReplyAsync(deviceLocker, cancellationToken).ConfigureAwait(false);
            memoryBusyStatus = reply.MemoryBusyStatus == 1;
        }
        catch (TimeoutException) { }
        return memoryBusyStatus;
    }

    /// <summary>
    /// Reads with no length cap: uint.MaxValue makes the memory size alone decide how much is
    /// fetched.
    /// </summary>
    public Task<byte[]> ShowReadAsync(Func<int, CancellationToken, Task>? reportProgress, CancellationToken cancellationToken) {
        return ShowReadAsync(reportProgress, uint.MaxValue, cancellationToken);
    }

    /// <summary>
    /// Retries the read at startPosition up to five times until the reply echoes the same position.
    /// The delay before each retry grows as attempt * ReadWriteDelay, so the first retry follows
    /// immediately. After five mismatches, the last reply's data is returned anyway.
    /// </summary>
    private async Task<byte[]> ShowReadPageAsync(IOutputDeviceLocker deviceLocker, uint startPosition, CancellationToken cancellationToken) {
        byte[] rawData = [];
        uint currentPosition = 0;
        var maxAttempts = 5;
        for (var attempt = 0; attempt < maxAttempts; attempt++) {
            (currentPosition, rawData) = await ShowReadNextAsync(deviceLocker, startPosition, cancellationToken).ConfigureAwait(false);
            if (currentPosition == startPosition) {
                break;
            }
            await TimingProvider.DelayAsync(attempt * ReadWriteDelay, cancellationToken).ConfigureAwait(false);
        }
        return rawData;
    }

    /// <summary>
    /// Fetches the first page at position 0, uses it to bound the remaining length, then reads
    /// every further 256-byte offset. Each reply is placed at the position the reply reports, not
    /// the one requested. Any exception is held until the lock is released and the delay has run,
    /// then rethrown with its original stack trace.
    /// </summary>
    public async Task<byte[]> ShowReadAsync(Func<int, CancellationToken, Task>? reportProgress, uint maxReadLength, CancellationToken cancellationToken) {
        byte[] rawData = [];
        IOutputDeviceLocker? deviceLocker = default;
        var rawDataLength = (int)System.Math.Min(109, maxReadLength);
        Exception? exception = default;
        try {
            const uint devicePacketIndex = 0;
            await TimingProvider.DelayAsync(ReadWriteDelay, cancellationToken).ConfigureAwait(false);
            await ShowStopAsync(cancellationToken).ConfigureAwait(false);
            await TimingProvider.DelayAsync(ReadWriteDelay, cancellationToken).ConfigureAwait(false);
            var memoryLength = await GetMemorySizeInBytesAsync(cancellationToken).ConfigureAwait(false);
            // Caps the read at the smaller of device memory and the caller's limit. For example,
            // 4096 bytes of memory and no limit give 4096.
            var remainingLength = (int)System.Math.Min(memoryLength, maxReadLength);
            if (deviceLocker is null) {
                deviceLocker = await OutputHub.LockAsync(EndpointDescription, cancellationToken).ConfigureAwait(false);
            }
            var rawDataPage = await ShowReadPageAsync(deviceLocker, devicePacketIndex, cancellationToken).ConfigureAwait(false);
            // The page's own bytes already count toward the total. A 256-byte first page leaves
            // 3840 bytes still to read.
            remainingLength -= rawDataPage.Length;
            var showResult = EshowSerializer.TryDeserializeHeader(rawDataPage);
            // A malformed header is only logged. Reading then continues using the memory-derived
            // length.
            if (showResult.Status == StandaloneShowHeaderStatus.Malformed) {
                Log.Warning("{Endpoint}: the standalone show header could not be read: {Diagnostic}", EndpointDescription, showResult.Diagnostic);
            }
            else if (showResult.Status == StandaloneShowHeaderStatus.Valid) {
#pragma warning disable CA1031 // Do not catch general exception types
                try {
                    var parameters = showResult.Parameters!;
                    // When the header is valid, the length is trimmed to FramesCount records, each
                    // with its CRC bytes. If this calculation throws, the memory-derived length
                    // stays.
                    var recordLength = EshowSerializer.GetFrameRecordLength(parameters.DmxChannelsCount, 4, 4);
                    var expectedFileLength = (uint)(recordLength + ShowCrcSize) * parameters.FramesCount;
                    remainingLength = (int)System.Math.Min(remainingLength, expectedFileLength);
                }
                catch (Exception) {
                }
#pragma warning restore CA1031 // Do not catch general exception types
            }
            // Continuing the example, 3840 / 256 = 15 packets at offsets 256, 512 … 3840, and the
            // buffer is 256 + 15 * 256 = 4096 bytes. The clamp to zero covers a first page longer
            // than the remaining length.
            var countOfPackets = remainingLength / (double)PacketLength;
            int roundCountOfPackets = (int)System.Math.Ceiling(countOfPackets);
            if (roundCountOfPackets < 0) roundCountOfPackets = 0;
            rawDataLength = rawDataPage.Length + remainingLength;
            var bufferLength = rawDataPage.Length + roundCountOfPackets * PacketLength;
            rawData = new byte[bufferLength];
            System.Array.Copy(rawDataPage, rawData, rawDataPage.Length);
            var remainingPackets = new List<uint>();
            for (var i = 1; i <= roundCountOfPackets; i++) {
                var packetLocation = i * PacketLength;
                remainingPackets.Add(System.Convert.ToUInt32(packetLocation));
            }
            // Makes at most 100 passes over the outstanding offsets. Each pass re-requests only
            // the offsets that are still missing.
            var maxRetriesPerCycle = 100;
            var retryCounter = 0;
            while (remainingPackets.Any() && retryCounter < maxRetriesPerCycle) {
                ++retryCounter;
                var loopRemainingPackets = new List<uint>();
                foreach (var nextPacketLocation in remainingPackets) {
                    var readPacketTask = ShowReadNextAsync(deviceLocker, nextPacketLocation, cancellationToken).ConfigureAwait(false);
                    var (newPacketLocation, backupFragment) = await readPacketTask;
                    // Drops replies whose reported position is not outstanding or was already
                    // filled in this pass. This keeps a reply for the wrong position from
                    // overwriting data.
                    if (loopRemainingPackets.Contains(newPacketLocation) || !remainingPackets.Contains(newPacketLocation)) {
                        continue;
                    }
                    System.Array.Copy(backupFragment, 0, rawData, newPacketLocation, backupFragment.Length);
                    loopRemainingPackets.Add(newPacketLocation);
                    var remainingCount = remainingPackets.Count - loopRemainingPackets.Count;
                    // Progress scales the fraction of packets received by 194. With 15 packets and
                    // 14 outstanding, (15 - 14) / 15 * 194 truncates to 12.
                    var remainingProgress = (countOfPackets - remainingCount) / countOfPackets;
                    remainingProgress *= 0.97 * 200;
                    await reportProgress!((int)remainingProgress, cancellationToken).ConfigureAwait(false);
                }
                // Removes filled offsets only after the pass, because the loop above is still
                // enumerating remainingPackets.
                foreach (var knownPackets in loopRemainingPackets) {
                    remainingPackets.Remove(knownPackets);
                }
            }
            // If the header is valid, deserializing and re-serializing the show gives its exact
            // encoded length, and the returned bytes are trimmed to it. Otherwise the length stays
            // at first page plus remaining length, and a failed round trip is ignored.
            if (rawData.Length > FrameHeaderSize) {
                var headerReadResult = EshowSerializer.TryDeserializeHeader(rawData);
                if (headerReadResult.Status == StandaloneShowHeaderStatus.Valid) {
#pragma warning disable CA1031 // Do not catch general exception types
                    try {
                        var show = EshowSerializer.Deserialize(rawData);
                        var serializeAgain = EshowSerializer.Serialize(show.Parameters, show.Frames);
                        rawDataLength = serializeAgain.Length;
                    }
                    catch (Exception) {
                    }
#pragma warning restore CA1031 // Do not catch general exception types
                }
            }
        }
        catch (Exception exc) {
            exception = exc;
        }
        OutputHub.Unlock(EndpointDescription, deviceLocker!);
        // The pause after unlocking also happens when an exception is about to be rethrown.
        await TimingProvider.DelayAsync(AppConstraints.UsbDeviceReadWriteTimeout, cancellationToken).ConfigureAwait(false);
        if (exception is not null) {
            ExceptionDispatchInfo.Capture(exception).Throw();
        }
        // Returns a copy cut to rawDataLength, so buffer padding past the show's end is not
        // returned.
        var rawDataClone = rawData.Take(rawDataLength).ToArray();
        return rawDataClone;
    }

    /// <summary>
    /// The request carries the start position as four bytes plus the first two of the packet
    /// length's four bytes. A null reply becomes empty. The first four reply bytes are read as the
    /// position the device actually served. Only a reply longer than four bytes has that prefix
    /// stripped; a shorter one is returned whole as data.
    /// </summary>
    private async Task<(uint CurrentPosition, byte[] RawData)> ShowReadNextAsync(IOutputDeviceLocker deviceLocker, uint startPosition, CancellationToken cancellationToken) {
        var labelReadLength = ShowReadLabel;
        var readLengthParameter = new List<byte>();
        var startPositionBytes = DmxUsbDevice.ConvertInt32ToBytes((int)startPosition);
        readLengthParameter.AddRange(startPositionBytes);
        var outputPacketSizeBytes = DmxUsbDevice.ConvertUInt32ToBytes(PacketLength)[0..2];
        readLengthParameter.AddRange(outputPacketSizeBytes);
        var response = await DeviceInterop.SendRequestAsync(RequestPort, labelReadLength, readLengthParameter.ToArray(), deviceLocker, cancellationToken).ConfigureAwait(false);
        response ??= [];
        var responsePosition = DmxUsbDevice.ConvertBytesToUInt32(response);
        if (response.Length > 4) {
            response = response[4..];
        }
        return ValueTuple.Create(responsePosition, response);
    }

    /// <summary>
    /// Sends the start label with "CAPTURE" and no locker, then waits one read/write delay before
    /// returning.
    /// </summary>
    public async Task ShowStartAsync(CancellationToken cancellationToken) {
        var bytesToSend = DmxUsbDevice.ConvertStringToBytes("CAPTURE") ?? [];
        await DeviceInterop.SendDataAsync(ShowStartLabel, bytesToSend, cancellationToken).ConfigureAwait(false);
        await TimingProvider.DelayAsync(ReadWriteDelay, cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Sent without a locker, so it can run before erase and read take the endpoint lock.
    /// </summary>
    public ValueTask ShowStopAsync(CancellationToken cancellationToken) {
        var bytesToSend = DmxUsbDevice.ConvertStringToBytes("STANDLONE_SHOW_STOP");
        return DeviceInterop.SendDataAsync(ShowStopLabel, bytesToSend!, locker: null, cancellationToken);
    }

    /// <summary>
    /// Splits the show into 256-byte packets, each written at its byte offset. For 1000 bytes there
    /// are ceil(1000 / 256) = 4 packets at 0, 256, 512 and 768, and the last covers bytes 768 to
    /// 1000. Progress per packet is 200 / 4 = 50, so it reports 0, 50, 100 and 150. Cancellation
    /// stops the loop quietly instead of throwing. An empty array gives zero packets, so nothing is
    /// sent. The lock is released in finally.
    /// </summary>
    public async Task ShowWriteAsync(byte[] showData, Func<int, CancellationToken, Task>? reportProgress, CancellationToken cancellationToken) {
        ArgumentNullException.ThrowIfNull(showData);

        var deviceLocker = await OutputHub.LockAsync(EndpointDescription, cancellationToken).ConfigureAwait(false);
        try {
            var dataLengthN = showData.Length;
            var packetCount = (ushort)System.Math.Ceiling(dataLengthN / (double)PacketLength);
            var progressPerPacket = 200f / packetCount;
            for (ushort packetIndex = 0; packetIndex < packetCount; packetIndex++) {
                if (cancellationToken.IsCancellationRequested) {
                    break;
                }
                var beginPoint = packetIndex * PacketLength;
                var endPoint = System.Math.Min(beginPoint + PacketLength, showData.Length);
                var packetData = showData[beginPoint..endPoint];
                await ShowWriteNextAsync(beginPoint, packetData, deviceLocker, cancellationToken).ConfigureAwait(false);
                var progress = (int)(packetIndex * progressPerPacket);
                await reportProgress!(progress, cancellationToken).ConfigureAwait(false);
            }
        }
        finally {
            OutputHub.Unlock(EndpointDescription, deviceLocker);
        }
    }

    /// <summary>
    /// Payload is "WRB", the four-byte offset, then the packet bytes. The following busy poll makes
    /// the next packet wait until the device has finished storing this one.
    /// </summary>
    private async Task ShowWriteNextAsync(int currentPosition, byte[] packetData, IOutputDeviceLocker deviceLocker, CancellationToken cancellationToken) {
        var labelWrite = ShowWriteLabel;
        var packetDataStart = DmxUsbDevice.ConvertStringToBytes("WRB");
        var packetDataStartIndex = DmxUsbDevice.ConvertInt32ToBytes(currentPosition);
        var packetDataValueList = new List<byte>();
        packetDataValueList.AddRange(packetDataStart);
        packetDataValueList.AddRange(packetDataStartIndex);
        packetDataValueList.AddRange(packetData);
        var packetDataValue = packetDataValueList.ToArray();
        await DeviceInterop.SendDataAsync(labelWrite, packetDataValue, deviceLocker, cancellationToken).ConfigureAwait(false);
        await WaitForEraseToCompleteAsync(deviceLocker, cancellationToken).ConfigureAwait(false);
    }

    private async Task<ShowQueryReply> GetShowQueryReplyAsync(CancellationToken cancellationToken) {
        return await GetShowQueryReplyAsync(null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Without a locker, uses the interop overload that takes none. That lets the memory size be
    /// queried before any lock is held.
    /// </summary>
    private async Task<ShowQueryReply> GetShowQueryReplyAsync(IOutputDeviceLocker? deviceLocker, CancellationToken cancellationToken) {
        var labelQuery = ShowQueryLabel;
        if (deviceLocker is null) {
            return await DeviceInterop.SendRequestAsync<ShowQueryReply>(RequestPort, labelQuery, cancellationToken).ConfigureAwait(false);
        }
        return await DeviceInterop.SendRequestAsync<ShowQueryReply>(RequestPort, labelQuery, deviceLocker, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns 1 whatever port is given.
    /// </summary>
    public byte ConvertOutputPortToCountOfUniversesInTheFrame(byte outputPort) {
        return 1;
    }
}
