using DORMEREL.Devices.Data;

namespace RALBENOR.Output.ProManaged.Constants;

/// <summary>
/// The DMX-USB-Pro widget protocol values the managed devices use, named as they use them; the
/// labels and framing values are those of <see cref="DmxUsbProConstants"/>.
/// </summary>
public static class Dormerel
{
    public static class DmxUsbProLabels
    {
        public const byte REQUEST_PARAMETERS = DmxUsbProConstants.GET_WIDGET_PARAMS_LABEL;
        public const byte SET_DMX_PARAM_CONFIGURATION = DmxUsbProConstants.SET_WIDGET_PARAMS_LABEL;
        public const byte RECEIVE_DMX_PACKET = DmxUsbProConstants.RECEIVED_DMX_PACKET_LABEL;
        public const byte REQUEST_DMX_PACKAGE = DmxUsbProConstants.SEND_DMX_PACKET_REQUEST_LABEL;
        public const byte SET_RECEIVE_DMX_ON_CHANGE = DmxUsbProConstants.SET_RECEIVE_DMX_ON_CHANGE_LABEL;
    }

    public static class DmxUsb
    {
        /// <summary>The DMX start code sent in front of the channels.</summary>
        public const byte START_CODE = DmxUsbProConstants.DmxStartCodeOutputValid;

        public const int START_CODE_SIZE = DmxUsbProConstants.StartCodeLength;

        /// <summary>A received-DMX message starts with one receive-status byte before the start code.</summary>
        public const int CHANNEL_STATUS_DATA_SIZE = 1;

        /// <summary>The widget sends between 24 and 512 channels per DMX packet.</summary>
        public const int MIN_DATA_LENGTH = 24;

        public const int MAX_DATA_LENGTH = 512;

        public static class Ports
        {
            /// <summary>The first (only, on a Pro) DMX port, addressed by the label at this frame offset.</summary>
            public const int FirstPort = DmxUsbProConstants.LabelOffset;
        }
    }
}
