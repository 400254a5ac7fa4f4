namespace RALBENOR.Data.Enums;

/// <summary>
/// The role of an attribute once fine/coarse and colour-component variants are collapsed.
/// </summary>
public enum AttributeFamily
{
    Other,
    Intensity,
    Color,
    Position,
    Strobe,
    Effects,
    Extended,
    Universal,
    Oscillator,
    Midi,
}
