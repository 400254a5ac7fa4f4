namespace RALBENOR.Data.Enums;

/// <summary>
/// The colour-mixing model of a fixture: additive RGB or subtractive CMY.
/// </summary>
public enum ColorModel
{
    RGB,
    CMY,
    Cmy = CMY,
}
