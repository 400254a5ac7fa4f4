using RALBENOR.Utils;

namespace DeviceApi
{
    /// <summary>Specifies port assignments.</summary>
    public enum PORT_ASSIGNMENT : byte
    {
        /// <summary>Specifies the port is disabled.</summary>
        DISABLED = 0x00,
        /// <summary>Specifies the port is enabled as a DMX input.</summary>
        DMX_INPUT_ENABLED = 0x01,
        /// <summary>Specifies the port is enabled as a DMX output.</summary>
        DMX_OUTPUT_ENABLED = 0x02,
        /// <summary>Specifies the number of the valid port assignments.</summary>
        NUM_PORT_ASSIGNMENTS = 0x03
    }
}
