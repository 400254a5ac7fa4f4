/*
 * Runs RDM over a DMX USB Pro style interface. Requests are built with OutputFabric serializers,
 * sent through DeviceInterop, and their replies are read by handlers obtained from DeviceFabric.
 * Discovery locks the endpoint on the OutputHub and broadcasts an unmute. It then splits the 0 to
 * 0xFFFFFFFFFFFF address range with unique-branch requests, confirming each answering address with
 * a mute before searching further. Label queries, firmware paging and reset each send requests
 * addressed to one target, with SourceUid as the sender. Every serialized request consumes the
 * next value of the shared one-byte transaction counter.
 */
using CommunityToolkit.Diagnostics;
using DORMEREL.Devices;
using DORMEREL.Devices.Data;
using DORMEREL.Devices.Data.Rdm;
using DORMEREL.Devices.MessageHandlers;
using DORMEREL.Devices.MessageHandlers.Rdm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using RALBENOR.Output.OutputDevices;
using RALBENOR.Output.OutputDevices.Serializers;

namespace RALBENOR.Output.ProManaged
{
    /// <summary>
    /// Implements IRdmDevice. Frames are built by the injected fabrics and sent through
    /// DeviceInterop.
    /// </summary>
    public sealed class DormerelDmxRdmDevice : IRdmDevice
    {
        /// <summary>
        /// All dependencies are injected, and the constructor rejects null for each of them.
        /// </summary>
        private IDormerelDmxDeviceInterop DeviceInterop { get; }
        private IRalbenorLogger Logger { get; }
        private IDataSelector DataSelector { get; }
        private IDeviceFabric DeviceFabric { get; }
        private IOutputFabric OutputFabric { get; }
        private ITimingProvider TimingProvider { get; }
        /// <summary>
        /// One counter is shared by every request this instance builds. It is post-incremented per
        /// request, so in an unchecked context it wraps from 255 to 0.
        /// </summary>
        private byte _transactionNumber;

        // Use broadcast address as default source
        private byte[] _sourceUid = RdmConstants.BroadcastUid;

        public DormerelDmxRdmDevice(
            IDormerelDmxDeviceInterop deviceInterop,
            IRalbenorLogger logger,
            IDataSelector dataSelector,
            IDeviceFabric deviceFabric,
            IOutputFabric outputFabric,
            ITimingProvider timingProvider)
        {
            Guard.IsNotNull(deviceInterop);
            DeviceInterop = deviceInterop;
            Guard.IsNotNull(logger);
            Logger = logger;
            Guard.IsNotNull(dataSelector);
            DataSelector = dataSelector;
            Guard.IsNotNull(deviceFabric);
            DeviceFabric = deviceFabric;
            Guard.IsNotNull(outputFabric);
            OutputFabric = outputFabric;
            Guard.IsNotNull(timingProvider);
            TimingProvider = timingProvider;
            // The hub is read from OutputFabric once, here. Discovery later uses it for locking
            // and for registering incoming-message handlers.
            OutputHub = OutputFabric.OutputHub;
        }

        /// <summary>
        /// The setter stores the given array reference with no length or null check. Each request
        /// reads SourceUid at the moment its frame is built.
        /// </summary>
        public byte[] SourceUid
        {
            get => _sourceUid;
            set => _sourceUid = value;
        }

        private IOutputHub OutputHub { get; }

        /// <summary>
        /// Returns the handler's parsed reply. The wait is bounded by the 250 ms timeout set in
        /// SendDiscoveryMuteUnMuteAsync.
        /// </summary>
        public async Task<DiscoveryMuteUnMuteResponse> SendDiscoveryMuteAsync(
            IOutputDeviceLocker locker,
            UniqueBranchDescription targetDevice,
            CancellationToken cancellationToken)
        {
            return await SendDiscoveryMuteUnMuteAsync(locker, targetDevice, DiscoveryMuteUnMuteType.Mute, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Mute and unmute share one frame layout and differ only in the parameter id chosen by
        /// GetParameterId and in the response handler. Each call takes a fresh transaction number.
        /// </summary>
        private async Task<DiscoveryMuteUnMuteResponse> SendDiscoveryMuteUnMuteAsync(
            IOutputDeviceLocker locker,
            UniqueBranchDescription targetDevice,
            DiscoveryMuteUnMuteType muteType,
            CancellationToken cancellationToken)
        {
            // Build parameter data based on type
            byte[] source = SourceUid;
            ushort parameterId = DiscoveryMuteUnMuteResponseHandler.GetParameterId(muteType);
            byte[] target = targetDevice.ToBytes();
            var serializer = OutputFabric.CreateDormerelDmxUsbProRdmMessageSerializer(
                DmxUsbProConstants.RdmPacket,
                target,
                source,
                _transactionNumber++,
                RdmConstants.RESPONSE_TYPE_ACK,
                0x10,
                parameterId
            );

            var handler = DeviceFabric.GetDmxUsbProDiscoveryMuteUnMuteResponseHandler(muteType);

            // Unlike the label and firmware requests, this overload passes the locker and a fixed
            // 250 ms timeout. This keeps each probe short while the discovery search sends many of
            // them.
            return
                await DeviceInterop.SendRequestAsync(serializer, handler.Filter, handler, locker, TimeSpan.FromMilliseconds(250), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Broadcasts the unmute so that previously muted devices answer unique-branch requests
        /// again. The reply is awaited but not returned.
        /// </summary>
        public async Task SendRdmDiscoveryUnmuteCommandAsync(
            IOutputDeviceLocker locker,
            CancellationToken cancellationToken)
        {
            await SendDiscoveryMuteUnMuteAsync(locker, new UniqueBranchDescription(RdmConstants.BroadcastUid),
                DiscoveryMuteUnMuteType.UnMute, cancellationToken).ConfigureAwait(false);
        }

        public async Task SendRdmDiscoveryUnmuteCommandAsync(
            CancellationToken cancellationToken)
        {
            // Passes a null locker, so the caller does not hold the endpoint lock during this
            // request.
            await SendRdmDiscoveryUnmuteCommandAsync(null, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs one complete discovery pass and returns the devices whose mute was acknowledged.
        /// Any exception is logged and swallowed, so a failed pass returns whatever was collected
        /// before the failure, possibly an empty array.
        /// </summary>
        public async Task<IEnumerable<UniqueBranchDescription>> DiscoverDevicesAsync(
            CancellationToken cancellationToken)
        {
            var foundDevices = new List<UniqueBranchDescription>();

            var handler = DeviceFabric.GetDmxUsbProDiscoverUniqueBranchResponseHandler();

            // Only logs replies whose address is not yet in foundDevices; it never adds to the
            // list. Additions happen through AddUnique in the search methods.
            void DiscoveryHandler(object _, IMessageDeviceHandler<UniqueBranchDescription>.NewMessageEventArgs args)
            {
                var msg = args.Message;
                if (msg != null && !foundDevices.Contains(msg))
                {
                    string rawHex = BitConverter.ToString(msg.ToBytes());
                    Logger.LogDeviceInterop(
                        $"[RDM DISCOVERY] Device discovery sent / Device discovery hex data returned => {rawHex}");
                }
            }

            handler.NewMessageArrived += DiscoveryHandler;

            var device = DeviceInterop.Endpoint;
            // Stays null if LockAsync throws, and the finally block still passes it to Unlock.
            IOutputDeviceLocker incomedLocker = null;

            try
            {
                incomedLocker = await OutputHub.LockAsync(device, cancellationToken).ConfigureAwait(false);
                Logger.LogDeviceInterop(
                    $"[RDM DISCOVERY] IncomedLocker for device {device} locked");

                // Unmute must precede the search. Devices muted in an earlier pass would otherwise
                // stay silent and never be found.
                await SendRdmDiscoveryUnmuteCommandAsync(incomedLocker, cancellationToken).ConfigureAwait(false);
                // The whole address range is searched in a single call. The returned miss flag is
                // discarded here.
                await DiscoverDevicesAsync(0x000000000000, 0xFFFFFFFFFFFF, device, handler, incomedLocker, foundDevices,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
            finally
            {
                OutputHub.Unlock(device, incomedLocker);
                Logger.LogDeviceInterop(
                    $"[RDM DISCOVERY] IncomedLocker for device {device} unlocked");
            }

            // Distinct is applied again on top of the Contains check in AddUnique.
            return foundDevices.Distinct().ToArray();
        }

        /// <summary>
        /// Searches the range from lowerBound to upperBound, both inclusive, and returns a miss
        /// flag. A cancelled token returns false immediately without sending anything. A range with
        /// no branch reply also returns false, and that range is treated as empty.
        /// </summary>
        private async Task<bool> DiscoverDevicesAsync(
            ulong lowerBound,
            ulong upperBound,
            IDeviceEndpointDescription device,
            IMessageDeviceHandler<UniqueBranchDescription> handler,
            IOutputDeviceLocker locker,
            ICollection<UniqueBranchDescription> foundDevices,
            CancellationToken cancellationToken)
        {
            bool miss = false;
            if (!cancellationToken.IsCancellationRequested)
            {
                // A single-address range is probed directly with a mute instead of a branch
                // request. The address is added when the mute is acknowledged, and miss reports
                // that neither of the two attempts got a reply.
                if (lowerBound == upperBound)
                {
                    DiscoveryMuteUnMuteResponse discoveryMuteResponse = null;
                    UniqueBranchDescription discoveryBranchAddress = null;

                    for (var attempt = 0; attempt < 2; attempt++)
                    {
                        try
                        {
                            discoveryBranchAddress = new UniqueBranchDescription(lowerBound);
                            Logger.LogDeviceInterop("[RDM DISCOVERY] Discovermute to " + BitConverter.ToString(discoveryBranchAddress.ToBytes()));
                            discoveryMuteResponse = await SendDiscoveryMuteAsync(locker, discoveryBranchAddress, cancellationToken).ConfigureAwait(false);

                            if (discoveryMuteResponse is not null)
                            {
                                Logger.LogDeviceInterop(
                                    "[RDM DISCOVERY] Discovery response = SUCCESS " + BitConverter.ToString(discoveryBranchAddress.ToBytes())
                                );
                                AddUnique(foundDevices, discoveryBranchAddress, nameof(discoveryBranchAddress));

                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogException(ex);
                        }
                    }

                    if (discoveryMuteResponse is null)
                    {
                        miss = true;
                    }
                }
                else
                {
                    // One unique-branch request covers the whole range. A null result means no
                    // device replied within two attempts, and the range is not split further.
                    UniqueBranchDescription discoveryBranchAddress = await DiscoverDevicesAsync(lowerBound, upperBound,
                            device, handler, locker, cancellationToken)
                        .ConfigureAwait(false);

                    if (discoveryBranchAddress is not null)
                    {
                        // The address from the branch reply is muted and then re-probed. The
                        // search descends only when ConfirmDeviceAsync reports a miss.
                        miss = await ConfirmDeviceAsync(discoveryBranchAddress.ToUInt64(), device, handler, locker,
                            foundDevices, cancellationToken).ConfigureAwait(false);

                        if (miss)
                        {
                            // This is the floor of (lowerBound + upperBound) / 2 without
                            // overflowing the sum. For example, lowerBound 3 and upperBound 5 give
                            // 1 + 2 + (3 & 5 & 1 = 1) = 4. For the full range, 0 and
                            // 0xFFFFFFFFFFFF give 0x7FFFFFFFFFFF, so the halves start at 0 and at
                            // 0x800000000000.
                            ulong middle = lowerBound / 2 + upperBound / 2 + (lowerBound & upperBound & 1);

                            // The upper half is searched before the lower half, and both halves
                            // are always searched.
                            bool upperMiss = await DiscoverDevicesAsync(middle + 1, upperBound, device, handler, locker,
                                foundDevices, cancellationToken).ConfigureAwait(false);
                            bool lowerMiss = await DiscoverDevicesAsync(lowerBound, middle, device, handler, locker,
                                foundDevices, cancellationToken).ConfigureAwait(false);

                            // A non-short-circuit OR, so both awaited results have already been
                            // computed. The flag is true if either half reported a miss.
                            miss = upperMiss | lowerMiss;
                        }
                    }
                }
            }

            return miss;
        }

        /// <summary>
        /// Mutes the given address with up to two attempts and records it in foundDevices if
        /// acknowledged. It then sends a unique-branch request limited to that single address and
        /// returns true when nothing answers it. The mute result affects only whether the address
        /// is recorded, not the returned flag.
        /// </summary>
        private async Task<bool> ConfirmDeviceAsync(
            ulong address,
            IDeviceEndpointDescription device,
            IMessageDeviceHandler<UniqueBranchDescription> handler,
            IOutputDeviceLocker locker,
            ICollection<UniqueBranchDescription> foundDevices,
            CancellationToken cancellationToken)
        {
            bool miss = false;
            var muteTarget = new UniqueBranchDescription(address);
            DiscoveryMuteUnMuteResponse muteResponse = null;

            for (uint attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    Logger.LogDeviceInterop("[RDM DISCOVERY] Confirm mute to " + BitConverter.ToString(muteTarget.ToBytes()));
                    muteResponse = await SendDiscoveryMuteAsync(locker, muteTarget, cancellationToken).ConfigureAwait(false);

                    if (muteResponse is not null)
                    {
                        Logger.LogDeviceInterop("[RDM DISCOVERY] Confirm response = SUCCESS " + BitConverter.ToString(muteTarget.ToBytes()));
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // Here failures are written through LogDeviceInterop with only the message,
                    // rather than through LogException.
                    Logger.LogDeviceInterop("[RDM DISCOVERY] SendDiscoveryMuteAsync => " + ex.Message);
                }
            }

            if (muteResponse is not null)
            {
                AddUnique(foundDevices, muteTarget, nameof(ConfirmDeviceAsync));
            }

            // Re-probes the single address after the mute. A silent reply here becomes the miss
            // that makes the caller split its range.
            var remaining = await DiscoverDevicesAsync(address, address, device, handler, locker, cancellationToken)
                .ConfigureAwait(false);

            if (remaining is null)
            {
                miss = true;
            }

            Logger.LogDeviceInterop($"{nameof(ConfirmDeviceAsync)} [RDM DISCOVERY] Miss = {miss}");

            return miss;
        }

        /// <summary>
        /// Sends one unique-branch request for the range and returns the first parsed reply, or
        /// null. The handler parameter is passed on by callers but is not read in this method.
        /// </summary>
        private async Task<UniqueBranchDescription> DiscoverDevicesAsync(
            ulong lowerBound,
            ulong upperBound,
            IDeviceEndpointDescription device,
            IMessageDeviceHandler<UniqueBranchDescription> handler,
            IOutputDeviceLocker locker,
            CancellationToken cancellationToken)
        {
            UniqueBranchDescription result = null;

            // The frame holds 12 bytes of the lower bound followed by 12 bytes of the upper bound.
            // Array.Copy throws if either ToBytes result is shorter than 12 bytes.
            byte[] frameData = new byte[24];

            var byteA = new UniqueBranchDescription(lowerBound);
            byte[] bytesA = byteA.ToBytes();
            Array.Copy(bytesA, 0, frameData, 0, 12);

            var branchB = new UniqueBranchDescription(upperBound);
            byte[] bytesB = branchB.ToBytes();
            Array.Copy(bytesB, 0, frameData, 12, 12);

            var branchServer = this.SourceUid;

            // The request is addressed to the broadcast UID because the target is not yet known.
            // The transaction number is consumed once per call, not once per attempt.
            var serializer = OutputFabric.CreateRdmSerializer(
                RdmConstants.BroadcastUid,
                branchServer,
                this._transactionNumber++,
                0x01,
                0x10,
                0x0001,
                frameData
            );

            /* Allow 2 attempts to discover */
            byte[] frame = serializer.Create();
            // Both attempts resend the same frame bytes, including its transaction number.
            for (byte b = 0; b < 2; b++)
            {
                Logger.LogDeviceInterop($"{nameof(DiscoverDevicesAsync)} [RDM TEST UNIQUE BRANCH] LowerBound : {BitConverter.ToString(bytesA)} / UpperBound {BitConverter.ToString(bytesB)}");
                
                try
                {
                    result = await DiscoverDevicesAsync(device, locker, frame, cancellationToken).ConfigureAwait(false);
                    if (result is not null)
                    {
                        break;
                    }
                }
                catch (TimeoutException)
                {
                    // no data was received from the device, just carry on and retry
                }
                catch (Exception ex)
                {
                    Logger.LogDeviceInterop("[RDM ERROR] "+ ex.Message);
                }
            }

            return result;
        }

        /// <summary>
        /// Registers a fresh response handler on the hub, sends the frame, and polls for a reply.
        /// It then unregisters and resets the handler before returning the first reply, or null.
        /// </summary>
        private async Task<UniqueBranchDescription> DiscoverDevicesAsync(IDeviceEndpointDescription description,
            IOutputDeviceLocker locker, byte[] dataFrame, CancellationToken cancellationToken)
        {
            UniqueBranchDescription response = null;

            var handler = DeviceFabric.GetDmxUsbProDiscoverUniqueBranchResponseHandler();

            // Keeps only the first message. Later replies are logged but do not replace it.
            void OnResponse(object _, IMessageDeviceHandler<UniqueBranchDescription>.NewMessageEventArgs args)
            {
                var message = args?.Message;
                if (response is null)
                {
                    response = message;
                }

                if (message is not null)
                {
                    Logger.LogDeviceInterop($"[RDM UNIQUE BRANCH] {message}");
                }
            }

            // Waiting ends as soon as a reply was captured or the handler reports a ready message.
            // MessageReady alone can end the wait with response still null.
            bool IsWaiting() => response is null && !handler.MessageReady;

            handler.NewMessageArrived += OnResponse;

            // The handler is registered before sending so that a fast reply is not lost.
            OutputHub.AddIncomedMessageHandler(description, handler.Filter, handler);

            await DeviceInterop.SendDataAsync(DmxUsbProConstants.UniqueBranch, dataFrame, locker, cancellationToken)
                .ConfigureAwait(false);

            var attempts = 0;

            Logger.LogDeviceInterop($"[RDM TEST UNIQUE BRANCH] Frame sent, discovery result = {response} Listen incoming message = {handler.MessageReady}");

            // Allows at most 100 delays of 10 ms, so the wait is about one second at most. The
            // postfix increment leaves attempts at 101 when the limit is reached.
            while (IsWaiting() && attempts++ < 100)
            {
                Logger.LogDeviceInterop($"[RDM TEST UNIQUE BRANCH] Discovery result = {response} Attempts {attempts} Listen incoming message = {handler.MessageReady}");

                await TimingProvider.DelayAsync(TimeSpan.FromMilliseconds(10), cancellationToken).ConfigureAwait(false);
            }

            Logger.LogDeviceInterop($"[RDM TEST UNIQUE BRANCH] Discovery result = {response} Attempts {attempts} Listen incoming message = {handler.MessageReady}");
            
            // The order of cleanup matters. The handler is unregistered from the hub, then
            // unsubscribed and reset, so the next call starts from a clean handler.
            OutputHub.RemoveIncomedMessageHandler(description, handler.Filter, handler);
            handler.NewMessageArrived -= OnResponse;
            handler.Reset();

            return response;
        }

        /// <summary>
        /// The third argument is only a label written to the log. Null addresses and addresses
        /// already present are logged but not added. Duplicates are detected by the collection's
        /// Contains.
        /// </summary>
        private void AddUnique(ICollection<UniqueBranchDescription> filteredCollection, UniqueBranchDescription discoveryBranchAddress, string bytesBranchAddress)
        {
            string bytesString = discoveryBranchAddress is not null 
                ? BitConverter.ToString(discoveryBranchAddress.ToBytes()) 
                : "null";
    
            Logger.LogDeviceInterop(
                $"{nameof(AddUnique)} [RDM ADD UNIQUE] Adding to collection: {bytesBranchAddress} = {bytesString}"
            );
    
            if (discoveryBranchAddress is not null && !filteredCollection.Contains(discoveryBranchAddress))
            {
                filteredCollection.Add(discoveryBranchAddress);
                Logger.LogDeviceInterop(
                    $"{nameof(AddUnique)} [RDM ADD UNIQUE] Unique address {bytesBranchAddress} = {bytesString} ADDED"
                );
            }
        }
        
        /// <summary>
        /// Sends an empty RdmPacket about every 100 ms until the token is cancelled. Cancellation
        /// is checked once per loop iteration, before the delay.
        /// </summary>
        public async Task PollForRdmDataAsync(IOutputDeviceLocker locker, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                await TimingProvider.DelayAsync(TimeSpan.FromMilliseconds(100), cancellationToken).ConfigureAwait(false);
                await DeviceInterop.SendDataAsync(DmxUsbProConstants.RdmPacket, Array.Empty<byte>(),
                    locker, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Sends one request for the given parameter id using class byte 0x20 and returns the
        /// decoded text. An exception or a null result yields an empty string, never null.
        /// </summary>
        public async Task<string> GetLabelAsync(
            UniqueBranchDescription targetDevice,
            ushort parameterId,
            CancellationToken cancellationToken)
        {
            var branchAddress = targetDevice.ToBytes();
            var sourceDevice = SourceUid;

            var requestSerializer = OutputFabric.CreateDormerelDmxUsbProRdmMessageSerializer(
                DmxUsbProConstants.RdmPacket,
                branchAddress,
                sourceDevice,
                _transactionNumber++,
                RdmConstants.RESPONSE_TYPE_ACK,
                0x20,
                parameterId
            );

            var handler = DeviceFabric.GetDmxUsbProRdmTextHandler(parameterId);

            string resultString = string.Empty;

            try
            {
                Logger.LogDeviceInterop($"[RDM] Sending SendRequestAsync...");
                // This overload passes no locker and no timeout, so any limits come from
                // DeviceInterop.
                resultString = await DeviceInterop.SendRequestAsync(requestSerializer, handler.Filter, handler, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }

            resultString ??= string.Empty;

            return resultString;
        }

        public async Task<string> GetDeviceDescriptionAsync(UniqueBranchDescription targetDevice,
            CancellationToken cancellationToken)
        {
            var branchAddress = targetDevice.ToBytes();

            // GetDeviceDescriptionAsync and the two version-label methods below differ only in the
            // parameter id they pass to GetLabelAsync. Each adds logging around the call.
            var parameterId = RdmConstants.DEVICE_MODEL_DESCRIPTION;
            Logger.LogDeviceInterop($"[RDM] GetDeviceDescriptionAsync to {BitConverter.ToString(branchAddress)} => {parameterId}");

            var result = await GetLabelAsync(targetDevice, parameterId, cancellationToken).ConfigureAwait(false);
            Logger.LogDeviceInterop($"[RDM] GetDeviceDescriptionAsync to {BitConverter.ToString(branchAddress)} => {result}");

            return result;
        }

        public async Task<string> GetBootSoftwareVersionLabelAsync(UniqueBranchDescription targetDevice,
            CancellationToken cancellationToken)
        {
            var branchAddress = targetDevice.ToBytes();

            var parameterId = (ushort)0x00C1;
            Logger.LogDeviceInterop(
                $"[RDM] GetBootSoftwareVersionLabelAsync to {BitConverter.ToString(branchAddress)} => {parameterId}");

            var result = await GetLabelAsync(targetDevice, parameterId, cancellationToken).ConfigureAwait(false);
            Logger.LogDeviceInterop(
                $"[RDM] GetBootSoftwareVersionLabelAsync to {BitConverter.ToString(branchAddress)} => {result}");

            return result;
        }

        public async Task<string> GetSoftwareVersionLabelAsync(UniqueBranchDescription targetDevice,
            CancellationToken cancellationToken)
        {
            var branchAddress = targetDevice.ToBytes();

            var parameterId = RdmConstants.SOFTWARE_VERSION_LABEL;
            Logger.LogDeviceInterop($"[RDM] GetSoftwareVersionLabelAsync to {BitConverter.ToString(branchAddress)} => {parameterId}");

            var result = await GetLabelAsync(targetDevice, parameterId, cancellationToken).ConfigureAwait(false);
            Logger.LogDeviceInterop($"[RDM] GetSoftwareVersionLabelAsync to {BitConverter.ToString(branchAddress)} => {result}");

            return result;
        }

        /// <summary>
        /// Sends the image page by page and reports progress from 0 to 100. The image is rejected
        /// with ArgumentException unless it splits into at least one whole page of
        /// FIRMWARE_PAGE_SIZE bytes. Send failures are not caught here and propagate as exceptions,
        /// and the result is true whenever the loop completes.
        /// </summary>
        public async Task<bool> SendFirmwareAsync(
            UniqueBranchDescription targetDevice,
            byte[] firmware,
            Action<int> progressCallback,
            CancellationToken cancellationToken)
        {
            Guard.IsNotNull(firmware);

            DataSelector.SplitToPages(firmware, RdmConstants.FIRMWARE_PAGE_SIZE,
                out int numPages, out int pageRemainder);
            if (pageRemainder != 0 || numPages == 0)
            {
                throw new ArgumentException(
                    $"Firmware page remainder must be zero for {RdmConstants.FIRMWARE_PAGE_SIZE} (SM800) page lengths.",
                    nameof(firmware));
            }

            bool success = true;
            progressCallback?.Invoke(0);

            var target = targetDevice.ToBytes();
            var source = SourceUid;

            for (var p = 0; p < numPages; p++)
            {
                // For page p the byte range runs from p * FIRMWARE_PAGE_SIZE to the start of the
                // next page. The exact remainder check above keeps the last page inside the array.
                int offset = p * RdmConstants.FIRMWARE_PAGE_SIZE;
                int end = offset + RdmConstants.FIRMWARE_PAGE_SIZE;
                byte[] page = DataSelector.GetPage(firmware, offset, end);

                // The page index is cast to ushort, so an index above 65535 would wrap.
                var sendSerializer = OutputFabric.CreateDormerelDmxUsbProRdmFirmwarePageSerializer(
                    target,
                    source,
                    _transactionNumber++,
                    0x01,
                    (ushort)p,
                    page
                );

                var handler = DeviceFabric.GetDmxUsbProRdmByteHandler(0x0E03);

                Logger.LogDeviceInterop($"[RDM] Sending page {p}...");
                // Each page is awaited before the next is built, so pages are sent strictly in
                // order. The reply byte is only logged and does not change the result.
                byte reply = await DeviceInterop.SendRequestAsync(sendSerializer, handler.Filter, handler, cancellationToken)
                    .ConfigureAwait(false);

                Logger.LogDeviceInterop(
                    $"[RDM] Reply was {reply}");

                // The value is reported after page p is sent but counts only the p pages before
                // it. With 4 pages the callback sees 0, then 0, 25, 50 and 75, then 100 after the
                // loop.
                int progress = (p * 100) / numPages;
                progressCallback?.Invoke(progress);
            }

            progressCallback?.Invoke(100);

            return success;
        }

        /// <summary>
        /// Sends a reset with parameter 1 for hard or 0 for soft, then waits Cvc4ResetDelay before
        /// returning. This way callers do not send the next request before the delay has passed.
        /// </summary>
        public async Task SendResetDeviceAsync(
            UniqueBranchDescription targetDevice,
            bool hard,
            CancellationToken cancellationToken)
        {
            byte resetType = hard ? (byte)1 : (byte)0;
            byte[] parameters = new[] { resetType };

            byte[] target = targetDevice.ToBytes();
            byte[] source = SourceUid;

            // The RDM frame is built first and then wrapped in an RdmPacket device frame. Its
            // parameter bytes contain only the reset type.
            IMessageSerializer sendSerializer = OutputFabric.CreateRdmSerializer(
                target,
                source,
                _transactionNumber++,
                0x01,
                RdmConstants.SET_COMMAND,
                0x0011,
                parameters
            );

            // This line logs through the static SerilogLogger.Instance rather than through the
            // injected Logger.
            SerilogLogger.Instance.LogDeviceInterop($"[RDM] Sending reset {resetType}");

            var resetHandler = DeviceFabric.GetDmxUsbProRdmPayloadExtractor(0x0011);
            byte[] serializedFrame = sendSerializer.Create();
            IMessageSerializer dataToSend =
                OutputFabric.CreateDormerelDmxDeviceSerializer(DmxUsbProConstants.RdmPacket, serializedFrame);

            // The reply is awaited but ignored, and exceptions are not caught here.
            await DeviceInterop.SendRequestAsync(dataToSend, resetHandler.Filter, resetHandler, cancellationToken)
                .ConfigureAwait(false);

            await TimingProvider.DelayAsync(RdmConstants.Cvc4ResetDelay, cancellationToken).ConfigureAwait(false);
        }
    }
}
