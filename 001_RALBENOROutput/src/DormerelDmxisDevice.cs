/*
 * Reads DMXIS footswitch input from a serial device. Each incoming chunk goes to the base class
 * first, then is split into complete frames bounded by the shared start and end bytes. Each frame
 * the footswitch filter recognises is parsed by the message handler, and its LSB and MSB go to the
 * DmxisFootswitch, which is the same object passed to the base constructor as its footswitch.
 */
using System;
using System.Linq;
using RALBENOR.Data;
using RALBENOR.Output.Footswitch;
using DORMEREL.Devices;
using DORMEREL.Devices.MessageFilters;
using DORMEREL.Devices.MessageHandlers;
using System.Runtime.CompilerServices;

namespace RALBENOR.Output
{
    /// <inheritdoc />
    /// <summary>
    /// Represents Interaction with Dormerel DMXIS device
    /// </summary>
    public sealed class DormerelDmxisDevice : SerialGenericDmxDevice
    {
        public const byte DMXIS_FIMRWARE_VERSION_MSB = 0b01101111;

        /// <inheritdoc />
        /// <summary>
        /// Creates new instance of DmxisDevice
        /// </summary>
        public DormerelDmxisDevice(Serial port, IOutputHub outputHub, OutputConfig config) :
            this(port, outputHub, null, config)
        {
        }

        /// <inheritdoc />
        /// <summary>
        /// Creates new instance of DmxisDevice
        /// </summary>
        /// <exception cref="T:System.ArgumentNullException"><paramref name="outputHub" /> is <see langword="null" />.</exception>
        public DormerelDmxisDevice(Serial port, IOutputHub outputHub, IMessageDeviceHandler<DmxisFootswitchMessage> footswitchMessageHandler, OutputConfig config) : base(port, new DmxisFootswitch())
        {
            DeviceType = DeviceType.DmxusbProDmxis;
            // Footswitch holds the DmxisFootswitch created in the base call above, and the cast
            // keeps a typed reference for ProcessFootswitchData.
            DmxisFootswitch = Footswitch as DmxisFootswitch;
            OutputHub = outputHub ?? throw new ArgumentNullException(nameof(outputHub));

            var dmxisInputMessageFilter = new LabelMessageFilter(new DormerelDmxDeviceMessageFilter(), 1, 64);
            // A caller-supplied handler replaces the default one. The two-argument constructor
            // always passes null, so it gets the default handler built on the label filter.
            FootswitchMessageHandler = footswitchMessageHandler ?? new DmxUsbProDeviceMessageStructHandler<DmxisFootswitchMessage>(dmxisInputMessageFilter);
        }

        private DmxisFootswitch DmxisFootswitch { get; }

        private IMessageDeviceHandler<DmxisFootswitchMessage> FootswitchMessageHandler { get; }

        private IOutputHub OutputHub { get; }

        protected override int GetMessageFrameSize()
        {
            // Frame size 5, with the length read at offset 2, drives the complete-message search
            // behind GetCompletedMessage.
            return 2 + 3;
        }

        protected override int GetMessageLenghtOffset()
        {
            return 2;
        }

        protected override void OnDataReceived(object sender, byte[] data)
        {
            base.OnDataReceived(sender, data);
            var offset = 0;
            var endIndex = 0;
            //Find the complete messages between the start byte and the end byte
            while ( endIndex != -1 )
            {
                // endIndex is relative to the slice that starts at offset, so adding endIndex + 1
                // moves offset just past the frame found. When no end is found, endIndex is -1,
                // offset stays where it is and the loop stops after this pass.
                var wrappedMessage = GetCompletedMessage(RuntimeHelpers.GetSubArray(data, System.Range.StartAt(offset)), RalbenorDeviceUtils.START_AND_END_FRAME_BYTES.Item1, RalbenorDeviceUtils.START_AND_END_FRAME_BYTES.Item2, out endIndex);

                offset += endIndex + 1;

                // An empty result means there is no complete frame in this slice.
                if ( !wrappedMessage.Any() ) continue;
                var footswitchStatusMessageFilterResult = FootswitchMessageHandler.Filter.FindMessage(wrappedMessage);
                var footswitchStatusMessageIndex = footswitchStatusMessageFilterResult.Item1;
                var footswitchStatusMessageLength = footswitchStatusMessageFilterResult.Item2;
                if ( footswitchStatusMessageIndex != -1 && footswitchStatusMessageLength != -1 )
                {
                    this.ProcessFootswitchData(wrappedMessage);
                }
            }
        }

        private void ProcessFootswitchData(byte[] wrappedMessage)
        {
            FootswitchMessageHandler.HandleMessage(wrappedMessage);
            var m = FootswitchMessageHandler.GetLastMessage();
            // The footswitch receives the LSB first, then the MSB.
            var properMessage = new byte[2];
            properMessage[0] = m.LSB;
            properMessage[1] = m.MSB;
            DmxisFootswitch.ProcessDmxisFootswitchData(properMessage);
        }
    }
}
