/*
 * Creates the MIDI service for a provider type, config and device provider.
 */
using RALBENOR.Data;
using RALBENOR.Enums;

namespace RALBENOR.Midi;

public interface IMidiServiceFactory
{
    IMidiService Create(MidiProviderType providerType, MidiConfig config, IMidiDeviceProvider deviceProvider);
}
