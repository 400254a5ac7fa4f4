using RALBENOR.Data.Models.State;

namespace RALBENOR.Data.Services;

// The relearn flow run end to end from one place - a rebuild changes every instance id,
// so the ones the show file recorded cannot be asked for again until relearn has named
// them; driving relearn one instance at a time would ask before then
//
// Every call returns when the write is requested, not when it lands - the state
// observables are the confirmation a caller waits on
public interface IVstLearnService
{
    // Fires with the fader ids a save just put under the SRC=VST engagement
    IObservable<IReadOnlyList<Guid>> VstMappingChanged { get; }

    // Maps showing a live member with no source bound - those read
    // structural until a source is eventually bound, and say so rather than stalling
    IObservable<IReadOnlyList<RefusedMap>> MapsRefused { get; }

    // Starts a batch for the named faders in strip order - from there the engine
    // relearns one instance per source as they arrive.
    Task ApplyMappingAsync(IEnumerable<Guid> faderIds, ushort startVstId, bool useRange);

    // Scoped the same way as the mapping above - only the named faders return to SRC2.
    Task ClearMappingAsync(IEnumerable<Guid> faderIds);

    // Every VST mapping a stored live mix engages, and nothing else - the recovery the manager's
    // Clear mappings button reaches for when a master has been left playing another computer's data
    Task ClearAllMappingsAsync();
}
