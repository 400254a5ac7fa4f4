/*
 * Drives one RALBENOR output device over an IOutputDeviceInterop link. It keeps a local copy of
 * the device's network, DMX, footswitch and LED settings, encodes requests as FlatBuffers packets,
 * and decodes replies back into that state. Query methods such as QueryConfigAsync send a packet,
 * await the matching reply through a RalbenorDeviceMessageHandler filter, and route it by payload
 * type through _responseHandlers, which fills fields and raises events. DMX and Art-Net frames are
 * built per call and sent without waiting for a reply, and are dropped whenever _deviceLocker
 * holds a lock. Firmware update is event driven: UpdateFirmwareAsync locks the link, boots the
 * device and sends the first page, then each IN_PROGRESS status handled by
 * HandleLoadFirmwareStatus raises FirmwareUpdateInProgress, whose private subscriber sends the
 * next 512-byte page until two passes of 384 pages are done.
 */
using CommunityToolkit.Diagnostics;

using DORMEREL.Devices;

using Google.FlatBuffers;

using RALBENOR.Data;
using RALBENOR.Data.Logger;

using RALBENOR.Output.Exceptions;
using RALBENOR.Output.Footswitch;
using RALBENOR.Output.OutputDevices.Serializers;
using RALBENOR.Output.OutputDevices.MessageHandlers;

using Newtonsoft.Json;

using Serilog;

using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.Immutable;

using static RALBENOR.Output.OutputDevices.DeviceApi;

namespace RALBENOR.Output.OutputDevices
{
    public sealed class RalbenorOutputDevice : IOutputDevice, IConfiguration, IRalbenorDevice, IDisposable
    {
        #region Public Device Config

        /// <summary>
        /// _rawIp, _rawNetmask and _rawGateway hold the configured static addresses as packed
        /// 32-bit values; the string properties convert on every get and set, and
        /// CreateConfigRequest sends the packed form.
        /// </summary>
        private uint _rawIp;
        public string StaticIp
        {
            get => RalbenorDeviceUtils.DecomposeIp(_rawIp);
            set => _rawIp = RalbenorDeviceUtils.EncodeIp(value);
        }

        private uint _rawNetmask;
        public string StaticNetmask
        {
            get => RalbenorDeviceUtils.DecomposeIp(_rawNetmask);
            set => _rawNetmask = RalbenorDeviceUtils.EncodeIp(value);
        }

        private uint _rawGateway;
        public string StaticGateway
        {
            get => RalbenorDeviceUtils.DecomposeIp(_rawGateway);
            set => _rawGateway = RalbenorDeviceUtils.EncodeIp(value);
        }

        private bool _dhcpClientEnabled;
        public bool DhcpClientEnabled
        {
            get => _dhcpClientEnabled;

            // Client and server DHCP are kept mutually exclusive through the setters: turning one
            // on clears the other, while turning one off leaves the other unchanged.
            // HandleGetQueryResponse writes the fields directly, so flags reported by the device
            // are stored without this rule.
            set
            {
                if (value && _dhcpServerEnabled)
                    _dhcpServerEnabled = false;

                _dhcpClientEnabled = value;
            }
        }

        private bool _dhcpServerEnabled;
        public bool DhcpServerEnabled
        {
            get => _dhcpServerEnabled;

            // Mirror of the DhcpClientEnabled setter; for example, setting true while the client
            // flag is true leaves client false and server true.
            set
            {
                if (value && _dhcpClientEnabled)
                    _dhcpClientEnabled = false;

                _dhcpServerEnabled = value;
            }
        }

        /// <summary>
        /// These two flags are only stored and sent in SetConfig; HandleReceivedFootswitch forwards
        /// pressed states without applying inversion here.
        /// </summary>
        public bool FootSwitchesEnabled { get; set; }

        public bool InvertFootswitches { get; set; }

        public PORT_ASSIGNMENT PortAssignment { get; set; }

        /// <summary>
        /// Inclusive bounds for the break time: the setter rejects 199 and 4001 but accepts 200 and
        /// 4000.
        /// </summary>
        public const ushort MIN_BREAK_TIME = 200;
        public const ushort MAX_BREAK_TIME = 4000;
        private const ushort DEFAULT_BREAK_TIME = 200;

        private ushort _dmxOutputBreakTime;
        public ushort DmxOutputBreakTime
        {
            get => _dmxOutputBreakTime;

            set
            {
                // Throws before storing, so a rejected value leaves the previous break time in
                // place; HandleGetQueryResponse and CreateConfigRequest use the backing field and
                // skip this check.
                if (value < MIN_BREAK_TIME || value > MAX_BREAK_TIME)
                {
                    throw new ArgumentOutOfRangeException(nameof(DmxOutputBreakTime), $"Outside of the allowed range, must be between {MIN_BREAK_TIME} and {MAX_BREAK_TIME}");
                }
                _dmxOutputBreakTime = value;
            }
        }

        /// <summary>
        /// Declared bounds for DmxRepeatRate; the property itself does not check them, and
        /// CreateDeviceWithDefaultConfig uses the maximum, 40, as the default.
        /// </summary>
        public const byte DMX_REPEAT_RATE_MIN = 0;
        public const byte DMX_REPEAT_RATE_MAX = 40;
        public byte DmxRepeatRate { get; set; }

        public const ushort MIN_MAB_TIME = 20;
        public const ushort MAX_MAB_TIME = 4000;
        private const ushort DEFAULT_MAB_TIME = 20;

        /// <summary>
        /// Backing field for DmxMabTime. CreateDefaultConfig and HandleGetQueryResponse assign it
        /// directly, so only values set through DmxMabTime go through the 20 to 4000 check.
        /// </summary>
        private ushort DmxMABTime;
        public ushort DmxMabTime
        {
            get => DmxMABTime;

            set
            {
                if (value < MIN_MAB_TIME || value > MAX_MAB_TIME)
                {
                    throw new ArgumentOutOfRangeException(nameof(DmxMabTime), $"MAB time must be between {MIN_MAB_TIME} and {MAX_MAB_TIME}");
                }
                DmxMABTime = value;
            }
        }

        /// <summary>
        /// _RDMEnabled is still read from GetConfig replies, copied by the default-config path and
        /// written into SetConfig, while the public RdmEnabled accessors throw
        /// NotImplementedException on both get and set.
        /// </summary>
        private bool _RDMEnabled;
        public bool RdmEnabled
        {
            get => throw new NotImplementedException("RDM Not yet implemented");
            set => throw new NotImplementedException("RDM Not yet implemented");
        }

        private const byte DEFAULT_LED_SPEED = 0;
        /// <summary>
        /// LedFadeSpeed and LedFadeType are plain stored values, sent unchanged by
        /// CreateConfigRequest.
        /// </summary>
        public byte LedFadeSpeed { get; set; }
        public LED_FADE_TYPE LedFadeType { get; set; }

        /// <summary>
        /// Indexes into RgbValues and DEFAULT_LED_ARRAY; with them, the default array lights the
        /// green channel at 0xff and leaves red and blue at zero.
        /// </summary>
        public const ushort RED_CHANNEL = 0;
        public const ushort GREEN_CHANNEL = 1;
        public const ushort BLUE_CHANNEL = 2;

        private readonly byte[] DEFAULT_LED_ARRAY = new byte[] { 0x00, 0xff, 0x00 };
        /// <summary>
        /// Always three bytes: the constructor allocates it, HandleGetQueryResponse writes into it
        /// in place, and CreateDefaultConfig swaps in the array of the throwaway default device.
        /// </summary>
        public byte[] RgbValues { get; private set; }

        private const uint DEFAULT_RAW_IP = unchecked((uint)(192 << 24 | 168 << 16 | 0 << 8 | 10));
        private const uint DEFAULT_RAW_NETMASK = unchecked((uint)(255 << 24 | 255 << 16 | 255 << 8 | 0));
        private const uint DEFAULT_RAW_GATEWAY = unchecked((uint)(192 << 24 | 168 << 16 | 0 << 8 | 1));

        #endregion


        #region Device Information

        /// <summary>
        /// Version bytes are filled by HandleQueryInfoResponse and stay zero until a QueryInfo
        /// reply arrives; RalbenorDeviceUtils builds the string form.
        /// </summary>
        private byte _firmwareVersionLsb;
        private byte _firmwareVersionMsb;
        public string FirmwareVersion => RalbenorDeviceUtils.StringifyVersionNumber(_firmwareVersionLsb, _firmwareVersionMsb);

        private byte _bootIdLsb;
        private byte _bootIdMsb;
        public string BootIdVersion => RalbenorDeviceUtils.StringifyVersionNumber(_bootIdLsb, _bootIdMsb);

        /// <summary>
        /// Current address and gateway come from ActualIp and ActualGwIp in the QueryInfo reply and
        /// are kept separate from the configured static values above.
        /// </summary>
        private uint _rawCurrentIp;
        public string CurrentIp => RalbenorDeviceUtils.DecomposeIp(_rawCurrentIp);

        private uint _rawCurrentGateway;
        public string CurrentGateway => RalbenorDeviceUtils.DecomposeIp(_rawCurrentGateway);

        /// <summary>
        /// Left unchanged when a QueryInfo reply carries no MAC address.
        /// </summary>
        private MAC_ADDRESS _macAddress;
        public string MacAddress => RalbenorDeviceUtils.StringifyMac(_macAddress);

        private byte _linkSpeed;
        public byte LinkSpeed => _linkSpeed;

        public HW_VERSION_NUMBER HwVersionNumber { get; private set; }
        public string FirmwareId { get; private set; }

        private string _bootId;
        public string BootId => _bootId;

        /// <summary>
        /// Supply readings in millivolts and the framing error count, copied as they are from each
        /// QueryInfo reply.
        /// </summary>
        private ushort _eth3V3Reading;
        public ushort Eth3V3ReadingMillivolts => _eth3V3Reading;

        private ushort _vBusReading;
        public ushort VBusReadingMillivolts => _vBusReading;

        private ushort _vUsbReading;
        public ushort VUsbReadingMillivolts => _vUsbReading;

        private ushort _vUsb3v3Reading;
        public ushort VUsb3v3ReadingMillivolts => _vUsb3v3Reading;

        private ushort _rxMsgFramingErrors;
        public ushort RxMsgFramingErrors => _rxMsgFramingErrors;

        #endregion

        #region IOOutputDevice interface

        /// <summary>
        /// Collaborators passed to the constructor or built by it; Interop carries every packet,
        /// lock and reconnect.
        /// </summary>
        private IDeviceEndpointDescription Endpoint { get; }
        private IOutputDeviceClassificator DeviceClassificator { get; }
        private IRalbenorLogger Logger { get; }
        private IOutputDeviceInterop Interop { get; }
        public IFootswitch Footswitch { get; }
        /// <summary>
        /// Registered with Interop in the constructor for ReceivedFootswitch messages and removed
        /// again in Dispose(true).
        /// </summary>
        private RalbenorDeviceMessageHandler FootswitchHandler { get; }
        private ITimingProvider TimingProvider { get; }
        public DeviceType DeviceType { get; set; } = DeviceType.Device;

        #endregion IOutputDevice interface

        #region State Machines firmware

        /// <summary>
        /// Firmware transfer state shared by UpdateFirmwareAsync, FirmwareInProgressDelegate and
        /// SendFirmwarePageAsync: the buffered file, the next page to send (0 to 384), and the
        /// pass, which is 0 or 1 while pages are sent and 2 once both passes are done.
        /// </summary>
        private MemoryStream _firmwareFileStream;
        private ushort _firmwarePageIndex;
        private ushort _firmwareUpdatePass;

        /// <summary>
        /// Used three ways: as the deadline for entering boot mode, as the wait before reconnecting
        /// when a firmware update ends, and as part of the wait after a factory reset.
        /// </summary>
        public static readonly TimeSpan BootStateTimeout = TimeSpan.FromSeconds(5);

        #endregion

        #region Artnet

        public const OutputMethod SupportedArtNetMethod = OutputMethod.ArtNet;
        /// <summary>
        /// Each entry here needs a sender in the constructor's switch; otherwise construction
        /// throws NotSupportedException.
        /// </summary>
        private static readonly ImmutableHashSet<OutputMethod> SUPPORTED_METHODS =
            ImmutableHashSet.Create<OutputMethod>(OutputMethod.ArtNet, OutputMethod.Dmx);

        /// <summary>
        /// Maps each output method to its sender; SendAsync looks up conf.Method here, so a method
        /// outside SUPPORTED_METHODS throws KeyNotFoundException.
        /// </summary>
        private IDictionary<OutputMethod, Func<OutputConfig, byte[], CancellationToken, ValueTask>> ArtNetDmxSender { get; }

        /// <summary>
        /// Firmware is sent as 384 pages of 512 bytes, 196608 bytes per pass, in two passes, so 768
        /// page sends make up 100 percent.
        /// </summary>
        private const ushort FOOTSWITCH_CHANNELS = 2;
        private const ushort FIRMWARE_UPLOAD_PHASES = 2;
        private const ushort FIRMWARE_PAGES = 384;
        private const ushort FIRMWARE_PAGE_SIZE = 512;

        #endregion

        #region Device Messages Handling

        /// <summary>
        /// Reply dispatch table used by SendPacketAndProcessTheAnswer; a reply whose PayloadType
        /// has no entry throws KeyNotFoundException there.
        /// </summary>
        private readonly Dictionary<DeviceApi.ResponseBody, Action<DeviceApi.MessageFromDevice>> _responseHandlers;
        /// <summary>
        /// Non-null only while a firmware update holds the link; its presence is what makes
        /// SendDmxAsync and SendArtNetAsync drop frames.
        /// </summary>
        private IOutputDeviceLocker _deviceLocker;

        #endregion Device Messages Handling

        /// <summary>
        /// Every dependency is null-checked first, then DeviceClassificator supplies an interop for
        /// the endpoint. Each instance, including the throwaway default-config one, registers its
        /// own footswitch handler.
        /// </summary>
        public RalbenorOutputDevice(
            IDeviceEndpointDescription endpoint,
            IOutputDeviceClassificator deviceClassificator,
            IFootswitch footswitch, IRalbenorLogger logger, ITimingProvider timingProvider)
        {
            this.Endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
            this.DeviceClassificator = deviceClassificator ?? throw new ArgumentNullException(nameof(deviceClassificator));
            this.Footswitch = footswitch ?? throw new ArgumentNullException(nameof(footswitch));
            this.Logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.TimingProvider = timingProvider ?? throw new ArgumentNullException(nameof(timingProvider));

            Interop = DeviceClassificator.CreateDeviceInterop(endpoint);

            // Create the EndPoint handler for footswitch messages
            FootswitchHandler = new RalbenorDeviceMessageHandler(DeviceApi.ResponseBody.ReceivedFootswitch);
            // The handler stays registered for the instance's lifetime; Dispose(true) removes it
            // with the same filter.
            Interop.AddHandler(FootswitchHandler.Filter, FootswitchHandler);

            // Starts as all zeros until a GetConfig reply or the default config fills it.
            this.RgbValues = new byte[3];

            /* Callbacks for the message response handlers.
              Remember that these are async so any return message will come through later */
            _responseHandlers = new Dictionary<ResponseBody, Action<MessageFromDevice>>
            {
                [ResponseBody.GetConfigReply] = HandleGetQueryResponse,
                [ResponseBody.LoadFirmwareReply] = HandleLoadFirmwareStatus,
                [ResponseBody.QueryInfoReply] = HandleQueryInfoResponse,
                [ResponseBody.QueryHwVersionReply] = HandleQueryHwVersionResponse,
                [ResponseBody.ReceivedFootswitch] = HandleReceivedFootswitch,
                [ResponseBody.ArtPollReply] = HandleArtPollResponse
            };

            ArtNetDmxSender = new Dictionary<OutputMethod, Func<OutputConfig, byte[], CancellationToken, ValueTask>>();
            foreach (var protocol in SUPPORTED_METHODS)
            {
                switch (protocol)
                {
                    case OutputMethod.ArtNet:
                        ArtNetDmxSender.Add(protocol, SendArtNetAsync);
                        break;
                    case OutputMethod.Dmx:
                        ArtNetDmxSender.Add(protocol, SendDmxAsync);
                        break;
                    default:
                        throw new NotSupportedException(protocol.ToString());
                }
            }
        }

        #region IRalbenorOutputDevice implementation

        /// <summary>
        /// Returns the immutable set itself; adding or removing through ICollection throws
        /// NotSupportedException.
        /// </summary>
        public ICollection<OutputMethod> GetSupportedMethods() => SUPPORTED_METHODS;

        public IOutputDeviceLogger DeviceInteropLogger { get; set; }
        public string PortName => Endpoint.Endpoint;
        /// <summary>
        /// Asks the interop on every read; nothing is cached.
        /// </summary>
        public bool IsConnected => Interop.CheckConnected();

        #endregion IRalbenorOutputDevice implementation

        #region Initialisation

        /* Async methods for sending messages to the device */


        public ValueTask SendAsync(OutputConfig conf, byte[] data, CancellationToken cancellationToken)
            => ArtNetDmxSender[conf.Method](conf, data, CancellationToken.None);

        #endregion IOOutputDevice implementation

        #region Delegates and Events interface


        /// <summary>
        /// FirmwareUpdateFailed, FirmwareUpdateInProgress and FirmwareUpdateSucceeded also drive
        /// the transfer itself: AttachAllFirmwareDelegates subscribes private handlers to them, so
        /// raising them advances or ends the update as well as notifying outside subscribers.
        /// </summary>
        public event EventHandler<Exception> FirmwareUpdateFailed;
        public event EventHandler<FirmwareCompletion> FirmwareUpdateInProgress;
        public event EventHandler FirmwareUpdateSucceeded;
        public event EventHandler ConfigurationUpdated;
        public event EventHandler<RalbenorArtPollReply> ArtPollReplyReceived;
        public event DataReceivedHandler DataReceived;

        #endregion Delegates and Events interface

        #region MessageResponseHandlers

        /// <summary>
        /// Copies every config field from a GetConfig reply into this instance, writing backing
        /// fields directly so setter rules are not applied, then raises ConfigurationUpdated with
        /// null args. A reply without payload or without Config is logged and leaves state
        /// unchanged.
        /// </summary>
        private void HandleGetQueryResponse(DeviceApi.MessageFromDevice incomingMessage)
        {
            DeviceApi.GetConfigReply? reply = incomingMessage.Payload<DeviceApi.GetConfigReply>();
            if (!reply.HasValue)
            {
                Log.Error($"Message tagged as {incomingMessage.PayloadType} has no value");
                return;
            }

            var replyValue = reply.Value;

            if (!replyValue.Config.HasValue)
            {
                Log.Error("Config reply has no Config Value.");
                return;
            }

            // RgbValues is updated in place, so callers holding the array see the new colour; a
            // reply without LedRgb keeps the old colour while the other fields still update.
            if (replyValue.Config.Value.LedRgb != null)
            {
                this.RgbValues[0] = replyValue.Config.Value.LedRgb.Value.Rgb(0);
                this.RgbValues[2] = replyValue.Config.Value.LedRgb.Value.Rgb(2);
                this.RgbValues[1] = replyValue.Config.Value.LedRgb.Value.Rgb(1);
            }

            this._rawIp = replyValue.Config.Value.Ip;
            this._rawNetmask = replyValue.Config.Value.Netmask;
            this._rawGateway = replyValue.Config.Value.GatewayIp;

            this._dhcpClientEnabled = replyValue.Config.Value.DhcpClientEnable;
            this._dhcpServerEnabled = replyValue.Config.Value.DhcpServerEnable;
            this.InvertFootswitches = replyValue.Config.Value.InvertFootswitches;
            this.FootSwitchesEnabled = replyValue.Config.Value.FootswitchesEnabled;
            this.PortAssignment = replyValue.Config.Value.PortAssignment;
            this._dmxOutputBreakTime = replyValue.Config.Value.DmxOutputBreakTime;
            this.DmxRepeatRate = replyValue.Config.Value.DmxOutputRepeatRate;
            this.DmxMABTime = replyValue.Config.Value.DmxOutputMabTime;
            this._RDMEnabled = replyValue.Config.Value.RdmEnabled;
            this.LedFadeSpeed = replyValue.Config.Value.LedFadeSpeed;
            this.LedFadeType = replyValue.Config.Value.LedFadeType;

            ConfigurationUpdated?.Invoke(this, null);
        }

        /// <summary>
        /// Stores only the hardware version number; a reply without HwVersion returns without
        /// logging.
        /// </summary>
        private void HandleQueryHwVersionResponse(DeviceApi.MessageFromDevice incomingMessage)
        {
            DeviceApi.QueryHwVersionReply? reply = incomingMessage.Payload<DeviceApi.QueryHwVersionReply>();
            if (!reply.HasValue)
            {
                Log.Error($"Message tagged as {incomingMessage.PayloadType} has no value");
                return;
            }

            var replyValue = reply.Value;

            if (!replyValue.HwVersion.HasValue)
                return;

            this.HwVersionNumber = replyValue.HwVersion.Value.Version;
            Log.Debug(JsonConvert.SerializeObject(replyValue.HwVersion));
        }

        /// <summary>
        /// Refreshes the read-only device information properties; identifier strings are trimmed
        /// before storing.
        /// </summary>
        private void HandleQueryInfoResponse(DeviceApi.MessageFromDevice incomingMessage)
        {
            DeviceApi.QueryInfoReply? reply = incomingMessage.Payload<DeviceApi.QueryInfoReply>();

            if (!reply.HasValue)
            {
                Log.Error($"Message tagged as {incomingMessage.PayloadType} has no value");
                return;
            }

            var replyValue = reply.Value;

            this.FirmwareId = replyValue.FirmwareIdString.Trim();

            this._firmwareVersionMsb = replyValue.FirmwareVersionNumMsb;
            this._firmwareVersionLsb = replyValue.FirmwareVersionNumLsb;

            this._bootId = replyValue.BootIdString.Trim();

            this._bootIdMsb = replyValue.BootVersionNumMsb;
            this._bootIdLsb = replyValue.BootVersionNumLsb;

            this._rawCurrentIp = replyValue.ActualIp;
            this._rawCurrentGateway = replyValue.ActualGwIp;

            if (replyValue.MacAddress.HasValue)
            {
                this._macAddress = replyValue.MacAddress.Value;
            }

            this._linkSpeed = replyValue.LinkSpeed;

            this._eth3V3Reading = replyValue.Eth3v3Mv;
            this._vBusReading = replyValue.VbusMv;
            this._vUsbReading = replyValue.VusbMv;
            this._vUsb3v3Reading = replyValue.Vusb3v3Mv;
            this._rxMsgFramingErrors = replyValue.RxMsgFramingErrors;

            Log.Debug(JsonConvert.SerializeObject(replyValue));
        }

        /// <summary>
        /// Turns the device's load-firmware status into one of the three firmware events.
        /// IN_PROGRESS carries the percentage from CalculateFirmwareUpdateCompletionPercentage, and
        /// any status not listed counts as failure. A reply without payload is ignored silently.
        /// </summary>
        private void HandleLoadFirmwareStatus(DeviceApi.MessageFromDevice incomingMessage)
        {
            DeviceApi.LoadFirmwareReply? reply = incomingMessage.Payload<DeviceApi.LoadFirmwareReply>();

            if (!reply.HasValue)
            {
                return;
            }

            var replyValue = reply.Value;

            switch (replyValue.Status)
            {
                case DeviceApi.LOAD_FIRMWARE_STATUS.BAD_CRC:
                    FirmwareUpdateFailed?.Invoke(this, new Exception("Bad CRC for firmware update"));
                    break;
                case DeviceApi.LOAD_FIRMWARE_STATUS.NOT_SUPPORTED:
                    FirmwareUpdateFailed?.Invoke(this, new Exception("Firmware Update returned NOT_SUPPORTED"));
                    break;
                case DeviceApi.LOAD_FIRMWARE_STATUS.VERIFY_FAILED:
                    FirmwareUpdateFailed?.Invoke(this, new Exception("Firmware Verification Failed"));
                    break;
                case DeviceApi.LOAD_FIRMWARE_STATUS.PAGE_NUMBER_OUT_OF_RANGE:
                    FirmwareUpdateFailed?.Invoke(this, new Exception("Attempted to write a firmware page out of range"));
                    break;
                case DeviceApi.LOAD_FIRMWARE_STATUS.IN_PROGRESS:
                    FirmwareUpdateInProgress?.Invoke(this, new FirmwareCompletion(CalculateFirmwareUpdateCompletionPercentage()));
                    break;
                case DeviceApi.LOAD_FIRMWARE_STATUS.PASS:
                    FirmwareUpdateSucceeded?.Invoke(this, null);
                    break;
                default:
                    FirmwareUpdateFailed?.Invoke(this, new Exception($"Bad response from RALBENOR, cannot support symbol {replyValue.Status}"));
                    break;
            }
        }

        /// <summary>
        /// Reads footswitch states 0 and 1 from the reply into a bool array and hands it to the
        /// IFootswitch with this device as sender.
        /// </summary>
        private void HandleReceivedFootswitch(DeviceApi.MessageFromDevice incomingMessage)
        {
            DeviceApi.ReceivedFootswitch? reply = incomingMessage.Payload<DeviceApi.ReceivedFootswitch>();
            if (!reply.HasValue)
            {
                Log.Error($"Message tagged as {incomingMessage.PayloadType} has no value");
                return;
            }

            var replyValue = reply.Value;

            if (!replyValue.FootswitchPressed.HasValue)
            {
                Log.Error("Received footswitch change message does not have a update value");
                return;
            }

            var footswtichState = replyValue.FootswitchPressed.Value;
            var footswitches = new bool[FOOTSWITCH_CHANNELS];

            for (int i = 0; i < FOOTSWITCH_CHANNELS; ++i)
            {
                footswitches[i] = footswtichState.FootswitchPressed(i);
            }

            Footswitch.OnFootswitchStatusChanged(this, footswitches);
        }

        /// <summary>
        /// Converts the packed IP of an Art-Poll reply to text and raises ArtPollReplyReceived with
        /// it and the long name; no state is kept.
        /// </summary>
        private void HandleArtPollResponse(DeviceApi.MessageFromDevice incomingMessage)
        {
            DeviceApi.ArtPollReply? reply = incomingMessage.Payload<DeviceApi.ArtPollReply>();
            if (!reply.HasValue)
            {
                Log.Error($"Message tagged as {incomingMessage.PayloadType} has no value");
                return;
            }

            var replyValue = reply.Value;

            var replyEventArgs = new RalbenorArtPollReply(RalbenorDeviceUtils.DecomposeIp(replyValue.Ip), replyValue.LongName);

            ArtPollReplyReceived?.Invoke(this, replyEventArgs);
        }

        #endregion

        #region Firmware Update Interface

        /// <summary>
        /// Counts pages sent over both passes out of 768, using integer division. Example: pass 0
        /// at index 384 gives 100 * 384 / 768 = 50; pass 1 at index 192 gives 100 * (192 + 384) /
        /// 768 = 75. The ushort operands are promoted to int, so the product cannot wrap.
        /// </summary>
        ushort CalculateFirmwareUpdateCompletionPercentage() => (ushort)(100 * (_firmwarePageIndex + (_firmwareUpdatePass * FIRMWARE_PAGES)) / (FIRMWARE_PAGES * FIRMWARE_UPLOAD_PHASES));

        #endregion Firmware Update Interface

        /// <summary>
        /// Fire-and-forget QueryInfo: the reply is not awaited here, unlike QueryHwInfoAsync, which
        /// sends the same request body and processes the answer.
        /// </summary>
        public ValueTask QueryInfoAsync(CancellationToken cancellationToken)
        {
            FlatBufferBuilder fbb = new FlatBufferBuilder(256);
            QueryInfo.StartQueryInfo(fbb);
            Offset<QueryInfo> queryInfo = QueryInfo.EndQueryInfo(fbb);

            ValueTask sendTask = SendFlatBufferMessageAsync(RequestBody.QueryInfo, queryInfo.Value, fbb, cancellationToken: cancellationToken);
            return sendTask;
        }

        #region Update Firmware

        /// <summary>
        /// Starts the update and returns once the first page is sent; the rest runs from the
        /// firmware events. The whole file is copied into a MemoryStream so the second pass can
        /// rewind it.
        /// </summary>
        public async Task UpdateFirmwareAsync(string firmwarePath, CancellationToken cancellationToken)
        {

            try
            {
                // OpenFirmwareFile raises FirmwareUpdateFailed itself and returns null when the
                // file cannot be opened.
                using (var firmwareFileStream = OpenFirmwareFile(firmwarePath))
                {
                    _firmwareFileStream = new MemoryStream();
                    await firmwareFileStream.CopyToAsync(_firmwareFileStream, cancellationToken).ConfigureAwait(false);
                    // Rewinds after the copy; without this, the first read would return no bytes
                    // and page 0 would be all zeros.
                    _firmwareFileStream.Seek(0, SeekOrigin.Begin);

                    // Both counters restart, so a repeated update begins at page 0 of pass 0.
                    _firmwarePageIndex = 0;
                    _firmwareUpdatePass = 0;

                    // Send the boot message and measure how long the device takes to enter boot mode.
                    Log.Debug("about to send boot message");

                    // While this lock is held, SendDmxAsync and SendArtNetAsync drop their frames
                    // so they cannot interleave with firmware pages. The lock is released by
                    // DetachAllFirmwareDelegates, by the failure path below, or by Dispose.
                    _deviceLocker = Interop.Lock();

                    // The timing covers the boot request, the reconnect, delegate attachment and
                    // reading page 0.
                    var startBoot = TimingProvider.GetNowUtc();
                    await SendBootMessageAsync(_deviceLocker, cancellationToken).ConfigureAwait(false);

                    await Interop.ReconnectAsync(_deviceLocker, cancellationToken).ConfigureAwait(false);

                    // Delegates are attached before the boot deadline check, so a
                    // BootTimeoutException raised below goes through FirmwareFailureDelegate as
                    // well as the catch.
                    AttachAllFirmwareDelegates();

                    GetFirmwarePage(out byte[] pageData);

                    var bootModeDuration = TimingProvider.GetNowUtc() - startBoot;

                    Log.Debug($"Boot mode time: {bootModeDuration}");

                    if (bootModeDuration > BootStateTimeout)
                    {
                        // No page has been sent yet at this point; for example, a 6 second boot
                        // stops the update before page 0.
                        throw new BootTimeoutException();
                    }

                    // Kick off the file transfer
                    await SendFirmwarePageAsync(pageData, _deviceLocker, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // Reporting first lets an attached FirmwareFailureDelegate stop the update, after
                // which the release and close below do nothing; when the delegates were never
                // attached, these two calls do the cleanup.
                InvokeFirmwareUpdateFailed(ex);
                ReleaseDeviceLock();
                CloseFirmwareFile();
                throw;
            }
        }

        /// <summary>
        /// Runs on every FirmwareUpdateInProgress event and sends the next page. When a pass
        /// completes it restarts the page index; after the second pass it sends nothing more and
        /// waits for PASS or a failure status. Being async void, it catches its own exceptions and
        /// raises them as FirmwareUpdateFailed, which stops the update.
        /// </summary>
        private async void FirmwareInProgressDelegate(object caller, FirmwareCompletion currentCompletion)
        {
            try
            {
                // Index 384 means page 383 was the last one sent, since SendFirmwarePageAsync
                // increments after building each request.
                if (_firmwarePageIndex >= FIRMWARE_PAGES)
                {
                    _firmwarePageIndex = 0;
                    _firmwareUpdatePass++;

                    switch (_firmwareUpdatePass)
                    {
                        case 1:
                            // On the second pass through the firmware, reset the read pointer to the file to the beginning
                            _firmwareFileStream.Position = 0;
                            break;
                        case 2:
                            Serilog.Log.Information("Firmware update complete. Awaiting result from RALBENOR");
                            return;
                    }
                }

                // Transfer the file
                GetFirmwarePage(out var pageData);
                // No caller token is available in an event handler, so the send uses
                // CancellationToken.None.
                await SendFirmwarePageAsync(pageData, _deviceLocker, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                InvokeFirmwareUpdateFailed(e);
            }
        }

        /// <summary>
        /// Public so callers can report failures; a null exception throws instead of raising the
        /// event.
        /// </summary>
        public void InvokeFirmwareUpdateFailed(Exception exception)
        {
            if (exception == null)
            {
                throw new ArgumentNullException(nameof(exception));
            }

            Log.Debug(exception.ToString());
            FirmwareUpdateFailed?.Invoke(this, exception);
        }

        private void FirmwareFailureDelegate(object caller, Exception error)
        {
            Log.Error(error.ToString());
            StopFirmwareUpdate();
        }

        /// <summary>
        /// Cleanup for the failure path: disposes the buffered file, then detaches the delegates,
        /// waits, reconnects and releases the lock.
        /// </summary>
        private void StopFirmwareUpdate()
        {
            CloseFirmwareFile();
            DetachAllFirmwareDelegates();
        }

        /// <summary>
        /// Same cleanup as StopFirmwareUpdate, reached on the PASS status.
        /// </summary>
        private void FirmwareSuccessDelegate(object caller, object eventArgs)
        {
            Log.Information("Firmware update completed");
            CloseFirmwareFile();
            DetachAllFirmwareDelegates();
        }

        /// <summary>
        /// Unsubscribes the three firmware handlers, then blocks the calling thread for
        /// BootStateTimeout (5 seconds) and reconnects using the held lock. The finally releases
        /// the lock even when the wait or reconnect throws; the error is then logged and rethrown
        /// to whoever raised the event.
        /// </summary>
        private void DetachAllFirmwareDelegates()
        {
            try
            {
                this.FirmwareUpdateFailed -= FirmwareFailureDelegate;
                this.FirmwareUpdateInProgress -= FirmwareInProgressDelegate;
                this.FirmwareUpdateSucceeded -= FirmwareSuccessDelegate;

                TimingProvider.DelayAsync(BootStateTimeout, CancellationToken.None).GetAwaiter().GetResult();
                Interop.ReconnectAsync(_deviceLocker, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error on DetachAllFirmwareDelegates");
                throw;
            }
            finally
            {
                ReleaseDeviceLock();
            }
        }

        /// <summary>
        /// Repeated calls do nothing once the field is null, which lets the failure path,
        /// DetachAllFirmwareDelegates and Dispose all call it.
        /// </summary>
        private void ReleaseDeviceLock()
        {
            var deviceLock = _deviceLocker;
            var deviceLockAsNull = deviceLock is null;

            Log.Debug($"deviceLocker is null: {deviceLockAsNull}");
            if (deviceLockAsNull) return;

            Interop.Unlock(deviceLock!);
            _deviceLocker = null;

            Log.Debug("Device Lock for " + PortName + " has been released");
        }

        /// <summary>
        /// Each call adds one subscription per event; DetachAllFirmwareDelegates removes one each,
        /// and UpdateFirmwareAsync calls this once per update.
        /// </summary>
        private void AttachAllFirmwareDelegates()
        {
            this.FirmwareUpdateFailed += FirmwareFailureDelegate;
            this.FirmwareUpdateInProgress += FirmwareInProgressDelegate;
            this.FirmwareUpdateSucceeded += FirmwareSuccessDelegate;
        }

        /// <summary>
        /// Sends RunBootRequest under the firmware lock and, on failure, logs only the exception
        /// message before rethrowing to UpdateFirmwareAsync.
        /// </summary>
        private async Task SendBootMessageAsync(IOutputDeviceLocker deviceLocker, CancellationToken cancellationToken)
        {
            try
            {
                FlatBufferBuilder fbb = new FlatBufferBuilder(256);
                Offset<RunBootRequest> bootRequest = RalbenorDeviceUtils.CreateBootRequest(fbb);

                await SendFlatBufferMessageAsync(RequestBody.RunBootRequest, bootRequest.Value, fbb, deviceLocker, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                throw;
            }
        }

        /// <summary>
        /// Reads up to 512 bytes from the current stream position. A short read at the end leaves
        /// the rest of the buffer zero, and a file over 196608 bytes is only sent up to that
        /// length.
        /// </summary>
        private void GetFirmwarePage(out byte[] pageData)
        {
            pageData = new byte[FIRMWARE_PAGE_SIZE];
            _firmwareFileStream.Read(pageData, 0, FIRMWARE_PAGE_SIZE);
        }

        /// <summary>
        /// Returns the open stream for the caller's using block; on any open error it raises
        /// FirmwareUpdateFailed and returns null.
        /// </summary>
        private FileStream OpenFirmwareFile(string firmwarePath)
        {
            try
            {
                var firmwareFileStream = File.OpenRead(firmwarePath);
                {
                    return firmwareFileStream;
                }
            }
            catch (Exception ex)
            {
                InvokeFirmwareUpdateFailed(ex);
            }

            return null;
        }

        /// <summary>
        /// Builds one LoadFirmwareRequest with the current page index and a second-pass flag that
        /// is set while _firmwareUpdatePass is 1, then sends it under the firmware lock.
        /// </summary>
        private ValueTask SendFirmwarePageAsync(byte[] pageData, IOutputDeviceLocker deviceLocker, CancellationToken cancellationToken)
        {
            FlatBufferBuilder fbb = new FlatBufferBuilder(256);
            bool secondPass = (_firmwareUpdatePass == 1);
            Offset<LoadFirmwareRequest> loadFirmwareRequest = RalbenorDeviceUtils.CreateLoadFirmwarePageRequest(
                pageData,
                _firmwarePageIndex,
                secondPass,
                fbb);
            // The index advances before the send, so a reply to this page always sees the next
            // page number.
            IncrementPageIndex();

            return SendFlatBufferMessageAsync(RequestBody.LoadFirmwareRequest, loadFirmwareRequest.Value, fbb, deviceLocker, cancellationToken);
        }

        private void IncrementPageIndex()
        {
            _firmwarePageIndex++;
        }

        /// <summary>
        /// Disposing a MemoryStream twice does nothing, so the several cleanup paths may all call
        /// this.
        /// </summary>
        private void CloseFirmwareFile()
        {
            _firmwareFileStream?.Dispose();
        }

        #endregion Firmware update

        #region IOOutputDeviceCommands methods

        /// <summary>
        /// Sends GetConfig without waiting for a reply; QueryConfigAsync is the variant that awaits
        /// the reply and applies it.
        /// </summary>
        public ValueTask GetConfigAsync(CancellationToken cancellationToken)
        {
            Offset<GetConfig> getConfig = RalbenorDeviceUtils.CreateGetConfigRequest(out var fbb);

            ValueTask sendTask = SendFlatBufferMessageAsync(RequestBody.GetConfig, getConfig.Value, fbb, cancellationToken: cancellationToken);
            return sendTask;
        }

        /// <summary>
        /// This overload passes the given lock to SendRequestAsync for use while the caller holds
        /// the link; HandleQueryInfoResponse applies the reply.
        /// </summary>
        public async Task QueryHwInfoAsync(IOutputDeviceLocker deviceLocker, CancellationToken cancellationToken)
        {
            Serilog.Log.Debug($"QueryHwInfoAsync for: {DeviceType}");
            Offset<QueryInfo> queryInfo = RalbenorDeviceUtils.CreateQueryHwInfo(out var fbb);
            var packet = RalbenorDeviceUtils.CreatePacketForDevice(RequestBody.QueryInfo, queryInfo.Value, fbb);
            await SendPacketAndProcessTheAnswer(packet, ResponseBody.QueryInfoReply, deviceLocker, cancellationToken).ConfigureAwait(false);
            Serilog.Log.Debug($"After QueryHwInfoAsync for: {DeviceType}");
        }

        /// <summary>
        /// Same request and reply handling, sent without a lock.
        /// </summary>
        public async Task QueryHwInfoAsync(CancellationToken cancellationToken)
        {
            Serilog.Log.Debug($"QueryHwInfoAsync for: {DeviceType}");
            Offset<QueryInfo> queryInfo = RalbenorDeviceUtils.CreateQueryHwInfo(out var fbb);
            var packet = RalbenorDeviceUtils.CreatePacketForDevice(RequestBody.QueryInfo, queryInfo.Value, fbb);
            await SendPacketAndProcessTheAnswer(packet, ResponseBody.QueryInfoReply, cancellationToken).ConfigureAwait(false);
            Serilog.Log.Debug($"After QueryHwInfoAsync for: {DeviceType}");
        }

        /// <summary>
        /// Sends FactoryReset, then waits 2 seconds plus BootStateTimeout, 7 seconds in all, before
        /// reconnecting with whatever _deviceLocker holds, which is null outside a firmware update.
        /// </summary>
        public async Task FactoryResetAsync(CancellationToken cancellationToken)
        {
            Serilog.Log.Debug($"FactoryResetAsync for: {DeviceType}");
            Offset<FactoryReset> getFactoryReset = RalbenorDeviceUtils.CreateFactoryReset(out var fbb);
            await SendFlatBufferMessageAsync(RequestBody.FactoryReset, getFactoryReset.Value, fbb, cancellationToken: cancellationToken).ConfigureAwait(false);

            await TimingProvider.DelayAsync(TimeSpan.FromSeconds(2.0d), cancellationToken).ConfigureAwait(false);
            await TimingProvider.DelayAsync(BootStateTimeout, cancellationToken).ConfigureAwait(false);
            await Interop.ReconnectAsync(_deviceLocker, cancellationToken).ConfigureAwait(false);
            Serilog.Log.Debug($"After FactoryResetAsync for: {DeviceType}");
        }

        /// <summary>
        /// Awaits the QueryHwVersionReply and applies it through HandleQueryHwVersionResponse.
        /// </summary>
        public async Task QueryHwVersionAsync(CancellationToken cancellationToken)
        {
            Serilog.Log.Debug($"QueryHwVersionAsync for: {DeviceType}");
            FlatBufferBuilder fbb = new FlatBufferBuilder(256);
            Offset<QueryHwVersion> queryVersion = RalbenorDeviceUtils.CreateQueryHwVersion(fbb);
            var packet = RalbenorDeviceUtils.CreatePacketForDevice(RequestBody.QueryHwVersion, queryVersion.Value, fbb);
            await SendPacketAndProcessTheAnswer(packet, ResponseBody.QueryHwVersionReply, cancellationToken).ConfigureAwait(false);
            Serilog.Log.Debug($"After QueryHwVersionAsync for: {DeviceType}");
        }

        /// <summary>
        /// Awaits the GetConfigReply, so HandleGetQueryResponse has run before this task completes.
        /// </summary>
        public async Task QueryConfigAsync(CancellationToken cancellationToken)
        {
            Serilog.Log.Debug($"QueryConfigAsync for: {DeviceType}");
            Offset<GetConfig> getConfig = RalbenorDeviceUtils.CreateGetConfigRequest(out var fbb);
            var packet = RalbenorDeviceUtils.CreatePacketForDevice(RequestBody.GetConfig, getConfig.Value, fbb);
            await SendPacketAndProcessTheAnswer(packet, ResponseBody.GetConfigReply, cancellationToken).ConfigureAwait(false);
            Serilog.Log.Debug($"After QueryConfigAsync for: {DeviceType}");
        }

        /// <summary>
        /// Waits for the first message that passes the filter for expectedResponse, then dispatches
        /// it by its actual PayloadType through _responseHandlers.
        /// </summary>
        private async Task SendPacketAndProcessTheAnswer(byte[] packet, ResponseBody expectedResponse, CancellationToken cancellationToken)
        {
            var handler = new RalbenorDeviceMessageHandler(expectedResponse);
            MessageFromDevice deviceMessage = await Interop.SendRequestAsync(packet, handler.Filter, handler, cancellationToken).ConfigureAwait(false);
            _responseHandlers[deviceMessage.PayloadType](deviceMessage);
        }

        private async Task SendPacketAndProcessTheAnswer(byte[] packet, ResponseBody expectedResponse, IOutputDeviceLocker deviceLocker, CancellationToken cancellationToken)
        {
            var handler = new RalbenorDeviceMessageHandler(expectedResponse);
            MessageFromDevice deviceMessage = await Interop.SendRequestAsync(packet, handler.Filter, handler, deviceLocker, cancellationToken).ConfigureAwait(false);
            _responseHandlers[deviceMessage.PayloadType](deviceMessage);
        }

        #endregion IOOutputDeviceCommands methods

        /// <summary>
        /// Overwrites this instance's settings with the defaults before sending them, so afterwards
        /// the properties read as defaults.
        /// </summary>
        public ValueTask SetDefaultConfigAsync(CancellationToken cancellationToken)
        {
            FlatBufferBuilder builder = new FlatBufferBuilder(1024);
            Offset<SetConfig> configOffset = CreateDefaultConfig(builder); // stores values in the builder itself
            return SendSetConfigAsync(configOffset, builder, cancellationToken);
        }

        public ValueTask SetUserConfigAsync(CancellationToken cancellationToken)
        {
            FlatBufferBuilder builder = new FlatBufferBuilder(256);
            Offset<SetConfig> configOffset = CreateConfigRequest(builder);
            return SendSetConfigAsync(configOffset, builder, cancellationToken);
        }

        /// <summary>
        /// Frames are dropped with a completed task while a firmware lock is held. The data vector
        /// is created before StartSendDmx because a FlatBuffers table cannot be open while a vector
        /// is built.
        /// </summary>
        private ValueTask SendDmxAsync(OutputConfig config, byte[] data, CancellationToken cancellationToken)
        {
            if (_deviceLocker != null)
            {
                return ValueTask.CompletedTask;
            }

            FlatBufferBuilder fbb = new FlatBufferBuilder(1024);
            VectorOffset byteData = SendDmx.CreateDataVector(fbb, data);
            SendDmx.StartSendDmx(fbb);
            SendDmx.AddData(fbb, byteData);
            Offset<SendDmx> sendDmxOffset = SendDmx.EndSendDmx(fbb);

            ValueTask sendTask = SendFlatBufferMessageAsync(RequestBody.SendDmx, sendDmxOffset.Value, fbb, cancellationToken: cancellationToken);
            return sendTask;
        }

        /// <summary>
        /// Does not wait for a reply.
        /// </summary>
        public ValueTask SendArtPollCommandAsync(CancellationToken cancellationToken)
        {
            FlatBufferBuilder fbb = new FlatBufferBuilder(256);
            Offset<SendArtPoll> artPollOffset = RalbenorDeviceUtils.CreateArtPollRequest(fbb);

            ValueTask sendArtPollTask = SendFlatBufferMessageAsync(RequestBody.SendArtPoll, artPollOffset.Value, fbb, cancellationToken: cancellationToken);
            return sendArtPollTask;
        }

        /// <summary>
        /// Same dropping rule as SendDmxAsync; the universe field is always 0.
        /// </summary>
        public ValueTask SendArtNetAsync(OutputConfig config, byte[] data, CancellationToken cancellationToken)
        {
            if (_deviceLocker != null)
            {
                return ValueTask.CompletedTask;
            }

            FlatBufferBuilder fbb = new FlatBufferBuilder(1024);
            VectorOffset byteData = SendArtDmx.CreateDataVector(fbb, data);
            SendArtDmx.StartSendArtDmx(fbb);
            SendArtDmx.AddData(fbb, byteData);
            SendArtDmx.AddUniverse(fbb, 0);
            Offset<SendArtDmx> sendArtDmxOffset = SendArtDmx.EndSendArtDmx(fbb);

            ValueTask sendTask = SendFlatBufferMessageAsync(RequestBody.SendArtDmx, sendArtDmxOffset.Value, fbb, cancellationToken: cancellationToken);
            return sendTask;
        }

        /// <summary>
        /// Wraps the finished FlatBuffers payload into a device packet and hands it to
        /// SendRawDataAsync, together with the lock when one is given.
        /// </summary>
        private ValueTask SendFlatBufferMessageAsync(RequestBody bodyType, int payloadOffset, FlatBufferBuilder frameBuilder, IOutputDeviceLocker deviceLocker = null, CancellationToken cancellationToken = default)
        {
            var packet = RalbenorDeviceUtils.CreatePacketForDevice(bodyType, payloadOffset, frameBuilder);
            return SendRawDataAsync(packet, deviceLocker, cancellationToken);
        }

        #region Serialization

        /// <summary>
        /// Builds a throwaway instance only to read its default values. That instance registers its
        /// own footswitch handler and interop, and it is disposed once its values are copied.
        /// </summary>
        private Offset<SetConfig> CreateDefaultConfig(FlatBufferBuilder builder)
        {
            // Most fields are copied through setters, so DHCP exclusivity and the break-time check
            // apply; DmxMABTime and _RDMEnabled are written as fields.
            IRalbenorDevice defaults = CreateDeviceWithDefaultConfig();

            RalbenorOutputDevice device = (RalbenorOutputDevice)defaults;

            // Takes the default device's array reference rather than copying its bytes.
            this.RgbValues = device.RgbValues;
            this.StaticIp = device.StaticIp;
            this.StaticNetmask = device.StaticNetmask;
            this.StaticGateway = device.StaticGateway;
            this.DhcpClientEnabled = device.DhcpClientEnabled;
            this.DhcpServerEnabled = device.DhcpServerEnabled;
            this.InvertFootswitches = device.InvertFootswitches;
            this.FootSwitchesEnabled = device.FootSwitchesEnabled;
            this.PortAssignment = device.PortAssignment;
            this.DmxOutputBreakTime = device.DmxOutputBreakTime;
            this.DmxRepeatRate = device.DmxRepeatRate;
            this.DmxMABTime = device.DmxMabTime;
            this._RDMEnabled = device._RDMEnabled;
            this.LedFadeSpeed = device.LedFadeSpeed;
            this.LedFadeType = device.LedFadeType;

            device.Dispose();

            return CreateConfigRequest(builder);
        }

        public IRalbenorDevice CreateDeviceWithDefaultConfig()
        {
            RalbenorOutputDevice device = new RalbenorOutputDevice(this.Endpoint, this.DeviceClassificator,
                this.Footswitch, this.Logger, this.TimingProvider);
            device.RgbValues[0] = DEFAULT_LED_ARRAY[0];
            device.RgbValues[2] = DEFAULT_LED_ARRAY[2];
            device.RgbValues[1] = DEFAULT_LED_ARRAY[1];

            device._rawIp = DEFAULT_RAW_IP;
            device._rawNetmask = DEFAULT_RAW_NETMASK;
            device._rawGateway = DEFAULT_RAW_GATEWAY;

            device.DhcpClientEnabled = true;
            device.DhcpServerEnabled = false;
            device.InvertFootswitches = false;
            device.FootSwitchesEnabled = true;
            device.PortAssignment = PORT_ASSIGNMENT.DMX_OUTPUT_ENABLED;
            device.DmxOutputBreakTime = DEFAULT_BREAK_TIME;
            device.DmxRepeatRate = DMX_REPEAT_RATE_MAX;
            device.DmxMabTime = DEFAULT_MAB_TIME;
            device._RDMEnabled = false;
            device.LedFadeSpeed = DEFAULT_LED_SPEED;
            device.LedFadeType = LED_FADE_TYPE.STATUS;

            return device;
        }

        /// <summary>
        /// Serializes the current local settings into a SetConfig table. The RGB bytes are first
        /// copied into a new array, and the Config table is ended before SetConfig starts, since
        /// FlatBuffers builds one table at a time.
        /// </summary>
        private Offset<SetConfig> CreateConfigRequest(FlatBufferBuilder builder)
        {
            var currentConfig = new byte[3] { this.RgbValues[0], this.RgbValues[1], this.RgbValues[2] };

            Config.StartConfig(builder);

            Config.AddLedRgb(builder, LED_RGB.CreateLED_RGB(builder, currentConfig));
            Config.AddIp(builder, _rawIp);
            Config.AddNetmask(builder, _rawNetmask);
            Config.AddGatewayIp(builder, _rawGateway);
            Config.AddDhcpClientEnable(builder, this._dhcpClientEnabled);
            Config.AddDhcpServerEnable(builder, this._dhcpServerEnabled);
            Config.AddInvertFootswitches(builder, this.InvertFootswitches);
            Config.AddFootswitchesEnabled(builder, this.FootSwitchesEnabled);
            Config.AddPortAssignment(builder, this.PortAssignment);
            Config.AddDmxOutputBreakTime(builder, this._dmxOutputBreakTime);
            Config.AddDmxOutputMabTime(builder, this.DmxMABTime);
            Config.AddDmxOutputRepeatRate(builder, this.DmxRepeatRate);
            Config.AddRdmEnabled(builder, this._RDMEnabled);

            Config.AddLedFadeSpeed(builder, this.LedFadeSpeed);
            Config.AddLedFadeType(builder, this.LedFadeType);

            Offset<Config> configOffset = Config.EndConfig(builder);

            SetConfig.StartSetConfig(builder);
            SetConfig.AddConfig(builder, configOffset);

            return SetConfig.EndSetConfig(builder);
        }

        private ValueTask SendSetConfigAsync(Offset<SetConfig> configOffset, FlatBufferBuilder builder, CancellationToken cancellationToken)
        {
            return SendFlatBufferMessageAsync(RequestBody.SetConfig, configOffset.Value, builder, cancellationToken: cancellationToken);
        }

        #endregion Serialization

        #region IDisposable Support

        private bool disposedValue = false; // To detect redundant calls

        /// <summary>
        /// Guarded by disposedValue, so a second Dispose does nothing. The footswitch handler is
        /// removed only when called from Dispose(); the interop, the buffered firmware file and any
        /// held firmware lock are released in both cases.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Interop.RemoveHandler(FootswitchHandler.Filter, FootswitchHandler);
                }
                Interop.Dispose();
                
                CloseFirmwareFile();
                ReleaseDeviceLock();

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion IDisposable Support

        #region Device Lock

        /// <summary>
        /// Locks obtained here are not stored in _deviceLocker, so SendDmxAsync and SendArtNetAsync
        /// keep sending while such a lock is held.
        /// </summary>
        public IOutputDeviceLocker CreateOutputLock() => Interop.Lock();

        public string GetName() => "RALBENOR Device";

        public void Close() { return; }

        public Task ReconnectAsync(CancellationToken cancellationToken) => this.Interop.ReconnectAsync(cancellationToken);
        public Task ReconnectAsync(IOutputDeviceLocker deviceLock, CancellationToken cancellationToken)
            => this.Interop.ReconnectAsync(deviceLock, cancellationToken);

        /// <summary>
        /// Hands the bytes to the interop and returns an already completed task, so awaiting it
        /// does not wait for delivery or for any reply.
        /// </summary>
        public ValueTask SendRawDataAsync(byte[] data, CancellationToken cancellationToken)
        {
            this.Interop.SendData(new FunctionSerializer(() => data));
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// Same as the overload above, but sends under the given lock; a null lock is passed on
        /// unchanged.
        /// </summary>
        public ValueTask SendRawDataAsync(byte[] data, IOutputDeviceLocker deviceLocker, CancellationToken cancellationToken)
        {
            this.Interop.SendData(new FunctionSerializer(() => data), deviceLocker);
            return ValueTask.CompletedTask;
        }

        #endregion Device Lock
    }
}
