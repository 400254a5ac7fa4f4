namespace RALBENOR.Data.Enums;

/// <summary>
/// How many DMX channels one fader drives: none, one (8 bit) or two (16 bit, or a two-colour pair).
/// </summary>
public enum FaderSize
{
    NoFader,
    Single,
    Double,
    TwoColors,
    _8Bits = Single,
    _16Bits = Double,
    SixteenBit = Double,
}
