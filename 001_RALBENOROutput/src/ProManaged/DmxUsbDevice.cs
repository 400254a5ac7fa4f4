/*
 * Drives a USB DMX interface on its first port. It sends parameter, receive-mode and DMX-frame
 * requests through the base device's interop, and reads parameters, firmware and serial number
 * back. While at least one universe listener is registered, it subscribes to received-DMX messages
 * on the output hub and cuts each message into channel data. It then copies that data into every
 * listener's cached universe. The first AddListener takes the output out of user control, and
 * removing the last listener hands control back. Fetching the serial number also sets the RDM
 * source UID, and static helpers convert between bytes, strings and integers.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using CommunityToolkit.Diagnostics;
using RALBENOR.Output.OutputDevices.Serializers;
using DORMEREL.Devices;
using DORMEREL.Devices.Data;
using DORMEREL.Devices.Exceptions;
using DORMEREL.Devices.MessageFilters;
using DORMEREL.Devices.MessageHandlers;
using RALBENOR.Data;
using RALBENOR.Data.Devices;
using RALBENOR.Data.Logger;
using RALBENOR.Output.Exceptions;
using RALBENOR.Output.Network;
using RALBENOR.Output.OutputDevices;
using RALBENOR.Output.OutputDevices.MessageFilters;
using RALBENOR.Utils.Extensions;


namespace RALBENOR.Output.ProManaged
{
    public class DmxUsbDevice : ProManagedDevice, IDmxUsbDevice
    {
        protected readonly TimeSpan DeviceTimeout;
        /// <summary>
        /// Listeners that receive decoded universes. Add and remove lock on this list, and a
        /// duplicate add is stored twice.
        /// </summary>
        private readonly List<IUniverseListener> _listeners = new();
        private readonly IRalbenorLogger _logger;
        private readonly IRdmDevice _rdm;
        private readonly ITimingProvider _timingProvider;
        private readonly IMessageFilter _borderMessageFilter;
        private readonly IMessageFilter _receivedDmxFilter;
        private readonly IMessageHandler _dmxInputHandler;
        /// <summary>
        /// Collects Config.IsEnabled by OR over every AddListener call and is written back into
        /// IsEnabled when the last listener leaves. For example, if the output was enabled at the
        /// first add, this becomes true; a second add then sees IsEnabled false, and the OR keeps
        /// it true.
        /// </summary>
        private bool _wasDisabled;

        #region Properties

        private IRalbenorLogger Logger => _logger;

        public IRdmDevice Rdm => _rdm;

        public ITimingProvider TimingProvider => _timingProvider;

        protected IMessageFilter BorderFilter => _borderMessageFilter;

        private IMessageFilter ReceivedDmxFilter => _receivedDmxFilter;

        private IMessageHandler DmxInputHandler => _dmxInputHandler;

        private List<IUniverseListener> Listeners => _listeners;

        #endregion

        #region Constructors

        public DmxUsbDevice(
            IOutputDeviceClassificator deviceClassificator,
            OutputConfig config,
            IOutputHub outputHub,
            ITimingProvider? timingProvider = null,
            IMessageFilter? borderMessageFilter = null,
            IMessageFilter? receivedDmxFilter = null,
            IMessageHandler? dmxInputHandler = null,
            IOutputFabric? outputFabric = null,
            IDataFabric? dataFabric = null,
            IDeviceFabric? deviceFabric = null,
            IRalbenorLogger? logger = null)
            : base(deviceClassificator, config, outputHub, Constants.Dormerel.DmxUsb.Ports.FirstPort, outputFabric)
        {
            // The order of these assignments matters. The received-DMX filter wraps BorderFilter,
            // the input handler wraps ReceivedDmxFilter, and the RDM device reads Logger and
            // TimingProvider. Each property must already be assigned before the next default is
            // built from it.
            _timingProvider = timingProvider ?? new TimingProvider();
            _borderMessageFilter = borderMessageFilter ?? new DormerelDmxDeviceMessageFilter();
            _receivedDmxFilter = receivedDmxFilter ?? new LabelMessageFilter(BorderFilter, Constants.Dormerel.DmxUsb.Ports.FirstPort, Constants.Dormerel.DmxUsbProLabels.RECEIVE_DMX_PACKET);
            _dmxInputHandler = dmxInputHandler ?? new DeviceMessageHandler(ReceivedDmxFilter, HandleDmxData);
            _logger = logger ?? SerilogLogger.Instance;
            _rdm = OutputFabric.GetDormerelDmxRdmDevice(DeviceInterop, Logger, TimingProvider);
        } 

        #endregion


        #region Methods

        /// <summary>
        /// Serializes label and payload through OutputFabric, then picks the interop overload with
        /// or without a lock. A null locker sends the request without holding one.
        /// </summary>
        protected Task<TResponse> SendRequestAsync<TResponse>(
            byte label,
            byte[] data,
            IMessageFilter messageFilter,
            IMessageDeviceHandler<TResponse> messageHandler,
            IOutputDeviceLocker? locker,
            CancellationToken cancellationToken)
        {
            var messageSerializer = OutputFabric.CreateDormerelDmxDeviceSerializer(label, data);

            if (locker == null)
            {
                return DeviceInterop.SendRequestAsync(messageSerializer, messageFilter, messageHandler, cancellationToken);
            }

            return DeviceInterop.SendRequestAsync(messageSerializer, messageFilter, messageHandler, locker, cancellationToken);       //returns Task<TResponse>.
        }

        /// <summary>
        /// Sends the parameter block under the given label, holding the lock token if one is given.
        /// Cancellation is checked again after the send, so a token cancelled during the send still
        /// ends in OperationCanceledException.
        /// </summary>
        protected async Task SetParametersAsync(DmxUsbProSetParamsType dmxParameters, byte label, IOutputDeviceLocker? lockToken, CancellationToken cancellationToken)
        {
            #region Acquire

            await DeviceInterop.SendDataAsync(label, dmxParameters, lockToken, cancellationToken).ConfigureAwait(false);

            cancellationToken.ThrowIfCancellationRequested();

            #endregion
        }

        /// <summary>
        /// Uses the SET_DMX_PARAM_CONFIGURATION label with no lock.
        /// </summary>
        public Task SetParametersForPort1Async(DmxUsbProSetParamsType dmxParameters, CancellationToken cancellationToken)
        {
            #region Acquire

            byte port1_label = Constants.Dormerel.DmxUsbProLabels.SET_DMX_PARAM_CONFIGURATION;

            return SetParametersAsync(dmxParameters, port1_label, null, cancellationToken);

            #endregion
        }

        /// <summary>
        /// The option enum is cast to one byte and sent as the whole payload.
        /// </summary>
        public async Task SetReceiveDmxOnChangeAsync(ReceiveDmxOnChangeOptions sendDmxOnChange, CancellationToken cancellationToken)
        {
            #region Acquire

            var label = Constants.Dormerel.DmxUsbProLabels.SET_RECEIVE_DMX_ON_CHANGE;
            byte[] data = [(byte)sendDmxOnChange];

            await DeviceInterop.SendDataAsync(label, data, cancellationToken).ConfigureAwait(false);

            cancellationToken.ThrowIfCancellationRequested();

            #endregion
        }

        /// <summary>
        /// Virtual, so a derived device can return a different request label;
        /// SendDmxPacketRequestAsync reads it through this method.
        /// </summary>
        public virtual byte GetDmxPacketRequestLabel() => Constants.Dormerel.DmxUsbProLabels.REQUEST_DMX_PACKAGE;

        /// <summary>
        /// Sends an empty payload under the label from GetDmxPacketRequestLabel.
        /// </summary>
        public virtual async ValueTask SendDmxPacketRequestAsync(CancellationToken cancellationToken)
        {
            #region Acquire

            var data = Array.Empty<byte>();
            var label = GetDmxPacketRequestLabel();

            await DeviceInterop.SendDataAsync(label, data, cancellationToken).ConfigureAwait(false);

            cancellationToken.ThrowIfCancellationRequested();

            #endregion
        }

        public virtual bool HasRdmSupport(FirmwareDescription firmware)
        {
            // A null firmware gives false. Only version 2.4 passes: 2.4 is true, while 2.5 or 3.4
            // is false.
            return firmware != null && firmware.FirmwareMSB == 2 && firmware.FirmwareLSB == 4;
        }

        public FirmwareDescription GetFirmwareDescription(DmxUsbProParamsType port1Parameters)  //could be obtained as API result from DMX USB (Constants.Dormerel.DmxUsbProLabels.REQUEST_PARAMETERS)
        {
            // Wraps only the Firmware field of the parameters already read; nothing is sent to the
            // device here.
            return new FirmwareDescription(port1Parameters.Firmware);
        }

        /// <summary>
        /// Asks the first port for parameters under the given label. An
        /// InvalidDeviceAnswerException passes through unchanged. Any other exception, cancellation
        /// included, is logged and replaced by InvalidDeviceAnswerException with an empty payload.
        /// </summary>
        protected async Task<DmxUsbProParamsType> GetParametersAsync(byte label, CancellationToken cancellationToken)
        {
            #region Acquire

            try
            {
                return await DeviceInterop.SendRequestAsync<DmxUsbProParamsType>(Constants.Dormerel.DmxUsb.Ports.FirstPort, label, cancellationToken).ConfigureAwait(false);
            }
            catch (InvalidDeviceAnswerException)
            {
                throw;
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "GetParametersAsync");
                throw new InvalidDeviceAnswerException(Array.Empty<byte>());
            }
            #endregion
        }

        public Task<DmxUsbProParamsType> GetParametersForPort1Async(CancellationToken cancellationToken)
        {
            #region Acquire

            byte port1_label = Constants.Dormerel.DmxUsbProLabels.REQUEST_PARAMETERS;
            return GetParametersAsync(port1_label, cancellationToken);

            #endregion
        }

        /// <summary>
        /// Firmware comes from a full parameter request on port 1, so it fails the same way
        /// GetParametersAsync does.
        /// </summary>
        public override async Task<FirmwareDescription> GetFirmwareVersionAsync(CancellationToken cancellationToken)
        {
            #region Acquire

            var param = await GetParametersForPort1Async(cancellationToken).ConfigureAwait(false);

            return new FirmwareDescription(param.Firmware);

            #endregion
        }

        public void AddListener(IUniverseListener listener)
        {
            // A null listener throws before any config change.
            Guard.IsNotNull(listener);

            // Each call disables the output and locks user control, even when listeners already
            // exist.
            _wasDisabled |= Config.IsEnabled;
            Config.IsEnabled = false;
            Config.CanBeEnabledByUser = false;

            var needToInit = false;

            lock (Listeners)
            {
                // True only when the list was empty before this add, so the hub handler is
                // registered once per run of listeners.
                needToInit = !Listeners.Any();
                Listeners.Add(listener);
            }

            if (needToInit)
            {
                OutputHub.AddIncomedMessageHandler(EndpointDescription, ReceivedDmxFilter, DmxInputHandler);
            }
        }

        /// <summary>
        /// Ищет индексы начала и конца полного сообщения в массиве данных.
        /// Сообщение имеет следующую структуру:
        /// Offset 0: Start of message (обычно {0x7E})
        /// Offset 1: Message label (пропускаем)
        /// Offset messageLengthOffset: Длина сообщения (2 байта, UInt16, little-endian)
        /// ... данные сообщения ...
        /// Конец сообщения: endOfMessage (обычно {0xE7})
        /// </summary>
        /// <param name="data">Массив байтов с данными.</param>
        /// <param name="startOfMessage">Маркер начала сообщения.</param>
        /// <param name="endOfMessage">Маркер конца сообщения.</param>
        /// <param name="messageLengthOffset">Смещение байтов с длиной сообщения.</param>
        /// <param name="emptyMessageSize">Размер пустого сообщения (заголовок + концевик без данных).</param>
        /// <returns>Кортеж: (индекс начала, индекс конца). Если сообщение не найдено — (-1, -1).</returns>
        public static (int startIdx, int endIdx) FindCompleteMessageIndex(byte[] data, byte startOfMessage, byte endOfMessage, int messageLengthOffset, int emptyMessageSize)
        {

            // Only the first start byte is examined. If the checks that follow fail, no later
            // start byte is tried.
            var startIdx = Array.IndexOf(data, startOfMessage);
            if (startIdx == -1)
            {
                return (-1, -1); //Стартовый байт не найден
            }

            // Worked example with start 0x7E, end 0xE7, messageLengthOffset 2 and emptyMessageSize
            // 5. For data [7E, L, 02, 00, a, b, E7], startIdx is 0 and 5 <= 7. msgLength reads 2
            // in the host's byte order. endIdx is 0 + 2 + 5 - 1 = 6, and data[6] is E7, so the
            // result is (0, 6).
            var length = emptyMessageSize;
            if (length + startIdx > data.Length)
            {
                return (-1, -1); //Данные меньше минимального размера для анализа
            }

            //--- Извлекаем длину сообщения ---
            var msgLength = BitConverter.ToUInt16(data, messageLengthOffset + startIdx);

            // Рассчитываем ожидаемый конечный индекс: начальный индекс + длина сообщения + размер пустого сообщения - 1 (так как индексация с 0)
            var endIdx = startIdx + msgLength + length - 1;
            // An endIdx past the array means the message has not fully arrived yet, so the call
            // reports not found.
            if (endIdx >= data.Length)
            {
                return (-1, -1); //Сообщение не помещается в массив
            }

            //--- Проверяем конечный маркер ---
            if (data[endIdx] != endOfMessage)
            {
                return (-1, -1); //Неверный конец сообщения
            }

            return (startIdx, endIdx);
        }

        /// <summary>
        /// Virtual, so a derived device can change the status-byte count and with it the channel
        /// offset.
        /// </summary>
        public virtual int GetChannelStatusBytesLength() => Constants.Dormerel.DmxUsb.CHANNEL_STATUS_DATA_SIZE;

        /// <summary>
        /// Bytes to skip from a message's first index to reach channel data: a fixed 4, plus the
        /// channel status bytes, plus the start code.
        /// </summary>
        public virtual int GetChannelsDataOffset() => 4
                                                      + GetChannelStatusBytesLength()
                                                      + Constants.Dormerel.DmxUsb.START_CODE_SIZE;

        /// <summary>
        /// Lazily yields the channel bytes of each received-DMX message found in the buffer. A
        /// message is taken only if both indices are valid and its span exceeds the channel offset.
        /// </summary>
        private IEnumerable<byte[]> GetDmxChannelsData(byte[] data)
        {
            var controller = ReceivedDmxFilter;
            var messageIndex = controller.FindMessage(data);
            var channelsOffset = GetChannelsDataOffset();

            while (messageIndex.Item1 != -1 && messageIndex.Item2 != -1 && (messageIndex.Item2 - messageIndex.Item1) > channelsOffset)
            {
                // Example: a match (10, 530) with an offset of 6 yields bytes 16 to 529, 514 in
                // all. The range end is exclusive, so the byte at the end index is left out.
                var startIndex = messageIndex.Item1 + channelsOffset;

                var range = new Range(
                    new Index(startIndex),
                    new Index(messageIndex.Item2)
                );

                var channelsData = data[range];

                // The rest of the buffer starts at the previous end index, and the next message is
                // searched for before the current slice is yielded.
                data = data[new Range(new Index(messageIndex.Item2), Index.End)];
                messageIndex = controller.FindMessage(data);

                yield return channelsData;
            }
        }

        public void HandleDmxData(byte[] data)
        {
            try
            {
                // One timestamp is shared by every packet handled in this call.
                var now = TimingProvider.GetNowUtc();

                foreach (var channelsData in GetDmxChannelsData(data))
                {
                    // The list is indexed here without taking the Listeners lock.
                    for (var i = 0; i < Listeners.Count; i++)
                    {
                        var listener = Listeners[i];
                        var universe = listener.GetUniverseFromCache();

                        universe.ReceivedAtUtc = now;
                        // Id is always set to 0 and Source to this device's endpoint, whatever the
                        // packet holds.
                        universe.Id = 0;
                        universe.Source = EndpointDescription.Endpoint;

                        // Channels are cleared first and then overwritten with at most their own
                        // length. A 24-byte packet into a 512-channel universe sets channels 0 to
                        // 23 and leaves 24 to 511 at zero; a longer packet is cut off.
                        var bytesToCopy = Math.Min(universe.Channels.Length, channelsData.Length);
                        Array.Clear(universe.Channels, 0, universe.Channels.Length);
                        Array.Copy(channelsData, universe.Channels, bytesToCopy);

                        listener.AddUniverse(universe);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removing a listener that is not in the list changes nothing in it. Unregistering and
        /// restoring still run if the list is then empty.
        /// </summary>
        public void RemoveListener(IUniverseListener listener)
        {
            Guard.IsNotNull(listener);

            lock (Listeners)
            {
                Listeners.Remove(listener);

                if (Listeners.Any())
                {
                    return;
                }

                // Unregisters with the same filter and handler instances that AddListener
                // registered.
                OutputHub.RemoveIncomedMessageHandler(EndpointDescription, ReceivedDmxFilter, DmxInputHandler);
                Config.CanBeEnabledByUser = true;
                // Restores the enabled state collected by AddListener and resets the flag for the
                // next run of listeners.
                Config.IsEnabled = _wasDisabled;
                _wasDisabled = false;
            }
        }

        /// <summary>
        /// A null array throws at dmx.Length. Lengths outside MIN_DATA_LENGTH to MAX_DATA_LENGTH,
        /// both inclusive, throw ArgumentOutOfRangeException.
        /// </summary>
        public override ValueTask SendDmxAsync(byte[] dmx, CancellationToken cancellationToken)
        {
            var length = dmx.Length;
            if (length is < Constants.Dormerel.DmxUsb.MIN_DATA_LENGTH or > Constants.Dormerel.DmxUsb.MAX_DATA_LENGTH)
            {
                throw new ArgumentOutOfRangeException(nameof(dmx));
            }

            // Prepends START_CODE at index 0 and copies the channels in from index 1. For example,
            // 512 channel bytes become a 513-byte frame when START_CODE_SIZE is 1.
            var data = new byte[length + Constants.Dormerel.DmxUsb.START_CODE_SIZE];
            data[0] = Constants.Dormerel.DmxUsb.START_CODE;
            Buffer.BlockCopy(dmx, 0, data, 1, length);

            return base.SendDmxAsync(data, cancellationToken);
        }

        public override async Task<DmxSerialNumberResponse> GetSerialNumberAsync(CancellationToken cancellationToken)
        {
            // Each call to GetSerialNumberAsync rewrites the RDM source UID from the answer.
            var response = await base.GetSerialNumberAsync(cancellationToken).ConfigureAwait(false);
            WriteSourceUid(response);
            return response;
        }

        private void WriteSourceUid(DmxSerialNumberResponse response)
        {
            // Builds a 6-byte UID: the ASCII bytes 'i' and 'r', then the serial bytes in the order
            // Byte3LSB, Byte2, Byte1, Byte0MSB. The result replaces Rdm.SourceUid.
            var sourceUid = new byte[6];

            sourceUid[0] = (byte)'i';
            sourceUid[1] = (byte)'r';
            sourceUid[2] = response.Byte3LSB;
            sourceUid[3] = response.Byte2;
            sourceUid[4] = response.Byte1;
            sourceUid[5] = response.Byte0MSB;

            Rdm.SourceUid = sourceUid;
        }

        #region Utils

        public static byte[] ConvertStringToBytes(string str)
        {
            // ASCII encoding turns any character outside 0 to 127 into '?'.
            return Encoding.ASCII.GetBytes(str);
        }

        public static string ConvertBytesToString(byte[] data)
        {
            // Bytes above 0x7F decode as '?'.
            return Encoding.ASCII.GetString(data);
        }

        public static uint ConvertBytesToUInt32(byte[] data)
        {
            // Reads only the first 4 bytes in the host's byte order and ignores any extra bytes.
            EnsureLength(data, 4);
            return BitConverter.ToUInt32(data);
        }

        public static int ConvertBytesToInt32(byte[] data)
        {
            // Same checks as the unsigned read: at least 4 bytes, host byte order.
            EnsureLength(data, 4);
            return BitConverter.ToInt32(data);
        }

        public static ushort ConvertBytesToUInt16(byte[] data)
        {
            // Needs at least 2 bytes and reads the first two in host byte order.
            EnsureLength(data, 2);
            return BitConverter.ToUInt16(data);
        }

        private static void EnsureLength(byte[] data, int requiredLength)
        {
            // A null array throws ArgumentNullException. A short one throws ArgumentException that
            // states both the required and the actual length.
            Guard.IsNotNull(data);

            if (data.Length < requiredLength)
            {
                throw new ArgumentException($"Byte array must contain at least {requiredLength} bytes, but only {data.Length} bytes were provided.", nameof(data));
            }
        }

        public static byte[] ConvertUInt32ToBytes(uint valueToConvert)
        {
            // Writes 4 bytes in host byte order, the same order ConvertBytesToUInt32 reads.
            return BitConverter.GetBytes(valueToConvert);
        }

        public static byte[] ConvertUInt16ToBytes(ushort valueToConvert)
        {
            // Writes 2 bytes in host byte order, the same order ConvertBytesToUInt16 reads.
            return BitConverter.GetBytes(valueToConvert);
        }

        public static byte[] ConvertInt32ToBytes(int valueToConvert)
        {
            // Writes 4 bytes in host byte order, the same order ConvertBytesToInt32 reads.
            return BitConverter.GetBytes(valueToConvert);
        }

        #endregion
 
        #endregion
    }
}
