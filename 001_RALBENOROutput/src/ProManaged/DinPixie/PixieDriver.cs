using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Data.Enums;
using RALBENOR.Output.OutputDevices;
using RALBENOR.Output.ProManaged.StandaloneShow;
using DORMEREL.Devices.Data;

namespace RALBENOR.Output.ProManaged.DinPixie
{
    /// <summary>
    /// Device driver wrapper for a DinPixie 2.
    /// It supports two output universes (Port 1 and 2), irrespective of the assembly (1 univ per assembly) or the configured start addresses for both.
    /// - Color order
    /// - Group size (allow longer strips to be daisy chained together)
    /// - Frame slots from stored programs
    /// 
    /// This device is intended as the main output interface.
    /// </summary>
    public sealed class PixieDriver : ProManagedDevice, IPixieDriver
    {
        /// <summary>
        /// Label for Query command on Standalone Show.
        /// </summary>
        public const byte SHOW_QUERY_LABEL = 0x7;
        /// <summary>
        /// Label for Erase command on Standalone Show.
        /// </summary>
        public const byte SHOW_ERASE_LABEL = 0x8;
        /// <summary>
        /// Label for Write command on Standalone Show.
        /// </summary>
        public const byte SHOW_WRITE_LABEL = 0x8;
        /// <summary>
        /// Label for Read command on Standalone Show.
        /// </summary>
        public const byte SHOW_READ_LABEL = 0x9;
        /// <summary>
        /// Label for Start command on Standalone Show.
        /// </summary>
        public const byte SHOW_START_LABEL = 0x8;
        /// <summary>
        /// Label for Stop command on Standalone Show.
        /// </summary>
        public const byte SHOW_STOP_LABEL = 0x8;
        /// <summary>
        /// Standalone Show File Format.
        /// </summary>
        public const string StandaloneShowFileFormatVersion = "PSA1";
        /// <summary>
        /// DinPixie2's hardware version byte.
        /// </summary>
        public const int DinPixie2HardwareVersion = 0x32;
        /// <summary>
        /// Standalone Show File Extension.
        /// </summary>
        public const string StandaloneShowFileExtension = @"pshow";
        /// <summary>
        /// Minmum record size. Usually the amount of channels for a whole LED strip.
        /// </summary>
        public const ushort StandaloneShowNumberBytesPerFrameRecordMin = 1;
        /// <summary>
        /// Maximum size for Mini Pixie.
        /// </summary>
        public const ushort StandaloneShowNumberBytesPerFrameRecordMax = 510;
        /// <summary>
        /// Maximum size for DinPixie2.
        /// </summary>
        public const ushort StandaloneShowNumberBytesPerFrameRecordMaxForDinPixie2 = 512;
        /// <summary>
        /// Maximum channels per LED strip that this driver/software will managed.
        /// </summary>
        public const int MaxRgbChannels = 510;
        /// <summary>
        /// Maximum channels per LED strip that this driver/software will managed.
        /// </summary>
        public const int MaxRgbwChannels = 512;
        /// <summary>
        /// Up to 4 LED strips. This driver warns you if you are configuring a personality that is exceeding this amount based on your board type.
        /// For example, DinPixie2 board model only support every odd universe of our 8. E.g. Universes 1..9 and 17..25.
        /// </summary>
        public const int MaxOutputUniversesCount = 4;
        /// <summary>
        /// Invalid control byte used to return an error that the control byte could not be found in the table to convert from output universe to control byte.
        /// </summary>
        public const byte InvalidControlByte = 0xff;

        private readonly IPixieDriverAssistant PixieDriverAssistant;
        private readonly IStandaloneShowDevice StandaloneShowDevice;

        public RALBENOR.Output.ProManaged.StandaloneShow.IEshowSerializer? EshowSerializer => this.StandaloneShowDevice.EshowSerializer;

        /// <summary>
        /// These defaults apply until a 0x32 hardware version is reported, which replaces them.
        /// </summary>
        private DinPixie2SetParameters _defaultParameters = new()
        {
            CommonParameters = new PixieDriverSetParameters()
            {
                BoardPersonality = BoardPersonality.BasicCombined,
                LedStripPixelGroupSize = 1,
                OutputPixelOrder = PixelOrderingType.RGB,
                LedStripType = 2,
                StartStoredShowOnLossOfDmx = NoYesType.No,
                Dmx1StartAddress = 0,
                Dmx2StartAddress = 0,
                BlackoutAllLedStripsOnLossOfDmx = NoYesType.No,
                DmxPixelCountForOutput1 = 160,
                DmxPixelCountForOutput2 = 160,
            }
        };

        public PixieDriver(
            IOutputDeviceClassificator deviceClassificator,
            OutputConfig config,
            IOutputHub outputHub,
            IOutputFabric outputFabric,
            IPixieDriverAssistant? assistant = null)
            : base(deviceClassificator, config, outputHub, 1, outputFabric)
        {
            // The standalone show device is created once from the config, and all show operations
            // below are forwarded to it.
            this.StandaloneShowDevice = this.DeviceClassificator.CreateStandaloneShowDevice(config);
            // When no assistant is injected, a default PixieDriverAssistant does the control byte
            // and frame building.
            this.PixieDriverAssistant = assistant ?? new PixieDriverAssistant();
        }

        private IPixieDriverAssistant PixieDriverAssistant_ => this.PixieDriverAssistant;

        private IStandaloneShowDevice StandaloneShowDevice_ => this.StandaloneShowDevice;

        public DinPixie2SetParameters DefaultParameters
        {
            get => this._defaultParameters;
            private set => this._defaultParameters = value;
        }

        /// <summary>
        /// 510 + 1 = 511 slots per frame, taken from the Mini Pixie record maximum whatever the
        /// hardware version.
        /// </summary>
        public ushort ShowSlotsPerFrame => PixieDriver.StandaloneShowNumberBytesPerFrameRecordMax + 1;
        public byte ShowFrameTimestampSize => this.StandaloneShowDevice_.ShowFrameTimestampSize;
        public byte ShowCrcSize => this.StandaloneShowDevice_.ShowCrcSize;
        public byte ShowHeaderSize => this.StandaloneShowDevice_.ShowHeaderSize;

        private DinPixie2GetParameters? _currentParameters = null;

        /// <summary>
        /// Contains the last set of parameters the driver read from the device on the last GetParametersAsync call.
        /// </summary>
        public DinPixie2GetParameters? CurrentParameters
        {
            get => this._currentParameters;
            private set => this._currentParameters = value;
        }

        private bool _isFullCapabilities;

        private bool FullRead
        {
            get { return this._isFullCapabilities; }
            set { this._isFullCapabilities = value; }
        }

        public override async Task<byte> QueryHardwareVersionAsync(IOutputDeviceLocker? deviceLocker, CancellationToken cancellationToken)
        {
            byte result = await base.QueryHardwareVersionAsync(deviceLocker, cancellationToken).ConfigureAwait(false);
            // Only hardware version 0x32 turns on full parameter reads and swaps in defaults with
            // LED strip type 0x0c. Any other version keeps strip type 2 and the short parameter
            // layout. FullRead is never cleared in this class.
            if (result == PixieDriver.DinPixie2HardwareVersion)
            {
                FullRead = true;
                this.DefaultParameters = new()
                {
                    CommonParameters = new PixieDriverSetParameters()
                    {
                        BoardPersonality = BoardPersonality.BasicCombined,
                        LedStripPixelGroupSize = 1,
                        OutputPixelOrder = PixelOrderingType.RGB,
                        LedStripType = 0x0c, // WS2812
                        StartStoredShowOnLossOfDmx = NoYesType.No,
                        Dmx1StartAddress = 0,
                        Dmx2StartAddress = 0,
                        BlackoutAllLedStripsOnLossOfDmx = NoYesType.No,
                        DmxPixelCountForOutput1 = 160,
                        DmxPixelCountForOutput2 = 160,
                    }
                };
            }
            return result;
        }

        public override async Task<byte> QueryHardwareVersionAsync(CancellationToken cancellationToken)
        {
            // Calls the locking overload with no locker, so the FullRead and default-parameter
            // update still happens.
            return await this.QueryHardwareVersionAsync(null, cancellationToken).ConfigureAwait(false);
        }

        /// <inheritdoc/>
        public async Task<DinPixie2GetParameters> GetParametersAsync(CancellationToken cancellationToken)
        {
            const byte GET_PARAM_MSG_ID = 5;
            DinPixie2GetParameters device;
            // Until QueryHardwareVersionAsync has seen version 0x32, the short
            // PixieDriverGetParameters reply layout is expected. Reading the wrong layout would
            // misparse the reply.
            if (this.FullRead)
            {
                device = await base.DeviceInterop.SendRequestAsync<DinPixie2GetParameters>(1, GET_PARAM_MSG_ID, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                // The short reply is copied into the full structure. Fields it does not carry keep
                // the values from a freshly constructed DinPixie2GetParameters.
                device = new DinPixie2GetParameters();
                PixieDriverGetParameters smallParams = await base.DeviceInterop.SendRequestAsync<PixieDriverGetParameters>(1, GET_PARAM_MSG_ID, cancellationToken).ConfigureAwait(false);
                device.Firmware = smallParams.Firmware;
                device.NumberOfLedStripUpdateMessagesThatHaveBeenDropped = smallParams.NumberOfLedStripUpdateMessagesThatHaveBeenDropped;
                device.Parameters.CommonParameters = smallParams.Parameters;
            }

            // The cache is replaced only after a reply has been read. If the request throws, the
            // previous CurrentParameters stays.
            this.CurrentParameters = device;
            return device;
        }

        /// <inheritdoc/>
        public async Task<byte[]> GetParametersRawAsync(CancellationToken cancellationToken)
        {
            const byte GET_PARAM_MSG_ID = 5;
            // A null reply is turned into a TimeoutException. The request carries an empty payload
            // and returns the raw bytes without parsing.
            byte[] result = await this.DeviceInterop.SendRequestAsync(1, GET_PARAM_MSG_ID, [], cancellationToken).ConfigureAwait(false)
                ?? throw new TimeoutException($"It timed out on {nameof(GetParametersAsync)}.");
            return result;
        }

        /// <inheritdoc/>
        public async Task<DinPixie2GetParameters> SetParametersAsync(DinPixie2SetParameters parameters, CancellationToken cancellationToken)
        {
            const byte SET_PARAM_MSG_ID = 0x0f;
            // The layout sent must match the one GetParametersAsync reads back. Full parameters go
            // only to 0x32 hardware, and everything else gets just the common block.
            if (this.FullRead)
            {
                await base.DeviceInterop.SendDataAsync(SET_PARAM_MSG_ID, parameters, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await base.DeviceInterop.SendDataAsync(SET_PARAM_MSG_ID, parameters.CommonParameters, cancellationToken).ConfigureAwait(false);
            }

            // Reading back returns what the device actually holds and refreshes CurrentParameters
            // as well.
            return await this.GetParametersAsync(cancellationToken).ConfigureAwait(false);
        }

        public override async Task<FirmwareDescription> GetFirmwareVersionAsync(CancellationToken cancellationToken)
        {
            // This does a full parameter read, so it also overwrites CurrentParameters. Only the
            // firmware field is used here, without the beta version that GetFirmwareDescription
            // includes.
            DinPixie2GetParameters parameterRead = await this.GetParametersAsync(cancellationToken).ConfigureAwait(false);
            return new FirmwareDescription(parameterRead.Firmware);
        }

        public FirmwareDescription GetFirmwareDescription(DinPixie2GetParameters paramsGet)
        {
            return new FirmwareDescription(paramsGet.Firmware, paramsGet.FirmwareBetaVersion);
        }

        public Task<uint> GetMemorySizeInBytesAsync(CancellationToken cancellationToken)
        {
            return this.StandaloneShowDevice_.GetMemorySizeInBytesAsync(cancellationToken);
        }

        public Task<byte[]> ShowReadAsync(Func<int, CancellationToken, Task>? reportProgress, CancellationToken cancellationToken)
        {
            return this.StandaloneShowDevice_.ShowReadAsync(reportProgress, cancellationToken);
        }

        public Task<byte[]> ShowReadAsync(Func<int, CancellationToken, Task>? reportProgress, uint maxReadLength, CancellationToken cancellationToken)
        {
            return this.StandaloneShowDevice_.ShowReadAsync(reportProgress, maxReadLength, cancellationToken);
        }

        public Task ShowStartAsync(CancellationToken cancellationToken)
        {
            return this.StandaloneShowDevice_.ShowStartAsync(cancellationToken);
        }

        public ValueTask ShowStopAsync(CancellationToken cancellationToken)
        {
            return this.StandaloneShowDevice_.ShowStopAsync(cancellationToken);
        }

        public Task ShowWriteAsync(byte[] showData, Func<int, CancellationToken, Task>? reportProgress, CancellationToken cancellationToken)
        {
            return this.StandaloneShowDevice_.ShowWriteAsync(showData, reportProgress, cancellationToken);
        }

        public Task ShowEraseMemoryAsync(Func<int, CancellationToken, Task>? reportProgress, CancellationToken cancellationToken)
        {
            return this.StandaloneShowDevice_.ShowEraseMemoryAsync(reportProgress, cancellationToken);
        }



        public bool IsRgb(PixelOrderingType pixelOrderingType)
        {
            // This relies on the enum order: every value declared before RGBW counts as a
            // three-channel ordering.
            return pixelOrderingType < PixelOrderingType.RGBW;
        }

        public override ValueTask SendDmxAsync(byte[] dmx, CancellationToken cancellationToken)
        {
            // Universe 0 maps to index 0 only when StartUniverseId is 0. With any larger start,
            // the conversion in the overload throws.
            return this.SendDmxAsync(0, dmx, cancellationToken);
        }

        public override async ValueTask SendDmxAsync(ushort universeId, byte[] dmx, CancellationToken cancellationToken)
        {
            Guard.IsNotNull(dmx);

            // The subtraction runs in int, so Convert.ToUInt16 throws an OverflowException when
            // universeId is below StartUniverseId. For example, StartUniverseId 10 and universeId
            // 12 give output index 2.
            ushort outputUniverseIndex = Convert.ToUInt16(universeId - this.StartUniverseId);
            // The assistant signals an unmapped index with InvalidControlByte (0xff) rather than
            // an exception, so the caller has to check for it.
            byte controlByte = this.PixieDriverAssistant_.CalculateControlByte(outputUniverseIndex, this.Output, this.OutputSection);
            if (controlByte.Equals(PixieDriver.InvalidControlByte))
            {
                throw new Exception("The control byte was invalid from the pixie driver assistant.");
            }

            // Only indices 0..15 get past this point. Larger ones throw before any frame is built
            // or sent.
            if (outputUniverseIndex > 15)
            {
                throw new Exception("The universe is not exceeding max output universes count.");
            }

            // The control byte goes in front of the channel data by way of the assistant. The
            // caller's dmx array is passed in and is not sent directly.
            byte[] adjustedUniverse = this.PixieDriverAssistant_.GetDmxData(Convert.ToByte(controlByte), dmx);
            await base.DeviceInterop.TrySendFrameAsync(DmxChannelsMsg, adjustedUniverse, cancellationToken).ConfigureAwait(false);
        }

        public async ValueTask SendPatchedUniverseAsync(ushort outputUniverseIndex, byte[] dmx, CancellationToken cancellationToken)
        {
            Guard.IsNotNull(dmx);

            // The patched path drops a frame with no error when no control byte is found.
            // SendDmxAsync throws in the same case.
            byte controlByte = this.PixieDriverAssistant_.CalculatePatchedControlByte(outputUniverseIndex);
            if (controlByte.Equals(PixieDriver.InvalidControlByte))
            {
                return;
            }
            byte[] adjustedUniverse = this.PixieDriverAssistant_.GetDmxData(controlByte, dmx);
            await base.DeviceInterop.TrySendFrameAsync(DmxChannelsMsg, adjustedUniverse, cancellationToken).ConfigureAwait(false);
        }

        #region  Properties

        /// <summary>
        /// Convert an output port enum into number of universes in a frame, accounting for the number of ouptut ports for each personality.
        /// </summary>
        /// <param name="outputPort"></param>
        /// <returns></returns>
        /// <exception cref="NotSupportedException"></exception>
        public byte ConvertOutputPortToCountOfUniversesInTheFrame(byte outputPort)
        {
            // Port 3 yields 4 * 4 - 1 = 15 universes. Values above 3 throw NotSupportedException.
            return outputPort switch
            {
                0 => 1,
                1 or 2 => 2,
                3 => 4 * 4 - 1,
                _ => throw new NotSupportedException($"The output '{outputPort}' is not supported to be converted into the number of universes in a frame.")
            };
        }
        #endregion
        #region IPixieDriver

        public PixieDriverOutputs Output { get; set; }
        /// <summary>
        /// The output section starts as the enum value 2 until it is set.
        /// </summary>
        public PixieDriverOutputSections OutputSection { get; set; } = (PixieDriverOutputSections)2;

        public ushort StartUniverseId { get; set; }
        #endregion
    }
}
