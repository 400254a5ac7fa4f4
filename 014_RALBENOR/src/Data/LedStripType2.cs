namespace RALBENOR.Data;

/// <summary>
/// The pixel protocol a LED output port of a RALBENOR pixel device drives. Its text key is
/// "LedStripType2" followed by the member name. The order follows the localisation keys (the
/// device's byte values are not held in the tree); the count marker and the device's own
/// protocol come last.
/// </summary>
public enum LedStripType2
{
    AHL003_16BIT_PROTOCOL,
    AHL003_8BIT_PROTOCOL,
    APA_104_PROTOCOL,
    CUSTOM_PROTOCOL,
    GS8208B_PROTOCOL,
    SJ1221_16BIT_PROTOCOL,
    SJ1221_8BIT_PROTOCOL,
    SK6812_PROTOCOL,
    SPXL_16BIT_PROTOCOL,
    SPXL_8BIT_PROTOCOL,
    TLC5973_16BIT_PROTOCOL,
    TLC5973_8BIT_PROTOCOL,
    TM1804_PROTOCOL,
    TM1812_PROTOCOL,
    TM1814_PROTOCOL,
    UCS1903_PROTOCOL,
    UCS2903_PROTOCOL,
    UCS2904_PROTOCOL,
    UCS8903_16BIT_PROTOCOL,
    UCS8903_8BIT_PROTOCOL,
    UCS8904_16BIT_PROTOCOL,
    UCS8904_8BIT_PROTOCOL,
    WS2811_PROTOCOL,
    WS2812B_PROTOCOL,
    WS2812_PROTOCOL,
    WS2813_PROTOCOL,
    WS2815_PROTOCOL,
    WS2818_PROTOCOL,
    NUM_LED_STRIP_PROTOCOL,
    Proprietary,
}
