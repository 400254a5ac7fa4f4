using static MidiLearnZoneHelper;

namespace RALBENOR.ViewModels.Controls.FaderAttributes;

public sealed partial class IrisAttributeViewModel
{
    private void RegisterMidiLearnCallbacks()
    {
        // "Iris" must match the id used for persistence and for UpdateMidiZones, or learned
        // mappings are not found again.
        RegisterMidiLearnZoneCallbacks(
            MidiLow,
            MidiMedium,
            MidiHi,
            midiLearnService,
            controlId: "Iris",
            controlDescription: "Iris",
            disposables);
    }

    /// <summary>
    /// Registriert Callbacks, um MIDI-Mappings in ConfigurationStore zu persistieren.
    /// </summary>
    private void RegisterPersistMidiLearnCallbacks()
    {
        // Mappings learned in any zone are written to the configuration store under the same
        // "Iris" id.
        RegisterPersistMidiLearnZoneCallbacks(
            MidiLow,
            MidiMedium,
            MidiHi,
            midiLearnService,
            configStore,
            controlId: "Iris",
            disposables);
    }

    /// <summary>
    /// Aktualisiert die MIDI Learn Zonen basierend auf den zugeordneten Controller-IDs.
    /// </summary>
    private void UpdateMidiZones()
    {
        // Runs on every fixture change, so the zones reflect the stored mappings for "Iris".
        UpdateMidiZonesFromConfig(MidiLow, MidiMedium, MidiHi, configStore, controlId: "Iris");
    }
}
