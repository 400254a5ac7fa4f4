namespace RALBENOR.Data.Enums;

/// <summary>
/// How many DMX channels one colour of a pixel takes: one (8 bit) or two (16 bit, coarse and fine).
/// </summary>
public enum FaderSize
{
    Single,
    Double,
}
