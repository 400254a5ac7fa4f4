namespace DORMEREL.Devices.Data;

/// <summary>
/// Frame layout: start code, label, 2-byte length, data, end code.
/// </summary>
public static class DmxUsbProConstants
{
    public const byte DMXIS_LABEL = 0x40;
    public const byte DMX_START_CODE = 0x7e; // page 10
    public const int DmxStartCodeOffset = 0;
    public const byte DMX_END_CODE = 0xE7; // page 10
    public const int LabelOffset = 1;
    /// <summary>
    /// Length occupies two bytes at offsets 2 and 3, so data begins at offset 4.
    /// </summary>
    public const int MessageLengthOffset = 2; // 2 - 3 based on page 10
    public const int DataOffset = 4;
    public const byte FLASH_PAGE_SIZE = 64;
    public const int FIRMWARE_FLASH_PG = 96;
    public const int FIRMWARE_FLASH_PG_MK2 = 448;
    public const int FIRMWARE_FLASH_PG_MK2_REVB = 768;
    /// <summary>
    /// 448 + 768 = 1216 pages in total.
    /// </summary>
    public const int FIRMWARE_FLASH_COMBINED = FIRMWARE_FLASH_PG_MK2 + FIRMWARE_FLASH_PG_MK2_REVB;
    public const byte REPROGRAM_FIRMWARE_LABEL = 0x01;

    /// <summary>
    /// Flash pages are written with this label after the reprogram label starts the update.
    /// </summary>
    public const byte PROGRAM_FLASH_PAGE_LABEL =
        0x02; // for programming flash, first packet, max size required = 96 bytes (largest of the 3), 32 bytes remaining

    public const byte GET_WIDGET_PARAMS_LABEL =
        0x03; // obviously send a packet with this label to get widget params - will respond with 5 bytes, returns immediately

    public const byte SET_WIDGET_PARAMS_LABEL = 0x04; // pg 16, p 38 user manual

    public const byte RECEIVED_DMX_PACKET_LABEL = 0x05;
    public const byte SEND_DMX_PACKET_REQUEST_LABEL = 0x06;
    public const byte SEND_RDM_PACKET_REQUEST_LABEL = 0x07;
    public const byte SET_RECEIVE_DMX_ON_CHANGE_LABEL = 0x08;
    public const byte GET_WIDGET_SERIAL_NUMBER_LABEL = 0x0A;
    public const byte SEND_RDM_DISCOVERY_REQUEST = 0x0B;

    // The labels of RDM traffic, by what it carries.
    public const byte RdmPacket = SEND_RDM_PACKET_REQUEST_LABEL;
    public const byte UniqueBranch = SEND_RDM_DISCOVERY_REQUEST;
    public const byte RDM_CONTROLLER_RECEIVE_TIMEOUT = 0x0C;
    public const byte QUERY_HARDWARE_VERSION_LABEL = 0x0E;
    public const byte FOOTSWITCH_LABEL = 0x0F;
    public const byte MIDI_INPUT_LABEL = 0x10;
    public const byte ARTPOLL_DEVICES_REPLY_LABEL = 0x11;
    public const byte DORMEREL_DEVICES_MANAGING_LABEL = 0x12;
    public const byte DMX_UNIVERSE_DEVICE_UPDATE_LABEL = 0x13;

    // Minimum packet length: StartCode (1) + Label (1) + Length (2) + EndCode (1) = 5 bytes
    public const int MinPacketLength = 5;

    // Header offset where packet data begins (after StartCode + Label + Length)
    public const int PacketDataStartPosition = 4;

    // Setup of DMX channel exchange
    public const double DmxMultiplicationCoefficient = 10.67; // Datasheet page 22

    public const int StartCodeIndex = 0;
    public const int StartCodeLength = 1;

    /// <summary>
    /// Value for the start-code byte, kept apart from the frame start code 0x7e.
    /// </summary>
    public const byte DmxStartCodeOutputValid = 0x00;
    public const byte DmxStartCodeOutputInvalid = 0x01;

    public const byte DmxRefreshRateDefault = 30;

    public static class HardwareVersions
    {
        public const byte DmxUsbPro = 0x1;
        public const byte DmxUsbProMk2 = 0x2;
        public const byte DmxUsbProMk2RevB = 0x3;
        /// <summary>
        /// Hardware version bytes are not consecutive; compare each one exactly and never test by
        /// range.
        /// </summary>
        public const byte DinPixie2HardwareVersion = 0x32;
        public const byte Ralbenor = 0x40;
    }
}
