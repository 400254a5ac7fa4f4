/*
 * Gathers the byte offsets, field values and parameter IDs for building and parsing RDM packets,
 * plus two structs for firmware pages. Offsets index the whole packet from the 0xCC start code: a
 * 24-byte header, then parameter data whose length sits in slot 23, then a checksum of
 * CheckSumSize bytes. Responses reuse slot 16 for the response type and slot 17 for the message
 * count. The RdmData structs pack with no padding, so their bytes line up field after field with
 * nothing between.
 */
using System;
using System.Runtime.InteropServices;

namespace DORMEREL.Devices.Data;

public static class RdmConstants
{
    // Packet Offsets
    // see https://tsp.esta.org/tsp/documents/docs/E1-20_2010.pdf section 6

    public const int START_CODE_SLOT = 0;
    public const int SUB_START_CODE_SLOT = 1;
    public const int MESSAGE_LENGTH_SLOT = 2;
    /// <summary>
    /// A six-byte UID fills slots 3 to 8, so the source UID starts at 9 and runs to 14, leaving 15
    /// for the transaction number.
    /// </summary>
    public const int DESTINATION_UID_SLOT = 3;
    public const int SOURCE_UID_SLOT = 9;
    public const int TRANSACTION_NUMBER_SLOT = 15;
    /// <summary>
    /// Slot 16 is also RESPONSE_TYPE_SLOT, so what it holds depends on whether the packet is a
    /// request or a response.
    /// </summary>
    public const int PORT_ID_SLOT = 16;

    // Only used for responses
    public const int RESPONSE_TYPE_SLOT = 16;
    public const int MESSAGE_COUNT_SLOT = 17;

    // Required SubDevice to be zero
    public const int SUB_DEVICE_MSB_SLOT = 18;
    public const int SUB_DEVICE_LSB_SLOT = 19;

    public const int COMMAND_CLASS_SLOT = 20;
    public const int PARAMETER_ID_MSB_SLOT = 21;
    public const int PARAMETER_ID_LSB_SLOT = 22;
    public const int PARAMETER_DATA_LENGTH_SLOT = 23;
    /// <summary>
    /// Data length is read from slot 23; with 4 data bytes, data fills slots 24 to 27 and the
    /// 2-byte checksum follows at 28 and 29.
    /// </summary>
    public const int PARAMETER_DATA_SLOT = 24;

    // Packet Fields

    // Start codes 0xCC - RDM START_CODE, 0x01 RDM SUB_START_CODE
    public const byte SC_RDM_1 = 0xCC;

    public const byte SC_SUB_MESSAGE = 0x01;

    // Command Classes
    public const byte DISCOVERY_COMMAND = 0x10;
    /// <summary>
    /// Each response class is its request class plus one: 0x10 to 0x11, 0x20 to 0x21, 0x30 to 0x31.
    /// </summary>
    public const byte DISCOVERY_COMMAND_RESPONSE = 0x11;
    public const byte GET_COMMAND = 0x20;
    public const byte GET_COMMAND_RESPONSE = 0x21;
    public const byte SET_COMMAND = 0x30;
    public const byte SET_COMMAND_RESPONSE = 0x31;

    // Response Types
    public const byte RESPONSE_TYPE_ACK = 0x00;
    public const byte RESPONSE_TYPE_NACK_REASON = 0x02;

    // DORMEREL's ESTA Manufacturer Code ID is 0x454E

    public const byte MANUFACTURER_ID_MSB = 0x45;
    /// <summary>
    /// These two bytes are the first two of DefaultSourceUid, counted by DORMEREL_UID_PREFIX_SIZE.
    /// </summary>
    public const byte MANUFACTURER_ID_LSB = 0x4E;

    // Parameter IDs
    public const ushort DISC_UNIQUE_BRANCH = 0x0001;

    public const ushort DISC_MUTE = 0x0002;
    public const ushort DISC_UN_MUTE = 0x0003;

    public const ushort STATUS_MESSAGES = 0x0030;
    public const ushort GET_SUPPORTED_PARAMS = 0x0050;
    public const ushort PARAMETER_DESCRIPTION = 0x0051;
    public const ushort DEVICE_INFO = 0x0060;
    public const ushort DEVICE_MODEL_DESCRIPTION = 0x0080;
    public const ushort MANUFACTURER_LABEL = 0x0081;
    public const ushort FACTORY_DEFAULTS = 0x0090;
    public const ushort SOFTWARE_VERSION_LABEL = 0x00C0;
    public const ushort BOOT_SOFTWARE_VERSION_LABEL = 0x00C2;
    public const ushort DMX_START_ADDRESS = 0x00F0;

    public const ushort GET_SENSOR_DEFINITION = 0x0200;

    public const ushort IDENTIFY_DEVICE = 0x1000;
    public const ushort RESET_DEVICE = 0x1001;

    /// <summary>
    /// Both IDs lie in the RDM manufacturer-specific range starting at 0x8000.
    /// </summary>
    public const ushort DORMEREL_STORE_FIRMWARE = 0x8B01;
    public const ushort DORMEREL_UPDATE_FIRMWARE = 0x8B02;

    // Firmware constants
    public static readonly TimeSpan Cvc4ResetDelay = TimeSpan.FromSeconds(17);
    /// <summary>
    /// Sets the fixed length of FirmwarePage.PageData.
    /// </summary>
    public const int FIRMWARE_PAGE_SIZE = 128;

    // Other Constants
    public static readonly byte[] LowerBoundUid = [ 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 ];
    /// <summary>
    /// Together with LowerBoundUid this spans the lowest and highest six-byte UID values.
    /// </summary>
    public static readonly byte[] BroadcastUid = [ 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF ];
    /// <summary>
    /// Starts with the manufacturer ID bytes 0x45 0x4E, which is the 2-byte prefix counted by
    /// DORMEREL_UID_PREFIX_SIZE.
    /// </summary>
    public static readonly byte[] DefaultSourceUid = [ 0x45, 0x4E, 0xFF, 0xFF, 0xFF, 0xFF ];

    /// <summary>
    /// Matches the six-slot gap between DESTINATION_UID_SLOT and SOURCE_UID_SLOT.
    /// </summary>
    public const int UID_SIZE = 6;
    public const int DORMEREL_UID_PREFIX_SIZE = 2;

    public const int CheckSumSize = 2;

    // Non-Volatile Storage Area 2
    public const byte SourceResetTypeBootInInteractiveMode = 0xBB;
    public const byte SourceResetTypeHardReset = 0xFF;
    public const byte ObfuscateByte0 = 0xAA;
    public const byte ObfuscateByte1 = 0x55;
}

public static class RdmData
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Size = 131, Pack = 1)]
    public struct FirmwarePage
    {
        public ushort PageNumber;

        /// <summary>
        /// ByValArray marshals PageData inline as a fixed block of FIRMWARE_PAGE_SIZE bytes
        /// directly after the page number, not as a pointer.
        /// </summary>
        [MarshalAs(
            UnmanagedType.ByValArray,
            SizeConst = RdmConstants.FIRMWARE_PAGE_SIZE
        )]
        public byte[] PageData;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Size = 2, Pack = 1)]
    public struct FirmwareUpdateType
    {
        /// <summary>
        /// Carries only a page number, two bytes with Pack = 1.
        /// </summary>
        public ushort PageNumber;
    }
}
