using RALBENOR.Data;
using RALBENOR.Midi;
using RALBENOR.Output.Exceptions;
using RALBENOR.Output.Footswitch;
using RALBENOR.Output.OutputDevices;
using Google.FlatBuffers;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Output
{
    /// <summary>
    /// Defines the <see cref="RalbenorDevice" />
    /// </summary>
    public class RalbenorDevice : SerialDormerelDevice, IConfiguration, IRalbenorDevice
    {
        /// <summary>
        /// Defines the RED_CHANNEL
        /// </summary>
        public const ushort RED_CHANNEL = 0;

        /// <summary>
        /// Defines the GREEN_CHANNEL
        /// </summary>
        public const ushort GREEN_CHANNEL = 1;

        /// <summary>
        /// Defines the BLUE_CHANNEL
        /// </summary>
        public const ushort BLUE_CHANNEL = 2;

        /// <summary>
        /// Defines the DEFAULT_BREAK_TIME
        /// </summary>
        private const ushort DEFAULT_BREAK_TIME = 200;

        /// <summary>
        /// Defines the MIN_BREAK_TIME
        /// </summary>
        public const ushort MIN_BREAK_TIME = 200;

        /// <summary>
        /// Defines the MAX_BREAK_TIME
        /// </summary>
        public const ushort MAX_BREAK_TIME = 4000;

        /// <summary>
        /// Defines the MIN_MAB_TIME
        /// </summary>
        public const ushort MIN_MAB_TIME = 20;

        /// <summary>
        /// Defines the MAX_MAB_TIME
        /// </summary>
        public const ushort MAX_MAB_TIME = 4000;

        /// <summary>
        /// Defines the DEFAULT_MAB_TIME
        /// </summary>
        private const ushort DEFAULT_MAB_TIME = 20;

        /// <summary>
        /// Defines the DMX_REPEAT_RATE_MIN
        /// </summary>
        public const byte DMX_REPEAT_RATE_MIN = 0;

        /// <summary>
        /// Defines the DMX_REPEAT_RATE_MAX
        /// </summary>
        public const byte DMX_REPEAT_RATE_MAX = 40;

        /// <summary>
        /// Defines the DEFAULT_RAW_IP
        /// </summary>
        private const uint DEFAULT_RAW_IP = 3232235530;

        /// <summary>
        /// Defines the DEFAULT_RAW_NETMASK
        /// </summary>
        private const uint DEFAULT_RAW_NETMASK = 4294967040;

        /// <summary>
        /// Defines the DEFAULT_RAW_GATEWAY
        /// </summary>
        private const uint DEFAULT_RAW_GATEWAY = 3232235521;

        /// <summary>
        /// Defines the DEFAULT_LED_SPEED
        /// </summary>
        private const byte DEFAULT_LED_SPEED = 0;

        /// <summary>
        /// Gets the DEFAULT_LED_ARRAY
        /// </summary>
        private readonly byte[] DEFAULT_LED_ARRAY = new[] { (byte)0, byte.MaxValue, (byte)0 };

        /// <summary>
        /// Defines the <see cref="SupportedArtNetMethod"/>
        /// </summary>
        public const OutputMethod SupportedArtNetMethod = OutputMethod.ArtNet;

        /// <summary>
        /// Gets the ArtNetDmxSender
        /// </summary>
        private IDictionary<OutputMethod, Func<OutputConfig, byte[], CancellationToken, ValueTask>> ArtNetDmxSender { get; }

        /// <summary>
        /// Defines the FOOTSWITCH_CHANNELS
        /// </summary>
        private const ushort FOOTSWITCH_CHANNELS = 2;

        /// <summary>
        /// Defines the FIRMWARE_UPLOAD_PHASES
        /// </summary>
        private const ushort FIRMWARE_UPLOAD_PHASES = 2;

        /// <summary>
        /// Defines the FIRMWARE_PAGES
        /// </summary>
        private const ushort FIRMWARE_PAGES = 384;

        /// <summary>
        /// Defines the FIRMWARE_PAGE_SIZE
        /// </summary>
        private const ushort FIRMWARE_PAGE_SIZE = 512;

        /// <summary>
        /// Defines the firmwareFileStream.
        /// </summary>
        private MemoryStream _firmwareFileStream;

        /// <summary>
        /// Defines the firmwarePageIndex.
        /// </summary>
        private ushort _firmwarePageIndex;

        /// <summary>
        /// Defines the firmwareUpdatePass.
        /// </summary>
        private ushort _firmwareUpdatePass;

        /// <summary>
        /// Defines the rawIp.
        /// </summary>
        private uint _rawIp;

        /// <summary>
        /// Defines the rawNetmask.
        /// </summary>
        private uint _rawNetmask;

        /// <summary>
        /// Defines the rawGateway.
        /// </summary>
        private uint _rawGateway;

        /// <summary>
        /// Defines the dhcpClientEnabled.
        /// </summary>
        private bool _dhcpClientEnabled;

        /// <summary>
        /// Defines the dhcpServerEnabled.
        /// </summary>
        private bool _dhcpServerEnabled;

        /// <summary>
        /// Defines the dmxOutputBreakTime.
        /// </summary>
        private ushort _dmxOutputBreakTime;

        /// <summary>
        /// Defines the dmxMABTime.
        /// </summary>
        private ushort DmxMABTime;

        /// <summary>
        /// Defines the rdmEnabled.
        /// </summary>
        private bool _RDMEnabled;

        /// <summary>
        /// Defines the firmwareVersionLsb.
        /// </summary>
        private byte _firmwareVersionLsb;

        /// <summary>
        /// Defines the firmwareVersionMsb.
        /// </summary>
        private byte _firmwareVersionMsb;

        /// <summary>
        /// Defines the bootIdLsb.
        /// </summary>
        private byte _bootIdLsb;

        /// <summary>
        /// Defines the bootIdMsb.
        /// </summary>
        private byte _bootIdMsb;

        /// <summary>
        /// Defines the rawCurrentIp.
        /// </summary>
        private uint _rawCurrentIp;

        /// <summary>
        /// Defines the rawCurrentGateway.
        /// </summary>
        private uint _rawCurrentGateway;

        /// <summary>
        /// Defines the macAddress.
        /// </summary>
        private DeviceApi.MAC_ADDRESS _macAddress;

        /// <summary>
        /// Defines the linkSpeed.
        /// </summary>
        private byte _linkSpeed;

        /// <summary>
        /// Defines the bootId.
        /// </summary>
        private string _bootId;

        /// <summary>
        /// Defines the eth3V3Reading.
        /// </summary>
        private ushort _eth3V3Reading;

        /// <summary>
        /// Defines the vBusReading.
        /// </summary>
        private ushort _vBusReading;

        /// <summary>
        /// Defines the vUsbReading.
        /// </summary>
        private ushort _vUsbReading;

        /// <summary>
        /// Defines the vUsb3v3Reading.
        /// </summary>
        private ushort _vUsb3v3Reading;

        /// <summary>
        /// Defines the rxMsgFramingErrors.
        /// </summary>
        private ushort _rxMsgFramingErrors;

        /// <summary>
        /// Defines the device lock held while the firmware is updated.
        /// </summary>
        private IOutputDeviceLocker _deviceLocker;

        /// <summary>
        /// Defines the SUPPORTED_METHODS
        /// </summary>
        private static readonly ImmutableHashSet<OutputMethod> SUPPORTED_METHODS
            = ImmutableHashSet.Create(OutputMethod.ArtNet, OutputMethod.DMX);

        /// <summary>
        /// The _dataBuffer
        /// </summary>
        private readonly List<byte> _dataBuffer = new List<byte>(1024);

        /// <summary>
        /// The _responseHandlers
        /// </summary>
        private readonly Dictionary<DeviceApi.ResponseBody, Action<DeviceApi.MessageFromDevice>> _responseHandlers;

        /// <summary>
        /// Initializes a new instance of the <see cref="RalbenorDevice"/> class.
        /// </summary>
        /// <param name="port">The port<see cref="Serial"/></param>
        /// <param name="outputDevice">The outputDevice<see cref="IOutputDevice"/></param>
        /// <param name="footswitch">The footswitch<see cref="IFootswitch"/></param>
        /// <param name="timingProvider">The timingProvider<see cref="ITimingProvider"/></param>
        public RalbenorDevice(Serial port, IOutputDevice outputDevice = null, IFootswitch footswitch = null, ITimingProvider timingProvider = null)
            : base(port, footswitch ?? new RALBENOR.Output.Footswitch.Footswitch())
        {
            // With no output device supplied, requests go through this instance itself.
            this.OutputDevice = outputDevice ?? this;
            this.TimingProvider = timingProvider ?? new RALBENOR.Data.TimingProvider();
            this.RgbValues = new byte[3];
            this.DeviceType = DeviceType.Ralbenor;
            this._responseHandlers = new Dictionary<DeviceApi.ResponseBody, Action<DeviceApi.MessageFromDevice>>
            {
                { DeviceApi.ResponseBody.GetConfigReply, this.HandleGetQueryResponse },
                { DeviceApi.ResponseBody.LoadFirmwareReply, this.HandleLoadFirmwareStatus },
                { DeviceApi.ResponseBody.QueryInfoReply, this.HandleQueryInfoResponse },
                { DeviceApi.ResponseBody.QueryHwVersionReply, this.HandleQueryHwVersionResponse },
                { DeviceApi.ResponseBody.ReceivedFootswitch, this.HandleReceivedFootswitch },
                { DeviceApi.ResponseBody.ArtPollReply, this.HandleArtPollResponse }
            };

            // The sender table is built from SUPPORTED_METHODS. Adding a method to that set
            // without a matching case makes construction throw NotSupportedException.
            this.ArtNetDmxSender = new Dictionary<OutputMethod, Func<OutputConfig, byte[], CancellationToken, ValueTask>>();
            foreach (var method in SUPPORTED_METHODS)
            {
                switch (method)
                {
                    case OutputMethod.ArtNet:
                        this.ArtNetDmxSender.Add(method, this.SendArtNetAsync);
                        break;

                    case OutputMethod.DMX:
                        this.ArtNetDmxSender.Add(method, this.SendDmxAsync);
                        break;

                    default:
                        throw new NotSupportedException(method.ToString());
                }
            }
        }

        /// <summary>
        /// Gets or sets the RgbValues
        /// </summary>
        public byte[] RgbValues { get; private set; }

        /// <summary>
        /// Gets the OutputDevice
        /// </summary>
        private IOutputDevice OutputDevice { get; }

        /// <summary>
        /// Gets the TimingProvider
        /// </summary>
        private ITimingProvider TimingProvider { get; }

        /// <summary>
        /// Gets or sets the StaticIp
        /// </summary>
        public string StaticIp
        {
            get => RalbenorDeviceUtils.DecomposeIp(this._rawIp);
            set => this._rawIp = RalbenorDeviceUtils.EncodeIp(value);
        }

        /// <summary>
        /// Gets or sets the StaticNetmask
        /// </summary>
        public string StaticNetmask
        {
            get => RalbenorDeviceUtils.DecomposeIp(this._rawNetmask);
            set => this._rawNetmask = RalbenorDeviceUtils.EncodeIp(value);
        }

        /// <summary>
        /// Gets or sets the StaticGateway
        /// </summary>
        public string StaticGateway
        {
            get => RalbenorDeviceUtils.DecomposeIp(this._rawGateway);
            set => this._rawGateway = RalbenorDeviceUtils.EncodeIp(value);
        }

        /// <summary>
        /// Gets or sets a value indicating whether DhcpClientEnabled
        /// </summary>
        public bool DhcpClientEnabled
        {
            get => this._dhcpClientEnabled;
            set
            {
                // Enabling the client turns the server off. Disabling it leaves the server as it
                // was.
                if (value && this._dhcpServerEnabled)
                    this._dhcpServerEnabled = false;
                this._dhcpClientEnabled = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether DhcpServerEnabled
        /// </summary>
        public bool DhcpServerEnabled
        {
            get => this._dhcpServerEnabled;
            set
            {
                // Enabling the server turns the client off. The two are never both true through
                // these setters.
                if (value && this._dhcpClientEnabled)
                    this._dhcpClientEnabled = false;
                this._dhcpServerEnabled = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether FootSwitchesEnabled
        /// </summary>
        public bool FootSwitchesEnabled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether InvertFootswitches
        /// </summary>
        public bool InvertFootswitches { get; set; }

        /// <summary>
        /// Gets or sets the PortAssignment
        /// </summary>
        public DeviceApi.PORT_ASSIGNMENT PortAssignment { get; set; }

        /// <summary>
        /// Gets or sets the DmxOutputBreakTime
        /// </summary>
        public ushort DmxOutputBreakTime
        {
            get => this._dmxOutputBreakTime;
            set
            {
                // These literals are the same bounds as MIN_BREAK_TIME and MAX_BREAK_TIME.
                // Out-of-range values throw and leave the field unchanged.
                if (value < 200 || value > 4000)
                    throw new ArgumentOutOfRangeException(nameof(this.DmxOutputBreakTime),
                        $"Outside of the allowed range, must be between {200} and {4000}");

                this._dmxOutputBreakTime = value;
            }
        }

        /// <summary>
        /// Gets or sets the DmxRepeatRate
        /// </summary>
        public byte DmxRepeatRate { get; set; }

        /// <summary>
        /// Gets or sets the DmxMabTime
        /// </summary>
        public ushort DmxMabTime
        {
            get => this.DmxMABTime;
            set
            {
                // These literals are the same bounds as MIN_MAB_TIME and MAX_MAB_TIME.
                if (value < 20 || value > 4000)
                    throw new ArgumentOutOfRangeException(nameof(this.DmxMabTime), $"MAB time must be between {20} and {4000}");
                this.DmxMABTime = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether RdmEnabled
        /// </summary>
        public bool RdmEnabled
        {
            get
            {
                // Both accessors throw. The RDM flag is carried only through _RDMEnabled in config
                // traffic.
                throw new NotImplementedException("RDM Not yet implemented");
            }
            set
            {
                throw new NotImplementedException("RDM Not yet implemented");
            }
        }

        /// <summary>
        /// Gets or sets the LedFadeSpeed
        /// </summary>
        public byte LedFadeSpeed { get; set; }

        /// <summary>
        /// Gets or sets the LedFadeType
        /// </summary>
        public DeviceApi.LED_FADE_TYPE LedFadeType { get; set; }

        /// <summary>
        /// Gets the FirmwareVersion
        /// </summary>
        public string FirmwareVersion => RalbenorDeviceUtils.StringifyVersionNumber(this._firmwareVersionLsb, this._firmwareVersionMsb);

        /// <summary>
        /// Gets the BootIdVersion
        /// </summary>
        public string BootIdVersion => RalbenorDeviceUtils.StringifyVersionNumber(this._bootIdLsb, this._bootIdMsb);

        /// <summary>
        /// Gets the CurrentIp
        /// </summary>
        public string CurrentIp => RalbenorDeviceUtils.DecomposeIp(this._rawCurrentIp);

        /// <summary>
        /// Gets the CurrentGateway
        /// </summary>
        public string CurrentGateway => RalbenorDeviceUtils.DecomposeIp(this._rawCurrentGateway);

        /// <summary>
        /// Gets the MacAddress
        /// </summary>
        public string MacAddress => RalbenorDeviceUtils.StringifyMac(this._macAddress);

        /// <summary>
        /// Gets the LinkSpeed
        /// </summary>
        public byte LinkSpeed => this._linkSpeed;

        /// <summary>
        /// Gets the HwVersionNumber
        /// </summary>
        public DeviceApi.HW_VERSION_NUMBER HwVersionNumber { get; private set; }

        /// <summary>
        /// Gets the FirmwareId
        /// </summary>
        public string FirmwareId { get; private set; }

        /// <summary>
        /// Gets the BootId
        /// </summary>
        public string BootId => this._bootId;

        /// <summary>
        /// Gets the Eth3V3ReadingMillivolts
        /// </summary>
        public ushort Eth3V3ReadingMillivolts => this._eth3V3Reading;

        /// <summary>
        /// Gets the VBusReadingMillivolts
        /// </summary>
        public ushort VBusReadingMillivolts => this._vBusReading;

        /// <summary>
        /// Gets the VUsbReadingMillivolts
        /// </summary>
        public ushort VUsbReadingMillivolts => this._vUsbReading;

        /// <summary>
        /// Gets the VUsb3v3ReadingMillivolts
        /// </summary>
        public ushort VUsb3v3ReadingMillivolts => this._vUsb3v3Reading;

        /// <summary>
        /// Gets the RxMsgFramingErrors
        /// </summary>
        public ushort RxMsgFramingErrors => this._rxMsgFramingErrors;

        /// <summary>
        /// Defines the FirmwareUpdateFailed
        /// </summary>
        public event EventHandler<Exception> FirmwareUpdateFailed;

        /// <summary>
        /// Defines the FirmwareUpdateInProgress
        /// </summary>
        public event EventHandler<FirmwareCompletion> FirmwareUpdateInProgress;

        /// <summary>
        /// Defines the FirmwareUpdateSucceeded
        /// </summary>
        public event EventHandler FirmwareUpdateSucceeded;

        /// <summary>
        /// Defines the ConfigurationUpdated
        /// </summary>
        public event EventHandler ConfigurationUpdated;

        /// <summary>
        /// Defines the ArtPollReplyReceived
        /// </summary>
        public event EventHandler<RalbenorArtPollReply> ArtPollReplyReceived;

        /// <summary>
        /// The HandleGetQueryResponse
        /// </summary>
        /// <param name="incomingMessage">The incomingMessage<see cref="DeviceApi.MessageFromDevice"/></param>
        private void HandleGetQueryResponse(DeviceApi.MessageFromDevice incomingMessage)
        {
            var response = incomingMessage.Payload<DeviceApi.GetConfigReply>();
            if (!response.HasValue)
            {
                Log.Error($"Message tagged as {incomingMessage.PayloadType} has no value");
                return;
            }
            var messagePayload = response.Value;
            if (!messagePayload.Config.HasValue)
            {
                Log.Error("Config reply has no Config Value.");
                return;
            }
            if (messagePayload.Config.Value.LedRgb != null)
            {
                // Each colour is read at its own channel index, so the array order matches
                // RED_CHANNEL, GREEN_CHANNEL and BLUE_CHANNEL.
                this.RgbValues[(int)RED_CHANNEL] = messagePayload.Config.Value.LedRgb.Value.Rgb((int)RED_CHANNEL);
                this.RgbValues[(int)BLUE_CHANNEL] = messagePayload.Config.Value.LedRgb.Value.Rgb((int)BLUE_CHANNEL);
                this.RgbValues[(int)GREEN_CHANNEL] = messagePayload.Config.Value.LedRgb.Value.Rgb((int)GREEN_CHANNEL);
            }
            // Backing fields are written directly, so values reported by the device bypass the
            // range checks and the DHCP mutual exclusion of the public setters.
            this._rawIp = messagePayload.Config.Value.Ip;
            this._rawNetmask = messagePayload.Config.Value.Netmask;
            this._rawGateway = messagePayload.Config.Value.GatewayIp;

            this._dhcpClientEnabled = messagePayload.Config.Value.DhcpClientEnable;

            this._dhcpServerEnabled = messagePayload.Config.Value.DhcpServerEnable;

            this.InvertFootswitches = messagePayload.Config.Value.InvertFootswitches;

            this.FootSwitchesEnabled = messagePayload.Config.Value.FootswitchesEnabled;

            this.PortAssignment = messagePayload.Config.Value.PortAssignment;

            this._dmxOutputBreakTime = messagePayload.Config.Value.DmxOutputBreakTime;

            this.DmxRepeatRate = messagePayload.Config.Value.DmxOutputRepeatRate;

            this.DmxMABTime = messagePayload.Config.Value.DmxOutputMabTime;

            this._RDMEnabled = messagePayload.Config.Value.RdmEnabled;

            this.LedFadeSpeed = messagePayload.Config.Value.LedFadeSpeed;

            this.LedFadeType = messagePayload.Config.Value.LedFadeType;

            // This is raised with null arguments only after every field is updated, so listeners
            // see a consistent snapshot.
            this.ConfigurationUpdated?.Invoke(this, null);
        }

        /// <summary>
        /// The HandleQueryHwVersionResponse
        /// </summary>
        /// <param name="incomingMessage">The incomingMessage<see cref="DeviceApi.MessageFromDevice"/></param>
        private void HandleQueryHwVersionResponse(DeviceApi.MessageFromDevice incomingMessage)
        {
            var response = incomingMessage.Payload<DeviceApi.QueryHwVersionReply>();
            if (!response.HasValue)
            {
                Log.Error($"Message tagged as {incomingMessage.PayloadType} has no value");
                return;
            }
            var messagePayload = response.Value;
            // A reply without a version block leaves HwVersionNumber unchanged and is not logged.
            if (!messagePayload.HwVersion.HasValue)
                return;
            this.HwVersionNumber = messagePayload.HwVersion.Value.Version;
            Log.Debug(JsonConvert.SerializeObject(messagePayload.HwVersion));
        }

        /// <summary>
        /// The HandleQueryInfoResponse
        /// </summary>
        /// <param name="incomingMessage">The incomingMessage<see cref="DeviceApi.MessageFromDevice"/></param>
        private void HandleQueryInfoResponse(DeviceApi.MessageFromDevice incomingMessage)
        {
            var response = incomingMessage.Payload<DeviceApi.QueryInfoReply>();
            if (!response.HasValue)
            {
                Log.Error($"Message tagged as {incomingMessage.PayloadType} has no value");
                return;
            }
            var messagePayload = response.Value;
            // Trimming the identifier strings removes surrounding padding or whitespace from the
            // reply.
            this.FirmwareId = messagePayload.FirmwareIdString.Trim();
            this._firmwareVersionMsb = messagePayload.FirmwareVersionNumMsb;
            this._firmwareVersionLsb = messagePayload.FirmwareVersionNumLsb;

            this._bootId = messagePayload.BootIdString.Trim();
            this._bootIdMsb = messagePayload.BootVersionNumMsb;
            this._bootIdLsb = messagePayload.BootVersionNumLsb;

            this._rawCurrentIp = messagePayload.ActualIp;

            this._rawCurrentGateway = messagePayload.ActualGwIp;

            // If the reply carries no MAC address, the previous value is kept.
            if (messagePayload.MacAddress != null)
                this._macAddress = messagePayload.MacAddress.Value;

            this._linkSpeed = messagePayload.LinkSpeed;

            this._eth3V3Reading = messagePayload.Eth3v3Mv;

            this._vBusReading = messagePayload.VbusMv;

            this._vUsbReading = messagePayload.VusbMv;

            this._vUsb3v3Reading = messagePayload.Vusb3v3Mv;

            this._rxMsgFramingErrors = messagePayload.RxMsgFramingErrors;
            Log.Debug(JsonConvert.SerializeObject(messagePayload));
        }

        /// <summary>
        /// The HandleLoadFirmwareStatus
        /// </summary>
        /// <param name="incomingMessage">The incomingMessage<see cref="DeviceApi.MessageFromDevice"/></param>
        private void HandleLoadFirmwareStatus(DeviceApi.MessageFromDevice incomingMessage)
        {
            var response = incomingMessage.Payload<DeviceApi.LoadFirmwareReply>();
            if (!response.HasValue)
                return;
            var messageData = response.Value;
            switch (messageData.Status)
            {
                case DeviceApi.LOAD_FIRMWARE_STATUS.BAD_CRC:
                    // Each failure status raises FirmwareUpdateFailed. During an update this also
                    // stops it through FirmwareFailureDelegate.
                    this.FirmwareUpdateFailed?.Invoke(this, new Exception("Bad CRC for firmware update"));
                    break;

                case DeviceApi.LOAD_FIRMWARE_STATUS.NOT_SUPPORTED:
                    this.FirmwareUpdateFailed?.Invoke(this, new Exception("Firmware Update returned NOT_SUPPORTED"));
                    break;

                case DeviceApi.LOAD_FIRMWARE_STATUS.VERIFY_FAILED:
                    this.FirmwareUpdateFailed?.Invoke(this, new Exception("Firmware Verification Failed"));
                    break;

                case DeviceApi.LOAD_FIRMWARE_STATUS.PAGE_NUMBER_OUT_OF_RANGE:
                    this.FirmwareUpdateFailed?.Invoke(this, new Exception("Attempted to write a firmware page out of range"));
                    break;

                case DeviceApi.LOAD_FIRMWARE_STATUS.IN_PROGRESS:
                    // Progress is computed from the counters before the next page is sent. The
                    // percentage therefore reflects the pages already acknowledged.
                    var completion = new FirmwareCompletion(this.CalculateFirmwareUpdateCompletionPercentage());
                    this.FirmwareUpdateInProgress?.Invoke(this, completion);
                    break;

                case DeviceApi.LOAD_FIRMWARE_STATUS.PASS:
                    // PASS runs FirmwareSuccessDelegate, which closes the stream, waits,
                    // reconnects and releases the lock.
                    this.FirmwareUpdateSucceeded?.Invoke(this, null);
                    break;

                default:
                    // Any status not listed above is treated as a failure.
                    this.FirmwareUpdateFailed?.Invoke(this, new Exception($"Bad response from RALBENOR, cannot support symbol {messageData.Status}"));
                    break;
            }
        }

        /// <summary>
        /// The HandleReceivedFootswitch
        /// </summary>
        /// <param name="incomingMessage">The incomingMessage<see cref="DeviceApi.MessageFromDevice"/></param>
        private void HandleReceivedFootswitch(DeviceApi.MessageFromDevice incomingMessage)
        {
            var response = incomingMessage.Payload<DeviceApi.ReceivedFootswitch>();
            if (!response.HasValue)
            {
                Log.Error($"Message tagged as {incomingMessage.PayloadType} has no value");
                return;
            }
            var messagePayload = response.Value;
            if (!messagePayload.FootswitchPressed.HasValue)
            {
                Log.Error("Received footswitch change message does not have a update value");
                return;
            }
            var messageData = messagePayload.FootswitchPressed.Value;

            // Exactly FOOTSWITCH_CHANNELS (2) states are read, one per footswitch, in channel
            // order.
            var footswitchValues = new bool[FOOTSWITCH_CHANNELS];
            for (var channel = 0; channel < FOOTSWITCH_CHANNELS; channel++)
                footswitchValues[channel] = messageData.FootswitchPressed(channel);
            this.Footswitch.OnFootswitchStatusChanged(this, footswitchValues);
        }

        /// <summary>
        /// The HandleArtPollResponse
        /// </summary>
        /// <param name="incomingMessage">The incomingMessage<see cref="DeviceApi.MessageFromDevice"/></param>
        private void HandleArtPollResponse(DeviceApi.MessageFromDevice incomingMessage)
        {
            var response = incomingMessage.Payload<DeviceApi.ArtPollReply>();
            if (!response.HasValue)
            {
                Log.Error($"Message tagged as {incomingMessage.PayloadType} has no value");
                return;
            }
            var messagePayload = response.Value;
            // The reply's raw IP is converted to text before the event is raised.
            this.ArtPollReplyReceived?.Invoke(this, new RalbenorArtPollReply(RalbenorDeviceUtils.DecomposeIp(messagePayload.Ip), messagePayload.LongName));
        }

        /// <summary>
        /// The CalculateFirmwareUpdateCompletionPercentage
        /// </summary>
        /// <returns>The <see cref="ushort"/></returns>
        private ushort CalculateFirmwareUpdateCompletionPercentage()
        {
            // Progress counts the pages sent across both passes out of 384 × 2 = 768 in total, and
            // the integer division truncates. For example, pass 1 at page 192 gives 100 × (192 +
            // 384) / 768 = 75.
            var completion = (100 * (this._firmwarePageIndex + this._firmwareUpdatePass * FIRMWARE_PAGES)) / (FIRMWARE_PAGES * FIRMWARE_UPLOAD_PHASES);
            return (ushort)completion;
        }

        /// <summary>
        /// The BootStateTimeout
        /// </summary>
        public static readonly TimeSpan BootStateTimeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// The GetMessages
        /// </summary>
        /// <param name="data">The data<see cref="byte[]"/></param>
        /// <returns>The <see cref="IEnumerable{MessageFromDevice}"/></returns>
        private IEnumerable<DeviceApi.MessageFromDevice> GetMessages(byte[] data)
        {
            if (data is null)
                throw new ArgumentNullException(nameof(data));
            var sliceIndex = 0;
            while (sliceIndex != -1)
            {
                var start = sliceIndex;
                var slice = data[start..];
                var curMsg = this.GetCompletedMessage(slice, RalbenorDeviceUtils.START_AND_END_FRAME_BYTES.Item1,
                    RalbenorDeviceUtils.START_AND_END_FRAME_BYTES.Item2, out var bytesConsumed);
                // The next slice starts one byte past what the last frame consumed. Iteration
                // stops when no complete frame remains, whether the result is null or empty.
                sliceIndex = sliceIndex + bytesConsumed + 1;
                if (curMsg is null || !curMsg.Any())
                    break;
                // Frames are decoded with a header offset of 3 and the frame size reported by
                // GetMessageFrameSize.
                var message = RalbenorDeviceUtils.DeserializeMessage(curMsg, 3, GetMessageFrameSize());
                yield return message;
            }
        }

        /// <summary>
        /// The FindMessagesDeserializeAndProcessThem
        /// </summary>
        /// <param name="data">The data<see cref="byte[]"/></param>
        /// <returns>The <see cref="int"/></returns>
        private int FindMessagesDeserializeAndProcessThem(byte[] data)
        {
            var processed = 0;
            foreach (var message in this.GetMessages(data))
            {
                processed++;
                try
                {
                    // A payload type with no entry in _responseHandlers throws
                    // KeyNotFoundException. It is logged like any handler error, and the remaining
                    // messages are still processed.
                    this._responseHandlers[message.PayloadType].Invoke(message);
                }
                catch (Exception e)
                {
                    Log.Error($"Error occured while trying to handle request type {message.PayloadType}");
                    Log.Error(e.ToString());
                }
            }
            // The count includes messages whose handler threw, so the receive buffer is still
            // cleared for them.
            return processed;
        }

        /// <summary>
        /// The SendPacketAndProcessTheAnswer
        /// </summary>
        /// <param name="packet">The packet<see cref="byte[]"/></param>
        /// <param name="expectedResponse">The expectedResponse<see cref="DeviceApi.ResponseBody"/></param>
        /// <param name="cancellationToken">The cancellationToken<see cref="CancellationToken"/></param>
        /// <returns>The <see cref="Task"/></returns>
        private Task SendPacketAndProcessTheAnswer(byte[] packet, DeviceApi.ResponseBody expectedResponse,
            CancellationToken cancellationToken)
        {
            return this.SendPacketAndProcessTheAnswer(packet, expectedResponse, null, cancellationToken);
        }

        /// <summary>
        /// The SendPacketAndProcessTheAnswer
        /// </summary>
        /// <param name="packet">The packet<see cref="byte[]"/></param>
        /// <param name="expectedResponse">The expectedResponse<see cref="DeviceApi.ResponseBody"/></param>
        /// <param name="deviceLocker">The device lock<see cref="IOutputDeviceLocker"/></param>
        /// <param name="cancellationToken">The cancellationToken<see cref="CancellationToken"/></param>
        /// <returns>The <see cref="Task"/></returns>
        private async Task SendPacketAndProcessTheAnswer(byte[] packet, DeviceApi.ResponseBody expectedResponse,
            IOutputDeviceLocker deviceLocker, CancellationToken cancellationToken)
        {
            var response =
                await this.OutputDevice.SendRawRequestAsync(packet,
                    d => this.VerifyResponse(d?.ToArray(), expectedResponse),
                    deviceLocker,
                    cancellationToken).ConfigureAwait(false);

            // Only a non-empty response is parsed. A null or empty result produces no handler
            // calls.
            if (response is { Length: > 0 })
                this.FindMessagesDeserializeAndProcessThem(response);
        }

        /// <summary>
        /// The QueryInfoAsync
        /// </summary>
        /// <param name="cancellationToken">The cancellationToken<see cref="CancellationToken"/></param>
        /// <returns>The <see cref="ValueTask"/></returns>
        public ValueTask QueryInfoAsync(CancellationToken cancellationToken)
        {
            var builder = new FlatBufferBuilder(256);

            DeviceApi.QueryInfo.StartQueryInfo(builder);
            var offset = DeviceApi.QueryInfo.EndQueryInfo(builder);

            return this.SendFlatBufferMessageAsync(DeviceApi.RequestBody.QueryInfo, offset.Value, builder, null, cancellationToken);
        }

        /// <summary>
        /// The UpdateFirmwareAsync
        /// </summary>
        /// <param name="firmwarePath">The firmwarePath<see cref="string"/></param>
        /// <param name="cancellationToken">The cancellationToken<see cref="CancellationToken"/></param>
        /// <returns>The <see cref="Task"/></returns>
        public async Task UpdateFirmwareAsync(string firmwarePath, CancellationToken cancellationToken)
        {
            try
            {
                using var firmwareFileStream = this.OpenFirmwareFile(firmwarePath);
                this._firmwareFileStream = new MemoryStream();
                await firmwareFileStream.CopyToAsync(this._firmwareFileStream, cancellationToken).ConfigureAwait(false);
                this._firmwareFileStream.Seek(0, SeekOrigin.Begin);

                this._firmwarePageIndex = 0;
                this._firmwareUpdatePass = 0;
                Log.Debug("about to send boot message");
                // The lock stays set for the whole update. While it is non-null, SendDmxAsync and
                // SendArtNetAsync drop their frames.
                this._deviceLocker = this.OutputDevice.CreateOutputLock();

                // The boot window covers the boot request, the reconnect, attaching the handlers
                // and reading the first page. If it exceeds BootStateTimeout (5 s),
                // BootTimeoutException is thrown before any page is sent.
                var startBoot = this.TimingProvider.GetNowUtc();
                await this.SendBootMessageAsync(this._deviceLocker, cancellationToken).ConfigureAwait(false);
                await this.OutputDevice.ReconnectAsync(this._deviceLocker, cancellationToken).ConfigureAwait(false);
                // The handlers must be attached before the first page goes out, because each
                // IN_PROGRESS reply from the device triggers sending the next page.
                this.AttachAllFirmwareDelegates();
                this.GetFirmwarePage(out var pageData);
                var bootTime = this.TimingProvider.GetNowUtc() - startBoot;
                Log.Debug($"Boot mode time: {bootTime}");
                if (bootTime > BootStateTimeout)
                    throw new BootTimeoutException();
                await this.SendFirmwarePageAsync(pageData, this._deviceLocker, cancellationToken).ConfigureAwait(false);

                // From here on, the remaining pages are driven by FirmwareInProgressDelegate, not
                // by this method.
            }
            catch (Exception e)
            {
                // The handlers may already be attached at this point. If so, raising the event
                // also runs FirmwareFailureDelegate, which closes the stream and releases the
                // lock. Otherwise the lock is released here. The exception is then rethrown to
                // the caller.
                this.InvokeFirmwareUpdateFailed(e);
                this.ReleaseDeviceLock();
                throw;
            }
        }

        /// <summary>
        /// The InvokeFirmwareUpdateFailed
        /// </summary>
        /// <param name="exception">The exception<see cref="Exception"/></param>
        public void InvokeFirmwareUpdateFailed(Exception exception)
        {
            if (exception == null)
                throw new ArgumentNullException(nameof(exception));
            Log.Debug(exception.ToString());

            this.FirmwareUpdateFailed?.Invoke(this, exception);
        }

        /// <summary>
        /// The FirmwareInProgressDelegate
        /// </summary>
        /// <param name="caller">The caller<see cref="object"/></param>
        /// <param name="currentCompletion">The currentCompletion<see cref="FirmwareCompletion"/></param>
        private async void FirmwareInProgressDelegate(object caller, FirmwareCompletion currentCompletion)
        {
            try
            {
                // Once all 384 pages of a pass are sent, the index returns to zero and the pass
                // counter advances. After the second pass nothing more is sent, and the outcome
                // arrives as a PASS or failure status from the device.
                if (this._firmwarePageIndex >= FIRMWARE_PAGES)
                {
                    this._firmwarePageIndex = 0;
                    this._firmwareUpdatePass++;
                    if (this._firmwareUpdatePass == FIRMWARE_UPLOAD_PHASES)
                    {
                        Log.Information("Firmware update complete. Awaiting result from RALBENOR");
                        return;
                    }
                    // Rewinding the stream makes the second pass send the same image again from
                    // its first byte.
                    this._firmwareFileStream.Position = 0;
                }
                this.GetFirmwarePage(out var pageData);
                // This handler is async void, so the update's original token is not available here
                // and CancellationToken.None is used. Any exception is routed to
                // FirmwareUpdateFailed instead of escaping.
                await this.SendFirmwarePageAsync(pageData, this._deviceLocker, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                this.InvokeFirmwareUpdateFailed(exception);
            }
        }

        /// <summary>
        /// The FirmwareFailureDelegate
        /// </summary>
        /// <param name="caller">The caller<see cref="object"/></param>
        /// <param name="error">The error<see cref="Exception"/></param>
        private void FirmwareFailureDelegate(object caller, Exception error)
        {
            Log.Error(error.ToString());
            this.StopFirmwareUpdate();
        }

        /// <summary>
        /// The StopFirmwareUpdate
        /// </summary>
        private void StopFirmwareUpdate()
        {
            this.CloseFirmwareFile();
            this.DetachAllFirmwareDelegates();
        }

        /// <summary>
        /// The FirmwareSuccessDelegate
        /// </summary>
        /// <param name="caller">The caller<see cref="object"/></param>
        /// <param name="eventArgs">The eventArgs<see cref="object"/></param>
        private void FirmwareSuccessDelegate(object caller, object eventArgs)
        {
            Log.Information("Firmware update completed");
            this.CloseFirmwareFile();
            this.DetachAllFirmwareDelegates();
        }

        /// <summary>
        /// The DetachAllFirmwareDelegates
        /// </summary>
        private void DetachAllFirmwareDelegates()
        {
            try
            {
                // Unsubscribing all three handlers keeps a later update from running them twice.
                this.FirmwareUpdateFailed -= this.FirmwareFailureDelegate;
                this.FirmwareUpdateInProgress -= this.FirmwareInProgressDelegate;
                this.FirmwareUpdateSucceeded -= this.FirmwareSuccessDelegate;
                // This blocks the calling thread, which is usually the event raiser, for
                // BootStateTimeout before reconnecting, so the device has time to restart.
                this.TimingProvider.DelayAsync(BootStateTimeout, CancellationToken.None).GetAwaiter().GetResult();
                this.OutputDevice.ReconnectAsync(this._deviceLocker, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                Log.Error(e, $"Error on {nameof(DetachAllFirmwareDelegates)}");
                throw;
            }
            finally
            {
                // The lock is released even when the delay or the reconnect throws. DMX output
                // resumes only once this has run.
                this.ReleaseDeviceLock();
            }
        }

        /// <summary>
        /// The ReleaseDeviceLock
        /// </summary>
        private void ReleaseDeviceLock()
        {
            // The field is read once into a local, disposed, then cleared, so a second call finds
            // null and returns early.
            var deviceLocker = this._deviceLocker;
            var deviceLockerIsNull = deviceLocker is null;
            Log.Debug($"deviceLocker is null: {deviceLockerIsNull}");
            if (deviceLockerIsNull)
                return;
            deviceLocker.Dispose();
            this._deviceLocker = null;
            Log.Debug("Device Lock for " + this.PortName + " has been released");
        }

        /// <summary>
        /// The AttachAllFirmwareDelegates
        /// </summary>
        private void AttachAllFirmwareDelegates()
        {
            // The handlers are added once per update. Detaching them on success or failure keeps
            // later events from driving a finished update.
            this.FirmwareUpdateFailed += this.FirmwareFailureDelegate;
            this.FirmwareUpdateInProgress += this.FirmwareInProgressDelegate;
            this.FirmwareUpdateSucceeded += this.FirmwareSuccessDelegate;
        }

        /// <summary>
        /// The SendBootMessageAsync
        /// </summary>
        /// <param name="deviceLocker">The device lock<see cref="IOutputDeviceLocker"/></param>
        /// <param name="cancellationToken">The cancellationToken<see cref="CancellationToken"/></param>
        /// <returns>The <see cref="Task"/></returns>
        private async Task SendBootMessageAsync(IOutputDeviceLocker deviceLocker, CancellationToken cancellationToken)
        {
            try
            {
                var builder = new FlatBufferBuilder(256);

                var offset = RalbenorDeviceUtils.CreateBootRequest(builder);

                // The boot request is sent while holding the update lock, so it is not interleaved
                // with other locked traffic.
                await this.SendFlatBufferMessageAsync(DeviceApi.RequestBody.RunBootRequest, offset.Value, builder, deviceLocker, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                throw;
            }
        }

        /// <summary>
        /// The GetFirmwarePage
        /// </summary>
        /// <param name="pageData">The pageData<see cref="byte[]"/></param>
        private void GetFirmwarePage(out byte[] pageData)
        {
            // Each page is a fresh zero-filled 512-byte buffer. A short read at the end of the
            // file leaves the remaining bytes as zero.
            pageData = new byte[FIRMWARE_PAGE_SIZE];
            this._firmwareFileStream.Read(pageData, 0, FIRMWARE_PAGE_SIZE);
        }

        /// <summary>
        /// The OpenFirmwareFile
        /// </summary>
        /// <param name="firmwarePath">The firmwarePath<see cref="string"/></param>
        /// <returns>The <see cref="FileStream"/></returns>
        private FileStream OpenFirmwareFile(string firmwarePath)
        {
            try
            {
                // If opening fails, FirmwareUpdateFailed is raised and null is returned instead of
                // throwing.
                return File.OpenRead(firmwarePath);
            }
            catch (Exception e)
            {
                this.InvokeFirmwareUpdateFailed(e);
            }
            return null;
        }

        /// <summary>
        /// The SendFirmwarePageAsync
        /// </summary>
        /// <param name="pageData">The pageData<see cref="byte[]"/></param>
        /// <param name="deviceLocker">The device lock<see cref="IOutputDeviceLocker"/></param>
        /// <param name="cancellationToken">The cancellationToken<see cref="CancellationToken"/></param>
        /// <returns>The <see cref="ValueTask"/></returns>
        private ValueTask SendFirmwarePageAsync(byte[] pageData, IOutputDeviceLocker deviceLocker, CancellationToken cancellationToken)
        {
            var builder = new FlatBufferBuilder(256);
            // The flash flag is set only during the second pass (pass index 1). First-pass pages
            // go out with it cleared.
            var flashCode = this._firmwareUpdatePass == 1;

            var offset = RalbenorDeviceUtils.CreateLoadFirmwarePageRequest(pageData, this._firmwarePageIndex, flashCode, builder);
            // The index advances once the request is built and before it is sent, so a reply
            // to this page always sees the next page number.
            this.IncrementPageIndex();

            return this.SendFlatBufferMessageAsync(DeviceApi.RequestBody.LoadFirmwareRequest, offset.Value, builder, deviceLocker, cancellationToken);
        }

        /// <summary>
        /// The IncrementPageIndex
        /// </summary>
        private void IncrementPageIndex()
        {
            this._firmwarePageIndex++;
        }

        /// <summary>
        /// The CloseFirmwareFile
        /// </summary>
        private void CloseFirmwareFile()
        {
            // The stream is disposed but not cleared, so a later update replaces it with a new
            // MemoryStream.
            this._firmwareFileStream?.Dispose();
        }

        /// <summary>
        /// The GetConfigAsync
        /// </summary>
        /// <param name="cancellationToken">The cancellationToken<see cref="CancellationToken"/></param>
        /// <returns>The <see cref="ValueTask"/></returns>
        public ValueTask GetConfigAsync(CancellationToken cancellationToken)
        {
            var config = RalbenorDeviceUtils.CreateGetConfigRequest(out var builder);

            return this.SendFlatBufferMessageAsync(DeviceApi.RequestBody.GetConfig, config.Value, builder, null, cancellationToken);
        }

        /// <summary>
        /// The QueryHwInfoAsync
        /// </summary>
        /// <param name="cancellationToken">The cancellationToken<see cref="CancellationToken"/></param>
        /// <returns>The <see cref="Task"/></returns>
        public async Task QueryHwInfoAsync(CancellationToken cancellationToken)
        {
            // Outside a firmware update _deviceLocker is null, so this query runs without a lock.
            await this.QueryHwInfoAsync(this._deviceLocker, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The QueryHwInfoAsync
        /// </summary>
        /// <param name="deviceLocker">The device lock<see cref="IOutputDeviceLocker"/></param>
        /// <param name="cancellationToken">The cancellationToken<see cref="CancellationToken"/></param>
        /// <returns>The <see cref="Task"/></returns>
        public async Task QueryHwInfoAsync(IOutputDeviceLocker deviceLocker, CancellationToken cancellationToken)
        {
            Log.Debug($"QueryHwInfoAsync for: {this.DeviceType}");
            var config = RalbenorDeviceUtils.CreateQueryHwInfo(out var builder);
            // The request is sent with the QueryInfo body type, and the wait is for a
            // QueryInfoReply.
            var data = RalbenorDeviceUtils.CreatePacketForDevice(DeviceApi.RequestBody.QueryInfo, config.Value, builder);
            await this.SendPacketAndProcessTheAnswer(data, DeviceApi.ResponseBody.QueryInfoReply, deviceLocker, cancellationToken).ConfigureAwait(false);
            Log.Debug($"After QueryHwInfoAsync for: {this.DeviceType}");
        }

        /// <summary>
        /// The FactoryResetAsync
        /// </summary>
        /// <param name="cancellationToken">The cancellationToken<see cref="CancellationToken"/></param>
        /// <returns>The <see cref="Task"/></returns>
        public async Task FactoryResetAsync(CancellationToken cancellationToken)
        {
            Log.Debug($"FactoryResetAsync for: {this.DeviceType}");
            var config = RalbenorDeviceUtils.CreateFactoryReset(out var builder);
            await this.SendFlatBufferMessageAsync(DeviceApi.RequestBody.FactoryReset, config.Value, builder, null, cancellationToken).ConfigureAwait(false);

            // After the reset command, the code waits 2 s plus BootStateTimeout before
            // reconnecting, so the device has restarted.
            var resetWaitTime = TimeSpan.FromSeconds(2);
            await this.TimingProvider.DelayAsync(resetWaitTime, cancellationToken).ConfigureAwait(false);
            await this.TimingProvider.DelayAsync(BootStateTimeout, cancellationToken).ConfigureAwait(false);
            // The reconnect passes _deviceLocker, which is null unless a firmware update holds the
            // lock.
            await this.OutputDevice.ReconnectAsync(this._deviceLocker, cancellationToken).ConfigureAwait(false);
            Log.Debug($"After FactoryResetAsync for: {this.DeviceType}");
        }

        /// <summary>
        /// The QueryHwVersionAsync
        /// </summary>
        /// <param name="cancellationToken">The cancellationToken<see cref="CancellationToken"/></param>
        /// <returns>The <see cref="Task"/></returns>
        public async Task QueryHwVersionAsync(CancellationToken cancellationToken)
        {
            Log.Debug($"QueryHwVersionAsync for: {this.DeviceType}");
            var builder = new FlatBufferBuilder(256);
            var config = RalbenorDeviceUtils.CreateQueryHwVersion(builder);

            var data = RalbenorDeviceUtils.CreatePacketForDevice(DeviceApi.RequestBody.QueryHwVersion, config.Value, builder);

            await this.SendPacketAndProcessTheAnswer(data, DeviceApi.ResponseBody.QueryHwVersionReply, cancellationToken).ConfigureAwait(false);

            Log.Debug($"After QueryHwVersionAsync for: {this.DeviceType}");
        }

        /// <summary>
        /// The QueryConfigAsync
        /// </summary>
        /// <param name="cancellationToken">The cancellationToken<see cref="CancellationToken"/></param>
        /// <returns>The <see cref="Task"/></returns>
        public async Task QueryConfigAsync(CancellationToken cancellationToken)
        {
            Log.Debug($"QueryConfigAsync for: {this.DeviceType}");
            var config = RalbenorDeviceUtils.CreateGetConfigRequest(out var builder);
            var data = RalbenorDeviceUtils.CreatePacketForDevice(DeviceApi.RequestBody.GetConfig, config.Value, builder);
            await this.SendPacketAndProcessTheAnswer(data, DeviceApi.ResponseBody.GetConfigReply, cancellationToken).ConfigureAwait(false);
            Log.Debug($"After QueryConfigAsync for: {this.DeviceType}");
        }

        /// <summary>
        /// The SetDefaultConfigAsync
        /// </summary>
        /// <param name="cancellationToken">The cancellationToken<see cref="CancellationToken"/></param>
        /// <returns>The <see cref="ValueTask"/></returns>
        public ValueTask SetDefaultConfigAsync(CancellationToken cancellationToken)
        {
            // The default-config path uses a larger initial buffer. FlatBufferBuilder grows on
            // demand, so the size only affects reallocations.
            var builder = new FlatBufferBuilder(1024);
            var config = this.CreateDefaultConfig(builder);
            return this.SendSetConfigAsync(config, builder, cancellationToken);
        }

        /// <summary>
        /// The SetUserConfigAsync
        /// </summary>
        /// <param name="cancellationToken">The cancellationToken<see cref="CancellationToken"/></param>
        /// <returns>The <see cref="ValueTask"/></returns>
        public ValueTask SetUserConfigAsync(CancellationToken cancellationToken)
        {
            var builder = new FlatBufferBuilder(256);
            var config = this.CreateConfigRequest(builder);

            return this.SendSetConfigAsync(config, builder, cancellationToken);
        }

        /// <summary>
        /// The SendDmxAsync
        /// </summary>
        /// <param name="config">The config<see cref="OutputConfig"/></param>
        /// <param name="data">The data<see cref="byte[]"/></param>
        /// <param name="cancellationToken">The cancellationToken<see cref="CancellationToken"/></param>
        /// <returns>The <see cref="ValueTask"/></returns>
        private ValueTask SendDmxAsync(OutputConfig config, byte[] data, CancellationToken cancellationToken)
        {
            //stop sending DMX to the LED strip while it's in the process if being updated, as it may mess up the bootloader
            if (this._deviceLocker is not null)
                return ValueTask.CompletedTask;

            var builder = new FlatBufferBuilder(1024);
            // The data vector must be created before StartSendDmx, because FlatBuffers vectors
            // cannot be built while a table is open.
            var dataVector = DeviceApi.SendDmx.CreateDataVector(builder, data);
            DeviceApi.SendDmx.StartSendDmx(builder);
            DeviceApi.SendDmx.AddData(builder, dataVector);
            var packet = DeviceApi.SendDmx.EndSendDmx(builder);
            return this.SendFlatBufferMessageAsync(DeviceApi.RequestBody.SendDmx, packet.Value, builder, null, cancellationToken);
        }

        /// <summary>
        /// The SendArtPollCommandAsync
        /// </summary>
        /// <param name="cancellationToken">The cancellationToken<see cref="CancellationToken"/></param>
        /// <returns>The <see cref="ValueTask"/></returns>
        public ValueTask SendArtPollCommandAsync(CancellationToken cancellationToken)
        {
            var builder = new FlatBufferBuilder(256);

            var offset = RalbenorDeviceUtils.CreateArtPollRequest(builder);

            return this.SendFlatBufferMessageAsync(DeviceApi.RequestBody.SendArtPoll, offset.Value, builder, null, cancellationToken);
        }

        /// <summary>
        /// The SendArtNetAsync
        /// </summary>
        /// <param name="config">The config<see cref="OutputConfig"/></param>
        /// <param name="data">The data<see cref="byte[]"/></param>
        /// <param name="cancellationToken">The cancellationToken<see cref="CancellationToken"/></param>
        /// <returns>The <see cref="ValueTask"/></returns>
        public ValueTask SendArtNetAsync(OutputConfig config, byte[] data, CancellationToken cancellationToken)
        {
            //stop sending DMX to the LED strip while it's in the process if being updated, as it may mess up the bootloader
            if (this._deviceLocker is not null)
                return ValueTask.CompletedTask;

            var builder = new FlatBufferBuilder(1024);
            var dataVector = DeviceApi.SendArtDmx.CreateDataVector(builder, data);
            DeviceApi.SendArtDmx.StartSendArtDmx(builder);
            DeviceApi.SendArtDmx.AddData(builder, dataVector);
            // Art-Net frames always target universe 0.
            DeviceApi.SendArtDmx.AddUniverse(builder, 0);
            var packet = DeviceApi.SendArtDmx.EndSendArtDmx(builder);
            return this.SendFlatBufferMessageAsync(DeviceApi.RequestBody.SendArtDmx, packet.Value, builder, null, cancellationToken);
        }

        /// <summary>
        /// The OnDataReceived
        /// </summary>
        /// <param name="sender">The sender<see cref="object"/></param>
        /// <param name="data">The data<see cref="byte[]"/></param>
        protected override void OnDataReceived(object sender, byte[] data)
        {
            try
            {
                this.DeviceInteropLogger?.LogReceive(this, DateTime.Now, data);
                this._dataBuffer.AddRange(data);
                // Bytes collect across reads until at least one complete frame can be parsed. A
                // partial frame is kept for the next call.
                var res = this.FindMessagesDeserializeAndProcessThem(this._dataBuffer.ToArray());
                // When any message is handled, the bytes of the complete frames are removed and
                // any bytes after the last complete frame are kept.
                if (res > 0)
                    this._dataBuffer.RemoveRange(0, this.GetConsumedByteCount(this._dataBuffer.ToArray()));
            }
            catch (Exception e)
            {
                Log.Error(e, $"Error on {nameof(OnDataReceived)}");
                this._dataBuffer.Clear();
            }
        }

        /// <summary>
        /// The GetConsumedByteCount
        /// </summary>
        /// <param name="data">The data<see cref="byte[]"/></param>
        /// <returns>The <see cref="int"/></returns>
        private int GetConsumedByteCount(byte[] data)
        {
            var consumed = 0;
            while (consumed < data.Length)
            {
                var curMsg = this.GetCompletedMessage(data[consumed..], RalbenorDeviceUtils.START_AND_END_FRAME_BYTES.Item1,
                    RalbenorDeviceUtils.START_AND_END_FRAME_BYTES.Item2, out var bytesConsumed);
                if (curMsg is null || !curMsg.Any())
                    break;
                consumed += bytesConsumed + 1;
            }
            return Math.Min(consumed, data.Length);
        }

        /// <summary>
        /// The CreateDefaultConfig
        /// </summary>
        /// <param name="builder">The builder<see cref="FlatBufferBuilder"/></param>
        /// <returns>The <see cref="Offset{SetConfig}"/></returns>
        private Offset<DeviceApi.SetConfig> CreateDefaultConfig(FlatBufferBuilder builder)
        {
            // This builds a throwaway device on the same port and output device, then copies its
            // values back through the public setters. The break and MAB range checks apply again
            // here.
            var defaultConfig = (RalbenorDevice)this.CreateDeviceWithDefaultConfig();
            this.RgbValues = defaultConfig.RgbValues;
            this.StaticIp = defaultConfig.StaticIp;
            this.StaticNetmask = defaultConfig.StaticNetmask;
            this.StaticGateway = defaultConfig.StaticGateway;
            // Client is set before server, so setting the server to false cannot undo the client
            // flag.
            this.DhcpClientEnabled = defaultConfig.DhcpClientEnabled;
            this.DhcpServerEnabled = defaultConfig.DhcpServerEnabled;
            this.InvertFootswitches = defaultConfig.InvertFootswitches;
            this.FootSwitchesEnabled = defaultConfig.FootSwitchesEnabled;
            this.PortAssignment = defaultConfig.PortAssignment;
            this.DmxOutputBreakTime = defaultConfig.DmxOutputBreakTime;
            this.DmxRepeatRate = defaultConfig.DmxRepeatRate;
            // MAB time is written to the field directly, skipping the range check its setter would
            // apply.
            this.DmxMABTime = defaultConfig.DmxMabTime;
            this._RDMEnabled = defaultConfig._RDMEnabled;
            this.LedFadeSpeed = defaultConfig.LedFadeSpeed;
            this.LedFadeType = defaultConfig.LedFadeType;

            return this.CreateConfigRequest(builder);
        }

        /// <summary>
        /// The CreateDeviceWithDefaultConfig
        /// </summary>
        /// <returns>The <see cref="IRalbenorDevice"/></returns>
        public IRalbenorDevice CreateDeviceWithDefaultConfig()
        {
            // Null footswitch and timing arguments make the constructor create fresh defaults.
            // Only the values set below are meaningful.
            var newDevice = new RalbenorDevice(this._port, this.OutputDevice, null, null);
            newDevice.RgbValues[RalbenorDevice.RED_CHANNEL] = this.DEFAULT_LED_ARRAY[RalbenorDevice.RED_CHANNEL];
            newDevice.RgbValues[RalbenorDevice.BLUE_CHANNEL] = this.DEFAULT_LED_ARRAY[RalbenorDevice.BLUE_CHANNEL];
            newDevice.RgbValues[RalbenorDevice.GREEN_CHANNEL] = this.DEFAULT_LED_ARRAY[RalbenorDevice.GREEN_CHANNEL];
            newDevice._rawIp = RalbenorDevice.DEFAULT_RAW_IP;
            newDevice._rawNetmask = RalbenorDevice.DEFAULT_RAW_NETMASK;
            newDevice._rawGateway = RalbenorDevice.DEFAULT_RAW_GATEWAY;
            // DHCP client on and server off, in that order, keeps the exclusivity rule intact.
            newDevice.DhcpClientEnabled = true;
            newDevice.DhcpServerEnabled = false;
            newDevice.InvertFootswitches = false;
            newDevice.FootSwitchesEnabled = true;
            newDevice.PortAssignment = DeviceApi.PORT_ASSIGNMENT.DMX_OUTPUT_ENABLED;
            newDevice.DmxOutputBreakTime = RalbenorDevice.DEFAULT_BREAK_TIME;
            // The default repeat rate is the maximum allowed, DMX_REPEAT_RATE_MAX.
            newDevice.DmxRepeatRate = RalbenorDevice.DMX_REPEAT_RATE_MAX;
            newDevice.DmxMabTime = RalbenorDevice.DEFAULT_MAB_TIME;
            newDevice._RDMEnabled = false;
            newDevice.LedFadeSpeed = RalbenorDevice.DEFAULT_LED_SPEED;
            newDevice.LedFadeType = DeviceApi.LED_FADE_TYPE.STATUS;
            return newDevice;
        }

        /// <summary>
        /// The CreateConfigRequest
        /// </summary>
        /// <param name="builder">The builder<see cref="FlatBufferBuilder"/></param>
        /// <returns>The <see cref="Offset{SetConfig}"/></returns>
        private Offset<DeviceApi.SetConfig> CreateConfigRequest(FlatBufferBuilder builder)
        {
            // The LED bytes go out in red, green, blue order regardless of the channel constants'
            // numeric order.
            var ledArray = new[] { this.RgbValues[RED_CHANNEL], this.RgbValues[GREEN_CHANNEL], this.RgbValues[BLUE_CHANNEL] };
            DeviceApi.Config.StartConfig(builder);

            // LED_RGB is a struct, which FlatBuffers builds inline between StartConfig and the Add
            // call. It must not be moved outside the table.
            var configLedArray =
                DeviceApi.LED_RGB.CreateLED_RGB(builder, ledArray);

            DeviceApi.Config.AddLedRgb(builder, configLedArray);
            DeviceApi.Config.AddIp(builder, this._rawIp);
            DeviceApi.Config.AddNetmask(builder, this._rawNetmask);
            DeviceApi.Config.AddGatewayIp(builder, this._rawGateway);
            DeviceApi.Config.AddDhcpClientEnable(builder, this._dhcpClientEnabled);
            DeviceApi.Config.AddDhcpServerEnable(builder, this._dhcpServerEnabled);
            DeviceApi.Config.AddInvertFootswitches(builder, this.InvertFootswitches);
            DeviceApi.Config.AddFootswitchesEnabled(builder, this.FootSwitchesEnabled);
            DeviceApi.Config.AddPortAssignment(builder, this.PortAssignment);
            DeviceApi.Config.AddDmxOutputBreakTime(builder, this._dmxOutputBreakTime);
            DeviceApi.Config.AddDmxOutputMabTime(builder, this.DmxMABTime);
            DeviceApi.Config.AddDmxOutputRepeatRate(builder, this.DmxRepeatRate);
            DeviceApi.Config.AddRdmEnabled(builder, this._RDMEnabled);
            DeviceApi.Config.AddLedFadeSpeed(builder, this.LedFadeSpeed);
            DeviceApi.Config.AddLedFadeType(builder, this.LedFadeType);

            var configOffset = DeviceApi.Config.EndConfig(builder);

            // The Config table must be finished before SetConfig starts, because FlatBuffers
            // forbids nesting table construction.
            DeviceApi.SetConfig.StartSetConfig(builder);
            DeviceApi.SetConfig.AddConfig(builder, configOffset);

            return DeviceApi.SetConfig.EndSetConfig(builder);
        }

        /// <summary>
        /// The SendSetConfigAsync
        /// </summary>
        /// <param name="configOffset">The configOffset<see cref="Offset{SetConfig}"/></param>
        /// <param name="builder">The builder<see cref="FlatBufferBuilder"/></param>
        /// <param name="cancellationToken">The cancellationToken<see cref="CancellationToken"/></param>
        /// <returns>The <see cref="ValueTask"/></returns>
        private ValueTask SendSetConfigAsync(Offset<DeviceApi.SetConfig> configOffset, FlatBufferBuilder builder,
            CancellationToken cancellationToken)
        {
            return this.SendFlatBufferMessageAsync(DeviceApi.RequestBody.SetConfig, configOffset.Value, builder, null, cancellationToken);
        }

        /// <summary>
        /// The SendFlatBufferMessageAsync
        /// </summary>
        /// <param name="bodyType">The bodyType<see cref="DeviceApi.RequestBody"/></param>
        /// <param name="payloadOffset">The payloadOffset<see cref="int"/></param>
        /// <param name="frameBuilder">The frameBuilder<see cref="FlatBufferBuilder"/></param>
        /// <param name="deviceLocker">The device lock<see cref="IOutputDeviceLocker"/></param>
        /// <param name="cancellationToken">The cancellationToken<see cref="CancellationToken"/></param>
        /// <returns>The <see cref="ValueTask"/></returns>
        private ValueTask SendFlatBufferMessageAsync(DeviceApi.RequestBody bodyType, int payloadOffset, FlatBufferBuilder frameBuilder, IOutputDeviceLocker deviceLocker = null, CancellationToken cancellationToken = default)
        {
            var data = RalbenorDeviceUtils.CreatePacketForDevice(bodyType, payloadOffset, frameBuilder);
            // Every request is framed by CreatePacketForDevice and written without waiting for a
            // reply. Only SendPacketAndProcessTheAnswer waits for one.
            return this.SendRawDataAsync(data, deviceLocker, cancellationToken);
        }

        /// <summary>
        /// The GetName
        /// </summary>
        /// <returns>The <see cref="string"/></returns>
        public override string GetName()
        {
            return "RALBENOR Device";
        }

        /// <summary>
        /// The GetSupportedMethods
        /// </summary>
        /// <returns>The <see cref="ICollection{OutputMethod}"/></returns>
        public override ICollection<OutputMethod> GetSupportedMethods()
        {
            return SUPPORTED_METHODS;
        }

        /// <summary>
        /// The AnswerFromBrokenDevice
        /// </summary>
        /// <param name="data">The data<see cref="byte[]"/></param>
        /// <returns>The <see cref="bool"/></returns>
        protected override bool AnswerFromBrokenDevice(byte[] data)
        {
            // This device never reports an answer as coming from a broken unit.
            return false;
        }

        /// <inheritdoc/>
        protected override async void SendCheckDeviceMessage(IOutputDeviceLocker deviceLocker)
        {
            try
            {
                // This check only sends the request. The answer is judged separately by
                // VerifyCheckDeviceResponse.
                await this.QueryHwVersionAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Log.Error(e, $"Cann't QueryHwVersionAsync for RalbenorDevice {this.PortName}");
            }
        }

        /// <inheritdoc/>
        public override bool VerifyCheckDeviceResponse(byte[] data, IOutputDeviceLocker deviceLocker)
        {
            try
            {
                var processed = 0;
                DeviceApi.MessageFromDevice message;
                do
                {
                    // Frames are scanned in order until a QueryHwVersionReply is found. If the
                    // data runs out first, the check fails, and any parse exception also yields
                    // false.
                    var curMsg = this.GetCompletedMessage(data[processed..], RalbenorDeviceUtils.START_AND_END_FRAME_BYTES.Item1,
                        RalbenorDeviceUtils.START_AND_END_FRAME_BYTES.Item2, out var lastInd);
                    processed += lastInd;
                    if (curMsg is null || !curMsg.Any())
                        return false;
                    // This uses a fixed frame size of 4 rather than GetMessageFrameSize.
                    message = RalbenorDeviceUtils.DeserializeMessage(curMsg, 3, 4);
                    Log.Debug($"The payload type is: {message.PayloadType}");
                } while (message.PayloadType != DeviceApi.ResponseBody.QueryHwVersionReply);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The VerifyResponse
        /// </summary>
        /// <param name="data">The data<see cref="byte[]"/></param>
        /// <param name="expectedPayload">The expectedPayload<see cref="DeviceApi.ResponseBody"/></param>
        /// <returns>The <see cref="bool"/></returns>
        private bool VerifyResponse(byte[] data, DeviceApi.ResponseBody expectedPayload)
        {
            return this.GetMessages(data).Any(o => o.PayloadType == expectedPayload);
        }

        /// <inheritdoc/>
        public override ValueTask SendAsync(OutputConfig conf, byte[] data, CancellationToken cancellationToken)
        {
            // Dispatch is by output method, so a method outside SUPPORTED_METHODS throws
            // KeyNotFoundException. The caller's token is not forwarded.
            return this.ArtNetDmxSender[conf.Method](conf, data, CancellationToken.None);
        }

        #region IDisposable Support

        private bool disposedValue = false;

        // This code added to correctly implement the disposable pattern.
        /// <summary>
        /// The Dispose
        /// </summary>
        /// <param name="disposing">The disposing<see cref="bool"/></param>
        protected virtual void Dispose(bool disposing)
        {
            // Cleanup runs once. Repeat calls, including from the finaliser, only set the flag
            // again.
            if (!disposedValue)
            {
                // The firmware stream is closed before the lock is released, so no page read can
                // follow the lock's release.
                this.CloseFirmwareFile();
                this.ReleaseDeviceLock();
            }
            this.disposedValue = true;
        }

        // This code added to correctly implement the disposable pattern.
        /// <inheritdoc/>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged resources and performs other cleanup operations before the
        /// <see cref="RalbenorDevice"/> is reclaimed by garbage collection.
        /// </summary>
        ~RalbenorDevice()
        {
            // Calling from the finaliser passes false, but the same file and lock cleanup still
            // runs.
            this.Dispose(false);
        }

        #endregion IDisposable Support
    }
}
