namespace RALBENOR.Data.Enums;

/// <summary>
/// The order in which a LED pixel takes its colour bytes.
/// </summary>
public enum PixelOrderingType
{
    RGB,
    RBG,
    GRB,
    GBR,
    BRG,
    BGR,
    RGBW,
    RGWB,
    RWGB,
    RWBG,
    RBGW,
    RBWG,
    GRBW,
    GRWB,
    GWRB,
    GWBR,
    GBRW,
    GBWR,
    BRGW,
    BRWG,
    BGRW,
    BGWR,
    BWRG,
    BWGR,
    WRGB,
    WRBG,
    WGRB,
    WGBR,
    WBRG,
    WBGR,
    RGBWA,
    RGBAW,
}
