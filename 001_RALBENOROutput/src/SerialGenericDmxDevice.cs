using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Output.Footswitch;
using RALBENOR.Output.OutputDevices;
using DORMEREL.Devices;
using DORMEREL.Devices.Data;
using DORMEREL.Devices.MessageFilters;

namespace RALBENOR.Output
{
    /// <summary>
    /// Serial Dormerel-protocol DMX interface that tells DMXIS, USB Pro, Pro Mk2 and RALBENOR hardware
    /// apart from the replies to its probe messages, and sends one universe of channel data.
    /// </summary>
    public class SerialGenericDmxDevice : SerialDormerelDevice, IOutputDevice
    {
        /// <summary>
        /// Minimum gap in milliseconds between two sent packets; 1000 / 33 gives roughly 30 frames
        /// per second.
        /// </summary>
        private const long s_requiredSendTime = 33; // 30 FPS

        private const byte SET_DMX_TX_MODE = 6;
        private const int MinDataLength = 6;
        private static readonly ImmutableHashSet<OutputMethod> SUPPORTED_METHODS = ImmutableHashSet.Create(OutputMethod.UNIVERSE_1);
        private readonly IMessageFilter _messageFilter;
        private long _lastFrameTime;

        public SerialGenericDmxDevice(Serial port)
            : this(port, null)
        {
        }

        protected SerialGenericDmxDevice(Serial port, IFootswitch footSwitch)
            : base(port, footSwitch)
        {
            _messageFilter = DeviceFabric.Instance.CreateDormerelDmxDeviceMessageFilter();
        }

        private void SendGetWidgetParameterRequest(IOutputDeviceLocker deviceLocker)
        {
            SendThroughPortLegacy(new byte[1], 0x03, deviceLocker);
        }

        private void SendHardwareVersionRequest(IOutputDeviceLocker deviceLocker)
        {
            SendThroughPortLegacy(Array.Empty<byte>(), 0x0E, deviceLocker);
        }

        protected override void OnDataReceived(object sender, byte[] data)
        {
            DeviceInteropLogger?.LogReceive(this, DateTime.Now, data);

            // Runs on every incoming packet, so a QueryHardware reply arriving after the check can
            // still change DeviceType.
            VerifyDmxPro2(data);

            ReceiveData(data);
        }

        protected override void SendCheckDeviceMessage(IOutputDeviceLocker deviceLocker)
        {
            SendGetWidgetParameterRequest(deviceLocker);
        }

        public override bool VerifyCheckDeviceResponse(byte[] data, IOutputDeviceLocker deviceLocker)
        {
            // Reset to the generic type first, so a device that fails both checks below is
            // reported as UsbPro.
            DeviceType = DeviceType.UsbPro; // in our app we consider UsbPro as generic Dormerel used for DMXIS/DIN Pixie)
            if (CheckIsDmxis(data))
            {
                // DMXIS hardware definitely recognized.
                DeviceType = DeviceType.DMXIS;

                if (Footswitch == null)
                {
                    // DMXIS hardware gets a footswitch even when the device was built without one.
                    Footswitch = new Footswitch.Footswitch();
                }

                return true;
            }

            /* Next check if it’s the new Mk2 USB interface… Send the Mk2 QueryHardware Message to the device.
                • Expect Dormerel Protocol Response Label 14 (0x0E) [QueryHardware]
                The response is in the form of a queued Serial Number packet
                • Serial Number Index byte == 0
                • Serial Number Length byte == 2
                • Serial Number Data check: Length = 2 */
            CheckIsDmxProMk2(deviceLocker);

            // Here's how DMXIS checks if it has an actual Dormerel device;
            // It sends a get parameter to the device and try to parse a response.
            // If the response is bad or invalid this check will fail!
            var (i, i1) = _messageFilter.FindMessage(data);
            // Valid only when the filter finds both a start and an end of a message in the reply.
            return i != -1 && i1 != -1;
        }

        private void VerifyDmxPro2(byte[] data)
        {
            // Replies shorter than six bytes cannot hold the device id at index 5 and are ignored.
            if (data == null || data.Length < MinDataLength)
            {
                return;
            }

            var label = data[1];
            if (label != 0x0E)
            {
                return;
            }

            var deviceId = data[5];
            // Any id not listed, including zero, is treated as a Processor.
            DeviceType = deviceId switch
            {
                1 => DeviceType.UsbPro,
                2 => DeviceType.UsbProMk2A,
                3 => DeviceType.UsbProMk2A,
                64 => DeviceType.Ralbenor,
                _ => DeviceType.Processor
            };
        }

        private static bool CheckIsDmxis(byte[] data)
        {
            // check if we receive something from the device which length is lesser then expected
            if (data.Length < MinDataLength)
            {
                return false;
            }

            // check if our device responded by Dmxis flag which is 0x6F
            return 0x6F == data[5];
        }

        private void CheckIsDmxProMk2(IOutputDeviceLocker deviceLocker)
        {
            SendHardwareVersionRequest(deviceLocker);
        }

        public override ValueTask SendAsync(OutputConfig config, byte[] data, CancellationToken cancellationToken)
        {
            // data can start with 0 byte which one is start code.
            // intentionally we don't check 0 byte, because we want send it on the serial port as is.
            var length = data?.Length ?? 0;
            // A frame must hold 25 to 512 channel bytes; null, shorter or longer data throws
            // instead of being padded or cut.
            if (data == null || length is < 25 or > 512)
            {
                throw new ArgumentOutOfRangeException(nameof(data));
            }

            // One extra byte in front carries the DMX start code, so 512 channels become a
            // 513-byte payload.
            var bytes = new byte[length + 1]; // SC Startcode is always 0
            bytes[0] = 0;
            Buffer.BlockCopy(data, 0, bytes, 1, length);
            SendThroughPortLegacy(bytes, 0x06/*Send Data*/);
            return ValueTask.CompletedTask;
        }

        private void SendThroughPortLegacy(byte[] data, byte label, IOutputDeviceLocker deviceLocker = null)
        {
            // Only data frames go through this throttle, so a data frame sent within 33 ms of the
            // previous packet is silently dropped; probe requests are always sent.
            var currentTicks = Environment.TickCount64;
            if (label == 0x06/*Send Data*/ && currentTicks - _lastFrameTime < s_requiredSendTime)
            {
                return; // not enough time to send new frame
            }

            _lastFrameTime = currentTicks;

            var packetForDevice = DmxUsbProUtils.CreatePacketForDevice(label, data);
            // Without an explicit locker the device's own locker is used, as for data frames sent
            // outside a scan.
            SendThroughPort(packetForDevice, deviceLocker ?? DeviceLocker);
        }

        public override string GetName()
        {
            return DeviceType switch
            {
                DeviceType.DMXIS => "DMXIS Hardware",
                DeviceType.UsbPro => "DMX USB PRO",
                DeviceType.UsbProMk2A => "DMX USB PRO Mk2",
                DeviceType.UsbProMk2B => "DMX USB PRO Mk2 Rev.B",
                DeviceType.PixieDin => "DIN Pixie",
                DeviceType.Ralbenor2 or DeviceType.Ralbenor => "RALBENOR",
                _ => "Unknown"
            };
        }

        public override ICollection<OutputMethod> GetSupportedMethods()
        {
            return SUPPORTED_METHODS;
        }
    }
}
