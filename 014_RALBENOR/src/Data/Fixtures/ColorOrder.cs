/*
 * Byte-backed enum of colour channel orders, from three-letter permutations to RGBW-prefixed
 * layouts.
 */
namespace RALBENOR.Data.Fixtures;

public enum ColorOrder : byte
{
    RGB,
    RBG,
    GRB,
    GBR,
    BRG,
    BGR,
    RGBW,
    RGBWA,
    RGBWAU,
}
