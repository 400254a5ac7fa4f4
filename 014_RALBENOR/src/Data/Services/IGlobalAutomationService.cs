using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using RALBENOR.Models;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Data.Services;

/// <summary>
/// Owns the global MIDI/DMX automation list as a single source of truth.
/// </summary>
public interface IGlobalAutomationService : IDisposable
{
    /// <summary>
    /// Single source of truth; edit mappings only through the methods below.
    /// </summary>
    IReadOnlyList<AutomationMapping> Mappings { get; }

    /// <summary>Fires on Insert/Set/Remove for MIDI Learn coordination.</summary>
    IObservable<Unit> MappingsChanged { get; }

    /// <summary>
    /// Key is event type, channel and id; the first match wins.
    /// </summary>
    AutomationMapping? FindMappingByMidi(MidiEventType eventType, byte channel, byte id);
    AutomationMapping? FindMappingByDmx(ushort universe, ushort channel);

    /// <summary>Reverse lookup by TargetId. Returns null if no mapping exists for the target.</summary>
    AutomationMapping? FindMappingByTargetId(Guid targetId);

    /// <summary>Reverse lookup by target name.</summary>
    AutomationMapping? FindMappingByTargetName(string? targetName);

    /// <summary>
    /// index sets the order in the list.
    /// </summary>
    void InsertMapping(int index, AutomationMapping mapping);
    /// <summary>
    /// Replaces the mapping with the same TargetId.
    /// </summary>
    void SetMapping(AutomationMapping mapping);
    void RemoveMapping(Guid targetId);
    /// <summary>
    /// Keyed by name; useful when there is no TargetId.
    /// </summary>
    void RemoveMappingByName(string targetName);

    /// <summary>
    /// Async load and save; use Flush when the process can't await, such as on shutdown.
    /// </summary>
    Task LoadAsync();
    Task SaveAsync();

    /// <summary>Persists the current list synchronously.</summary>
    void Flush();

    /// <summary>
    /// One-shot migration: converts a legacy set of <see cref="MidiControlState"/>s into
    /// <see cref="AutomationMapping"/>s.
    /// </summary>
    void MigrateLegacyMappings(IEnumerable<MidiControlState> legacyMappings);
}
