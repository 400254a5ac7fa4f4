using RALBENOR.Data;
using RALBENOR.Utils;

namespace DeviceApi
{
    /// <summary>Specifies load firmware status.</summary>
    public enum LOAD_FIRMWARE_STATUS : byte
    {
        /// <summary>Specifies the operation is still in progress.</summary>
        IN_PROGRESS = 0x00,
        /// <summary>Specifies the requested function is not supported.</summary>
        NOT_SUPPORTED = 0x01,
        /// <summary>Specifies the page number is out of range.</summary>
        PAGE_NUMBER_OUT_OF_RANGE = 0x02,
        /// <summary>Specifies a CRC failure.</summary>
        BAD_CRC = 0x03,
        /// <summary>Specifies a verify failure.</summary>
        VERIFY_FAILED = 0x04,
        /// <summary>Specifies the load boot loader completed successfully.</summary>
        PASS = 0x05
    }
}
