namespace RALBENOR.Data.Models;

/// <summary>
/// Serializable, so a reorder changes stored values.
/// </summary>
[Serializable]
public enum OscillationFunc
{
    /// <summary>Oscillator disabled – fader keeps manual value.</summary>
    Off,
    /// <summary>
    /// Pure sine wave, with no special duty cycle.
    /// </summary>
    Sine,
    /// <summary>Square wave (50 % duty cycle default).</summary>
    Square,
    /// <summary>Symmetric triangle wave.</summary>
    Triangle,
    /// <summary>Rising sawtooth (ramp up then snap back).</summary>
    RampUp,
    /// <summary>Falling sawtooth (ramp down then snap back).</summary>
    RampDn
}
