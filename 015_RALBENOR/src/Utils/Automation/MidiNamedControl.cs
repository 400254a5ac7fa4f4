/*
 * Attaches a display name to a MIDI control. The name can come from a fader, with a fallback, or
 * it can be passed in with any control.
 */
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Utils.Automation
{
    public sealed class MidiNamedControl : IMidiNamedControl
    {
        private readonly string name;
        private readonly IMidiControl midiControl;

        public MidiNamedControl(IFaderViewModel fader)
        {
            // An empty or null mapping name falls back to the DMX address. For example, address 12
            // gives "Dimmer at 12", so Name is never empty.
            var name = fader.MappingName;
            if (string.IsNullOrEmpty(name))
            {
                var address = fader.DmxAddress;
                name = $"Dimmer at {address}";
            }
            this.name = name;
            // The fader itself serves as the MIDI control.
            midiControl = fader;
        }

        public MidiNamedControl(string name, IMidiControl midiControl)
        {
            // An empty name is rejected here as well as null, which matches the non-empty names
            // the fader constructor produces.
            Guard.IsNotNullOrEmpty(name);
            Guard.IsNotNull(midiControl);

            this.name = name;
            this.midiControl = midiControl;
        }

        public string Name => name;

        public IMidiControl MidiControl => midiControl;
    }
}
