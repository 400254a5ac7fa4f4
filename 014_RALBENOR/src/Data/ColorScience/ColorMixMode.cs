namespace RALBENOR.Data.ColorScience;

/// <summary>
/// How <see cref="SmartColorMixer"/> spreads a colour over the extra emitters (amber, lime, UV).
/// </summary>
public enum ColorMixMode
{
    MaxCri,
    Pure,
}
