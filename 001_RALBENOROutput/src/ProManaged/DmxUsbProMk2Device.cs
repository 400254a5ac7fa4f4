/*
 * Drives a second-generation USB DMX widget on top of the shared DmxUsbDevice code. It adds port 2
 * parameter requests, an API key send, and the enabling and disabling of both output ports.
 * Standalone show work is passed on to an IStandaloneShowDevice that the classificator builds in
 * the constructor. Port state is read through a filter and handler pair, also built in the
 * constructor, which picks out label 116 replies and parses them. Reading a show with a length
 * limit turns both ports off for the read and always turns them back on afterwards.
 */
using DORMEREL.Devices.Data;
using RALBENOR.Data;
using RALBENOR.Output.Exceptions;
using RALBENOR.Output.ProManaged.StandaloneShow;
using CommunityToolkit.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace RALBENOR.Output.ProManaged
{
    public sealed class DmxUsbProMk2Device : DmxUsbDevice, IDmxUsbProMk2Device
    {
        public const byte SEND_DMX_PACKET_REQUEST_LABEL2 = 169;

        public const byte SET_API_KEY_LABEL = 13;

        public const byte HARDWARE_VERSION_LABEL = 14;

        public const byte GET_WIDGET_PARAMS_PORT2 = 129;

        public const byte SET_WIDGET_PARAMS_PORT2 = 150;

        /// <summary>
        /// Payload that SendInitApiKeyAsync sends under label 94.
        /// </summary>
        private readonly byte[] _deviceApiKey = [0, 0, 0, 0];

        public const byte SEND_DMX_LABEL_PORT2 = 138;  // Label 138 – 0x8A – Port2 Send DMX, from host (PC) to widget.

        public const byte GET_PORT_ASSIGNMENT_LABEL = 230;

        public const byte SET_PORT_ASSIGNMENT_LABEL = 193;

        public const byte SEND_MIDI_LABEL = 169;

        public const byte RECEIVED_MIDI_LABEL = 181;

        public const byte SHOW_QUERY_LABEL = 171;

        public const byte SHOW_QUERY_REQUEST = 194;

        public const byte SHOW_ERASE_LABEL = 226;

        public const byte SHOW_WRITE_LABEL = 226;

        public const byte SHOW_READ_LABEL = 149;

        public const byte SHOW_CONTROL_LABEL = 226;


        // Label 238 – 0xEE – Port2 Receive DMX.   #Bi-directional communication.   #(widget reply to computer).
        public const byte RECEIVED_DMX_LABEL_PORT2 = 238;

        // Label 211 – 0xD3 – On Change DMX Port2.
        public const byte ON_CHANGE_DMX_LABEL_PORT2 = 211;


        //### Cross Port ###
        public const ushort SHOW_PACKET_DATA_SIZE = 256;
        /// <summary>
        /// A const may refer to one declared below it, so this evaluates to 256 + 8 = 264 bytes.
        /// </summary>
        public const ushort SHOW_PACKET_TOTAL_SIZE = SHOW_PACKET_DATA_SIZE + SHOW_PACKET_HEADER_SIZE;
        public const byte SHOW_PACKET_HEADER_SIZE = 8;

        public const string StandaloneShowFileFormatVersion = "SFA1";
        public const string StandaloneShowFileExtension = "eshow";
        /// <summary>
        /// Together with the maximum below, this bounds a frame record to 1..512 bytes.
        /// </summary>
        public const ushort StandaloneShowNumberBytesPerFrameRecordMin = 1;
        public const ushort StandaloneShowNumberBytesPerFrameRecordMax = 512;

        private readonly IStandaloneShowDevice _showDevice;
        private readonly DORMEREL.Devices.MessageFilters.IMessageFilter _portStatusFilter;
        private readonly DORMEREL.Devices.MessageHandlers.IMessageDeviceHandler<(bool port1Enable, bool port2Enable)> _portStatusHandler;

        public ushort ShowSlotsPerFrame { get { return 36; } }

        /// <summary>
        /// The show device, filter and handler are all created here, so every method that uses them
        /// can rely on them being set.
        /// </summary>
        public DmxUsbProMk2Device(OutputDevices.IOutputDeviceClassificator deviceClassificator, OutputConfig config, IOutputHub outputHub)
            : base(deviceClassificator, config, outputHub)
        {
            // The show device is built from the same config as the base device, and every show
            // member below passes its call on to it.
            _showDevice = deviceClassificator.CreateStandaloneShowDevice(config);
            // The port status reply (label 116) carries the port 1 and port 2 flags.
            _portStatusFilter = new DORMEREL.Devices.MessageFilters.LabelMessageFilter(BorderFilter, Constants.Dormerel.DmxUsb.Ports.FirstPort, 116);
            // ReadGetPortStatusResponseData turns each reply that passes the filter into the
            // (port1, port2) tuple that GetPortStatusAsync returns.
            _portStatusHandler = new DORMEREL.Devices.MessageHandlers.DeviceMessageTypeHandler<(bool port1Enable, bool port2Enable)>(_portStatusFilter, ReadGetPortStatusResponseData);
        }




        /// <summary>
        /// Request format is [Message Header] [Request Label] [Data Length LSB] [Data Length MSB] [Data] [Message Trailer]
        /// </summary>
        public override byte GetDmxPacketRequestLabel() { return 117; }

        #region Overrides of DmxUsbProDevice

        /// <inheritdoc />
        public override bool HasRdmSupport(FirmwareDescription firmware) { return true; }

        #region Implementation of IDmxUsbProMk2Device

        public async Task SendInitApiKeyAsync(CancellationToken cancellationToken)
        {            
            await DeviceInterop.SendDataAsync(94, _deviceApiKey, cancellationToken).ConfigureAwait(AppConstraints.NotOnMainThread);
            // If the token is cancelled while the send is running, the caller still gets
            // OperationCanceledException after the send completes.
            cancellationToken.ThrowIfCancellationRequested();
        }
        #endregion

        public Task<DmxUsbProParamsType> GetParametersForPort2Async(CancellationToken cancellationToken)
        {
            byte label = 118;
            return GetParametersAsync(label, cancellationToken);
        }

        public Task SetParametersForPort2Async(DmxUsbProSetParamsType dmxParameters, CancellationToken cancellationToken)
        {
            // The third argument to the base SetParametersAsync is passed as null.
            const byte label = 119;
            return SetParametersAsync(dmxParameters, label, null, cancellationToken);
        }

        public Task<uint> GetMemorySizeInBytesAsync(CancellationToken cancellationToken){
            return _standaloneShowDevice.GetMemorySizeInBytesAsync(cancellationToken);
        }

        /// <inheritdoc />
        public override int GetChannelStatusBytesLength()
        {
            return 4;
        }

        /// <inheritdoc />
        public override int GetChannelsDataOffset()
        {
            // With the 4 status bytes added, channel data starts at offset 15 + 4 = 19.
            const int headerBytes = 15;
            return headerBytes + GetChannelStatusBytesLength();
        }

        public async Task ShowStartAsync(CancellationToken cancellationToken)
        {
            // Both ports are enabled first. If they never confirm, OutputDeviceIsBusyException is
            // thrown and the show is not started.
            await EnablePortsAsync(cancellationToken).ConfigureAwait(AppConstraints.NotOnMainThread);
            await _standaloneShowDevice.ShowStartAsync(cancellationToken).ConfigureAwait(AppConstraints.NotOnMainThread);
        }

        /// <inheritdoc />
        public ValueTask ShowStopAsync(CancellationToken cancellationToken)
        {
            return _standaloneShowDevice.ShowStopAsync(cancellationToken);
        }

        /// <inheritdoc/>
        public async Task<byte[]> ShowReadAsync(Func<int, CancellationToken, Task> reportProgress, uint maxReadLength, CancellationToken cancellationToken)
        {
                // Any failure is held here so that the ports are re-enabled before the error
                // reaches the caller.
                var exception = default(Exception);

            byte[] showData = Array.Empty<byte>();

            try
            {
            // Disabling is inside the try, so the ports are re-enabled even if this step throws.
            await DisablePortsAsync(cancellationToken).ConfigureAwait(AppConstraints.NotOnMainThread);

                showData = await _standaloneShowDevice.ShowReadAsync(reportProgress, maxReadLength, cancellationToken)
                .ConfigureAwait(AppConstraints.NotOnMainThread);
            }
            catch(Exception ex){
                exception = ex;
            }

            // This call uses CancellationToken.None and no locker, so the ports are restored even
            // after the read was cancelled.
            await EnablePortsAsync(null, CancellationToken.None).ConfigureAwait(AppConstraints.NotOnMainThread);
            // The original exception is rethrown with its stack trace kept. On that path showData
            // is never returned.
            if(exception is not null) ExceptionDispatchInfo.Capture(exception).Throw();

            return showData;
        }

        /// <inheritdoc/>
        public Task<byte[]> ShowReadAsync(Func<int, CancellationToken, Task> reportProgress, CancellationToken cancellationToken){
            // Unlike the overload above, this one goes straight to the show device and leaves the
            // port status alone.
            return _standaloneShowDevice.ShowReadAsync(reportProgress, cancellationToken);
        }

        /// <inheritdoc/>
        public Task ShowWriteAsync(byte[] showData, Func<int, CancellationToken, Task> reportProgress, CancellationToken cancellationToken){
            return _standaloneShowDevice.ShowWriteAsync(showData, reportProgress, cancellationToken);
        }

        /// <inheritdoc/>
        public Task ShowEraseMemoryAsync(Func<int, CancellationToken, Task> reportProgress, CancellationToken cancellationToken){
            return _standaloneShowDevice.ShowEraseMemoryAsync(reportProgress, cancellationToken);
        }

        public Task EnablePortsAsync(CancellationToken cancellationToken)
        {
            return SetPortStatusAsync(true, true, cancellationToken);
        }

        /// <summary>
        /// This private overload exists so that a locker can be passed through to the send and the
        /// status polls.
        /// </summary>
        Task EnablePortsAsync(OutputDevices.IOutputDeviceLocker? locker, CancellationToken cancellationToken)
        {
            return SetPortStatusAsync(true, true, locker, cancellationToken);
        }

        public Task DisablePortsAsync(CancellationToken cancellationToken)
        {
            return SetPortStatusAsync(false, false, cancellationToken);
        }

        public Task SetPortStatusAsync(bool port1Enable, bool port2Enable, CancellationToken cancellationToken)
        {
            return SetPortStatusAsync(port1Enable, port2Enable, null, cancellationToken);
        }

        /// <summary>
        /// Sends label 120 and then polls label 116 until the widget reports the requested state,
        /// or throws if it never does.
        /// </summary>
        async Task SetPortStatusAsync(bool port1Enable, bool port2Enable, OutputDevices.IOutputDeviceLocker? locker, CancellationToken cancellationToken)
        {
            var port1EnableByte = EnablePortToByte(port1Enable);
            var port2EnableByte = EnablePortToByte(port2Enable);
            // Only bytes 0 and 1 carry the flags. Bytes 2 and 3 stay zero.
            var data = new byte[4];
            data[0] = port1EnableByte;
            data[1] = port2EnableByte;
            await DeviceInterop.SendDataAsync(120, data, locker, cancellationToken).ConfigureAwait(AppConstraints.NotOnMainThread);

            // The received values start as the opposite of the request, so the loop below always
            // polls at least once.
            var port1EnableReceived = !port1Enable;
            var port2EnableReceived = !port2Enable;

            // There are at most 11 polls, each after one UsbDeviceReadWriteTimeout delay. For
            // example, asking for (true, true) and getting (true, true) on the first poll ends the
            // loop after one delay.
            for(var i = 0; i < 11 && (port1EnableReceived != port1Enable || port2EnableReceived != port2Enable); i++)
            {
                try
                {
                    // The delay gives the widget time to apply the change before its state is
                    // queried.
                    await TimingProvider.DelayAsync(AppConstraints.UsbDeviceReadWriteTimeout, cancellationToken).ConfigureAwait(AppConstraints.NotOnMainThread);

                    (port1EnableReceived, port2EnableReceived) = await GetPortStatusAsync(locker, cancellationToken)
                    .ConfigureAwait(AppConstraints.NotOnMainThread);
                }
                catch (TimeoutException)
                {
                }
            }
            // The widget still reports a different state after all polls, or every poll timed out.
            if (port1EnableReceived != port1Enable || port2EnableReceived != port2Enable)
                throw new OutputDeviceIsBusyException("Set Port Status");
        }

        public Task<(bool port1Enable, bool port2Enable)> GetPortStatusAsync(CancellationToken cancellationToken)
        {
            return GetPortStatusAsync(null, cancellationToken);
        }

        private Task<(bool port1Enable, bool port2Enable)> GetPortStatusAsync(OutputDevices.IOutputDeviceLocker? locker, CancellationToken cancellationToken)
        {
            byte label = 116;
            var data = Array.Empty<byte>();
            // The empty payload makes this a query. The filter and handler pick out the reply and
            // parse it into the tuple.
            return SendRequestAsync(label, data, m_FilterForPortStatus, m_HandlerForPortStatus, locker, cancellationToken);
        }
        private static byte EnablePortToByte(bool enableValue)
        {
            // enable 1
            // disable 0
            return (byte)(enableValue ? 1 : 0);
        }

        private static bool EnablePortFromByte(byte byteValue)
        {
            // Any nonzero byte counts as enabled, not only 1.
            return byteValue > 0;
        }

        private static (bool port1Enable, bool port2Enable) ReadGetPortStatusResponseData(byte[] devicePacket)
        {
            byte[] data = GetPacketData(devicePacket);
            // Byte 0 of the payload is port 1 and byte 1 is port 2. A payload shorter than two
            // bytes makes this indexing throw.
            var port1Enable = EnablePortFromByte(data[0]);
            var port2Enable = EnablePortFromByte(data[1]);
            return (port1Enable, port2Enable);
        }

        /// <summary>
        /// Returns the payload that starts after the 4-byte header (start, label, length). It is cut
        /// to the length the message reports, but never beyond the packet's end. For example, a
        /// reported length of 4 gives bytes 4..7 when the packet is long enough.
        /// </summary>
        public static byte[] GetPacketData(byte[] devicePacket)
        {
            // A null packet throws ArgumentNullException before any length is read.
            Guard.IsNotNull(devicePacket, nameof(devicePacket));
            const int STARTCODE_OFS = DmxUsbProConstants.PacketDataStartPosition;
            // Adding the start offset turns the reported payload length into an end index measured
            // from the packet start.
            var datalength = DmxUsbProUtils.GetMessageDataLength(devicePacket) + STARTCODE_OFS;
            // Clamping stops the range from running past a short packet. A packet shorter than the
            // header still throws.
            var maxLength = Math.Min(datalength, devicePacket.Length);
            // remove the message header and the leading STARTCODE that is also in the packet.
            var data = devicePacket[STARTCODE_OFS..maxLength];
            return data;
        }
        #endregion

        public byte ConvertOutputPortToCountOfUniversesInTheFrame(byte outputPort){
            // The conversion is done entirely by the show device.
            return _standaloneShowDevice.ConvertOutputPortToCountOfUniversesInTheFrame(outputPort);
        }

        /// <summary>
        /// These private aliases read the readonly fields set in the constructor.
        /// </summary>
        IStandaloneShowDevice _standaloneShowDevice => _showDevice;
        DORMEREL.Devices.MessageFilters.IMessageFilter m_FilterForPortStatus => _portStatusFilter;
        DORMEREL.Devices.MessageHandlers.IMessageDeviceHandler<(bool port1Enable, bool port2Enable)> m_HandlerForPortStatus => _portStatusHandler;
        /// <summary>
        /// The show layout sizes and the serializer come from the show device, so they match what
        /// it reads and writes.
        /// </summary>
        public byte ShowCrcSize => _standaloneShowDevice.ShowCrcSize;
        public byte ShowHeaderSize => _standaloneShowDevice.ShowHeaderSize;
        public IEshowSerializer EshowSerializer => _standaloneShowDevice.EshowSerializer;
        public byte ShowFrameTimestampSize => _standaloneShowDevice.ShowFrameTimestampSize;
    }
}
