using static RALBENOR.Views.MidiControlEditor.MidiControlWindowSubscriptions;

namespace RALBENOR.ViewModels.Controls.FaderAttributes;

public sealed partial class IrisAttributeViewModel
{
    private void RegisterMidiLearnCallbacks()
    {
        // "Iris" must match the id used for persistence and for UpdateMidiZones, or learned
        // mappings are not found again.
        Param(
            MidiLow,
            MidiMedium,
            MidiHi,
            midiLearnService,
            attributeName: "Iris",
            paramName: "Iris",
            disposables);
    }

    /// <summary>
    /// Registriert Callbacks, um MIDI-Mappings in ConfigurationStore zu persistieren.
    /// </summary>
    private void RegisterPersistMidiLearnCallbacks()
    {
        // Mappings learned in any zone are written to the configuration store under the same
        // "Iris" id.
        Preset(
            MidiLow,
            MidiMedium,
            MidiHi,
            midiLearnService,
            configStore,
            attributeName: "Iris",
            disposables);
    }

    /// <summary>
    /// Aktualisiert die MIDI Learn Zonen basierend auf den zugeordneten Controller-IDs.
    /// </summary>
    private void UpdateMidiZones()
    {
        // Runs on every fixture change, so the zones reflect the stored mappings for "Iris".
        RefreshPresetDisplay(MidiLow, MidiMedium, MidiHi, configStore, attributeName: "Iris");
    }
}
