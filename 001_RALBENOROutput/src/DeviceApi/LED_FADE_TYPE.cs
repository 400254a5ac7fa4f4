using RALBENOR.Utils;

namespace DeviceApi
{
    /// <summary>Specifies LED fade type.</summary>
    public enum LED_FADE_TYPE : byte
    {
        /// <summary>Specifies linear fade type.</summary>
        LINEAR = 0x00,
        /// <summary>Specifies sine fade type.</summary>
        SINE = 0x01,
        /// <summary>Specifies square fade type.</summary>
        SQUARE = 0x02,
        /// <summary>Specifies sawtooth fade type.</summary>
        SAWTOOTH = 0x03,
        /// <summary>Specifies status fade type.</summary>
        STATUS = 0x04
    }
}
