/*
 * Waveform choices for an oscillator; Off is first, so it is the zero and default value.
 */
namespace RALBENOR.Merge.Contributors;

public enum OscillatorFunc { Off, Sine, Square, Triangle, RampUp, RampDn }
