namespace RALBENOR.Data.DmxValueCalculator;

/// <summary>
/// Turns a fader's value into the DMX byte it sends, scaled by a master factor.
/// </summary>
public interface IDmxValueCalculator
{
    byte Calculate(double scaleFactor);
}
