/*
 * Drives a DMX USB Pro style widget. It reads and caches the widget's serial number and hardware
 * revision, sends DMX frames, and flashes new firmware page by page. The constructor wires the
 * device up through the classificator and hub, and picks a firmware converter from the config that
 * a later revision query replaces. A firmware update prepares the image, takes the hub lock for
 * the endpoint, switches the device into flasher mode, then writes each page with retries,
 * releasing the lock in every case. Request methods take an optional locker, so calls made under
 * the update's lock and ordinary calls share one path.
 */
using System.Text;
using System.Text.Json.Serialization;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using RALBENOR.Output.Exceptions;
using RALBENOR.Output.OutputDevices;
using RALBENOR.Output.OutputDevices.Serializers;
using RALBENOR.Output.ProManaged.FirmwareConverters;
using DORMEREL.Devices;
using DORMEREL.Devices.Data;
using DORMEREL.Devices.Exceptions;
using DORMEREL.Devices.MessageFilters;
using DORMEREL.Devices.MessageHandlers;
using DORMEREL.Devices.Serialization;
using Serilog;
using static RALBENOR.Data.Logger.SerilogLogger;

namespace RALBENOR.Output.ProManaged
{
    /// <summary>
    /// Subclasses supply GetFirmwareVersionAsync. The cached serial number and hardware revision
    /// belong to each instance, so every device object queries its own widget.
    /// </summary>
    public abstract class ProManagedDevice : IProManagedDevice
    {
        /// <summary>The label a DMX frame is sent with (send DMX packet request).</summary>
        protected const byte DmxChannelsMsg = DmxUsbProConstants.SEND_DMX_PACKET_REQUEST_LABEL;
        private readonly IOutputDeviceClassificator _deviceClassificator;
        private readonly IOutputHub _outputHub;
        private readonly IDeviceEndpointDescription _endpointDescription;
        private readonly IDormerelDmxDeviceInterop _deviceInterop;
        private readonly IOutputFabric _outputFabric;
        /// <summary>
        /// Passed with the label on serial-number, hardware-version and flash-page requests; DMX
        /// frames and the flasher-mode request are sent without it.
        /// </summary>
        private readonly int _labelOffset;
        private readonly OutputConfig _config;

        public abstract Task<FirmwareDescription> GetFirmwareVersionAsync(CancellationToken cancellationToken);

        protected IOutputDeviceClassificator DeviceClassificator => _deviceClassificator;
        protected IOutputHub OutputHub => _outputHub;
        public IDeviceEndpointDescription EndpointDescription => _endpointDescription;
        protected IDormerelDmxDeviceInterop DeviceInterop => _deviceInterop;
        protected IOutputFabric OutputFabric => _outputFabric;
        public int LabelOffset => _labelOffset;
        /// <summary>
        /// Chosen from the config alone in the constructor and replaced when the hardware revision
        /// is queried, so page size and firmware preparation depend on whether that query has
        /// already run.
        /// </summary>
        protected IFirmwareConverter FirmwareConverter { get; private set; }
        protected OutputConfig Config => _config;

        public ProManagedDevice(
            IOutputDeviceClassificator outputDeviceClassificator,
            OutputConfig config,
            IOutputHub outputHub,
            int labelOffset,
            IOutputFabric outputFabric)
        {
            // Assignment order matters here. Config must be set before the endpoint description is
            // built from it, and the endpoint must exist before the interop is created for it. The
            // first converter uses the outputFabric argument because _outputFabric, with its
            // fallback to OutputFabric.Instance, is only filled at the end.
            Guard.IsNotNull(outputDeviceClassificator);
            _deviceClassificator = outputDeviceClassificator;
            Guard.IsNotNull(outputHub);
            _outputHub = outputHub;
            _labelOffset = labelOffset;
            Guard.IsNotNull(config);
            _config = config;
            FirmwareConverter = DeviceClassificator.GetFirmwareConverter(config, outputFabric?.TimingProvider);
            Log.Information($"New DMX USB device - {FirmwareConverter}");
            _endpointDescription = OutputHub.CreateDeviceEndpointDescription(Config);
            _deviceInterop = DeviceClassificator.CreateDormerelDmxDeviceInterop(EndpointDescription);
            _outputFabric = outputFabric ?? RALBENOR.Output.OutputFabric.Instance;
        }

        /// <summary>
        /// Null until the first successful query; after that the cached answer is returned without
        /// touching the device.
        /// </summary>
        protected DmxSerialNumberResponse? SerialNumber { get; private set; }

        public async Task<DmxSerialNumberResponse> GetSerialNumberAsync(IOutputDeviceLocker deviceLocker, CancellationToken cancellationToken)
        {
            try
            {
                if (!SerialNumber.HasValue)
                {
                    var requestLabel = DmxUsbProConstants.GET_WIDGET_SERIAL_NUMBER_LABEL;
                    var deviceSerialNumber =
                        await DeviceInterop
                            .SendRequestAsync<DmxSerialNumberResponse>(LabelOffset, requestLabel, deviceLocker, cancellationToken)
                            .ConfigureAwait(false);
                    SerialNumber = deviceSerialNumber;
                }
                return SerialNumber.Value;
            }
            catch (InvalidDeviceAnswerException)
            {
                // An InvalidDeviceAnswerException passes through unchanged. Any other exception,
                // cancellation included, is logged and replaced by one with an empty answer, so
                // callers only need to catch that one type.
                throw;
            }
            catch (Exception e)
            {
                Log.Error(e, "Cannot get serial number");
                throw new InvalidDeviceAnswerException([]);
            }
        }

        /// <summary>
        /// Sends with a null locker; this overload does not take the hub lock itself.
        /// </summary>
        public virtual async Task<DmxSerialNumberResponse> GetSerialNumberAsync(CancellationToken cancellationToken)
        {
            return await GetSerialNumberAsync(null, cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Zero means no revision is cached yet, so a device that answers 0 is queried again on
        /// each call.
        /// </summary>
        private byte _hardwareVersion;

        public virtual async Task<byte> QueryHardwareVersionAsync(IOutputDeviceLocker deviceLocker, CancellationToken cancellationToken)
        {
            byte hardwareVersion = _hardwareVersion;
            if (_hardwareVersion == 0)
            {
                var requestLabel = DmxUsbProConstants.QUERY_HARDWARE_VERSION_LABEL;
                hardwareVersion = await
                    DeviceInterop
                    .SendRequestAsync<byte>(LabelOffset, requestLabel, deviceLocker, cancellationToken)
                    .ConfigureAwait(false);

                Log.Information($"Hardware revision {hardwareVersion}");

                // Swaps in a converter chosen from the config type plus the revision, each time
                // the device is actually queried.
                FirmwareConverter = DeviceClassificator.GetFirmwareConverter(Config.Type, hardwareVersion, OutputFabric?.TimingProvider);
                _hardwareVersion = hardwareVersion;
            }

            Log.Information($"Hardware version {hardwareVersion}");

            return hardwareVersion;
        }

        public virtual async Task<byte> QueryHardwareVersionAsync(CancellationToken cancellationToken)
        {
            return await QueryHardwareVersionAsync(null, cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// reportProgress is called directly for every page, so it must not be null; reportPhase is
        /// optional. Phases are reported as Preparing, EnteringUpdateMode, Writing.
        /// </summary>
        public virtual async Task UpdateFirmwareAsync(byte[] encryptedFirmware, Action<int> reportProgress, CancellationToken cancellationToken, Action<ProFirmwareUpdatePhase> reportPhase = null)
        {
            Guard.IsNotNull(encryptedFirmware);
            // The revision query here runs with no locker, before the hub lock is taken, and DIN
            // Pixie 2 hardware is refused before anything is written.
            if (DeviceClassificator.IsPixieDriver(Config))
            {
                var hardwareVersion = await QueryHardwareVersionAsync(cancellationToken)
                    .ConfigureAwait(false);
                if (DeviceClassificator.IsDinPixie2(Config, hardwareVersion))
                    throw new InvalidOperationException("V4 pixie require additional firmware");
            }

            reportPhase?.Invoke(ProFirmwareUpdatePhase.Preparing);

            // Preparation happens before locking, so a failing conversion leaves the endpoint
            // untouched. It uses whichever converter is current, which the revision query just
            // above may have replaced.
            byte[] firmware = await FirmwareConverter.PrepareFirmwareForDeviceAsync(encryptedFirmware, cancellationToken)
                .ConfigureAwait(false);

            // The lock is released in the finally block, whether all pages are written or an
            // exception is rethrown.
            IOutputDeviceLocker locker = await OutputHub.LockAsync(EndpointDescription, cancellationToken)
                .ConfigureAwait(false);

            var logger = Instance;
            try
            {
                reportPhase?.Invoke(ProFirmwareUpdatePhase.EnteringUpdateMode);
                await EnterFlasherMode(locker, cancellationToken).
                    ConfigureAwait(false);

                reportPhase?.Invoke(ProFirmwareUpdatePhase.Writing);

                int pageSize = FirmwareConverter.PageSize;
                // Integer division: for example, 10,240 bytes with a 256-byte page gives 40 pages,
                // and bytes past the last full page are not sent. With zero pages the loop does
                // not run.
                int numPages = firmware.Length / pageSize;

                // Each page adds 100/numPages percent. With 40 pages that is 2.5, and the
                // truncating cast reports 2, 5, 7, 10 … up to 100 after the last page.
                var progressToReport = 100.0d / numPages;
                var totalProgress = 0.0d;

                for (var pageIndex = 0; pageIndex < numPages; pageIndex++)
                {
                    int startPos = pageIndex * pageSize;
                    int endPos = startPos + pageSize;
                    // The range slice copies exactly pageSize bytes into a new array for this
                    // page.
                    var currentPage = firmware[startPos..endPos];
                    logger.LogDeviceInterop($"{"Writing page"}\t{pageIndex}/{numPages}");
                    await WriteNextFlashPage(currentPage, locker, cancellationToken)
                        .ConfigureAwait(false);

                    totalProgress += progressToReport;
                    reportProgress((int)totalProgress);
                }
            }
            catch (Exception e)
            {
                logger.LogException(e);
                logger.LogInfo("Closing import");
                throw;
            }
            finally
            {
                OutputHub.Unlock(EndpointDescription, locker);
            }
        }

        /// <summary>
        /// The request is sent on both passes with a 4-second timeout each. A failure triggers a
        /// hub reconnect and is not rethrown, so the method returns normally even if both passes
        /// fail.
        /// </summary>
        private async Task EnterFlasherMode(IOutputDeviceLocker locker, CancellationToken cancellationToken)
        {
            SerilogLogger.Instance.LogInfo("[ProManagedDevice] Sending ERFUSB_REQ_ENTER_FLASHER_MODE");
            var serializer = OutputFabric.CreateDormerelDmxDeviceSerializer(1);
            var messageFilter = new ReturnAllMessageFilter();
            // The handler hands the raw answer bytes back unchanged.
            var messageHandler = new DeviceMessageTypeHandler<byte[]>(messageFilter, answer => answer);
            var attempts = 2;

            for (var attempt = 0; attempt < attempts; attempt++)
            {
                try
                {
                    await DeviceInterop
                        .SendRequestAsync<byte[]>(serializer, messageFilter, messageHandler, locker, TimeSpan.FromSeconds(4), cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    Log.Error(e, "Cannot enter flasher mode, reconnecting");
                    await OutputHub
                        .ReconnectAsync(EndpointDescription, cancellationToken)
                        .ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Retries one page up to 84 times. A "v" answer means wait 37 ms and send the same page
        /// again. An answer starting with 'x' ends the method, and any other first character throws
        /// at once.
        /// </summary>
        private async Task WriteNextFlashPage(byte[] page, IOutputDeviceLocker locker, CancellationToken cancellationToken)
        {
            const byte requestLabel = 2;
            var pageAttempts = 84;

            var exceptions = new List<Exception>();
            for (var pageAttempt = 0; pageAttempt < pageAttempts; pageAttempt++)
            {
                try
                {
                    var response = await
                        DeviceInterop
                        .SendRequestAsync<DmxUsbProgramFlashPageResponse>(LabelOffset, requestLabel, page, locker, cancellationToken)
                        .ConfigureAwait(false);

                    var serializer = DataSerializer.Instance;
                    var buffer = serializer.ToBytes(response);
                    // The typed response is turned back into bytes and read as ASCII so its
                    // characters can be compared. An empty answer makes First() throw
                    // InvalidOperationException, which is not caught here.
                    var responseString = Encoding.ASCII.GetString(buffer);

                    if (responseString.Equals("v"))
                    {
                        await Task
                            .Delay(37, cancellationToken)
                            .ConfigureAwait(false);
                        continue;
                    }

                    if (!responseString.First().Equals("x".First()))
                    {
                        throw new CannotWriteFirmwarePageException($"Cannot write firmware block at[{pageAttempt}] - UsbProReponse {responseString}", new AggregateException(exceptions));
                    }

                    return;
                }
                catch (InvalidDeviceAnswerException e)
                {
                    // Invalid answers are collected for the final AggregateException. A single 'p'
                    // byte only gets its own log line and is then retried like any other.
                    if (CorruptedDeviceAnswer(e?.Answer))
                        Log.Information("Validation failed, page retry");
                    exceptions.Add(e);
                }
                catch (TimeoutException e)
                {
                    // Timeouts are logged and retried after the same 37 ms pause, but they are not
                    // added to the collected exceptions.
                    Log.Information(e.Message);
                    await Task
                        .Delay(37, cancellationToken)
                        .ConfigureAwait(false);
                }
            }

            // Reached only after all 84 attempts ended in "v", an invalid answer or a timeout. The
            // message is empty, and the inner exception holds the invalid answers gathered.
            throw new CannotWriteFirmwarePageException(string.Empty, new AggregateException(exceptions));
        }

        /// <summary>
        /// True only for an answer of exactly one byte equal to 'p' (0x70); null, empty or longer
        /// arrays such as "pp" give false.
        /// </summary>
        public static bool CorruptedDeviceAnswer(byte[] data)
        {
            bool result = false;
            if (data != null && data.Length == 1 && data[0] == 'p')
            {
                result = true;
            }
            else
            {
                result = false;
            }
            return result;
        }

        public virtual async ValueTask SendDmxAsync(byte[] dmx, CancellationToken cancellationToken)
        {
            // Frames use the fixed DmxChannelsMsg label and carry no LabelOffset or locker.
            await DeviceInterop
                .TrySendFrameAsync(DmxChannelsMsg, dmx, cancellationToken)
                .ConfigureAwait(false);
        }
        public virtual async ValueTask SendDmxAsync(ushort universeId, byte[] dmx, CancellationToken cancellationToken)
        {
            // The universe id is ignored, so every universe goes out through the same single-frame
            // path.
            await SendDmxAsync(dmx, cancellationToken);
        }
    }
}
