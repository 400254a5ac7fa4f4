namespace RALBENOR.Mutations.Show;

// The automation a fader can carry - one axis, four behaviours, automation sources
// are mutually exclusive by construction. Threshold held on the fader, the spectrum
// reader behind a SoundLevel<0 is a device-independent artifact.
public enum AutomationSwitch
{
    Oscillator,
    Audio,
    Midi,
    Vst,
}
