/*
 * Keeps an ordered list of automation mappings and four lookup dictionaries (by target id, by
 * target name, by MIDI key and by DMX key), and changes them together under one lock. Each add or
 * replace first removes any mapping with the same TargetId. After the lock is released it raises
 * MappingsChanged and schedules a background save after 500 ms; a newer change cancels the pending
 * save, so only the latest state is written. LoadAsync rebuilds everything from the JSON file,
 * Flush writes synchronously, and MigrateLegacyMappings adds mappings only for control names that
 * are not yet mapped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reactive.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Data;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Utils;
using Serilog;

namespace RALBENOR.Services;

/// <summary>
/// Durable MIDI/DMX automation layer. Mappings are keyed by the target's
/// stable <see cref="AutomationMapping.TargetId"/>; MIDI message and DMX
/// channel are secondary, unique indexes. Persisted to
/// GlobalAutomations.json with a debounced save.
/// </summary>
public sealed class GlobalAutomationService : IGlobalAutomationService, IDisposable
{
    private readonly string _filePath;
    /// <summary>
    /// The ordered list is what gets saved and what Mappings returns, and the four indexes are
    /// rebuilt from it on load. InsertMapping is the only way to place an entry somewhere other
    /// than the end.
    /// </summary>
    private readonly List<AutomationMapping> _mappings = new();
    /// <summary>
    /// If two mappings carry the same MIDI key, the one indexed last wins, and lookups by that key
    /// return only that mapping.
    /// </summary>
    private readonly Dictionary<(MidiEventType type, byte channel, byte id), AutomationMapping> _midiIndex = new();
    private readonly Dictionary<(ushort universe, ushort channel), AutomationMapping> _dmxIndex = new();
    private readonly Dictionary<Guid, AutomationMapping> _targetIdIndex = new();
    /// <summary>
    /// Ordinal comparison means names differing only in case are separate keys.
    /// </summary>
    private readonly Dictionary<string, AutomationMapping> _targetNameIndex = new(StringComparer.Ordinal);
    /// <summary>
    /// OnNext is always called after the lock is released, and Subject invokes observers
    /// synchronously on the thread that made the change.
    /// </summary>
    private readonly System.Reactive.Subjects.Subject<System.Reactive.Unit> _changed = new();
    /// <summary>
    /// Guards the list and all four dictionaries. It does not guard _debouncedSaveCts, which is
    /// swapped outside the lock.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Replaced on every scheduled save. Cancelling it drops the write that is still waiting and
    /// has not started yet.
    /// </summary>
    private System.Threading.CancellationTokenSource? _debouncedSaveCts;
    private bool _disposed;

    private const int DebouncedSaveMs = 500;

    // camelCase serialization, independent from the engine's runtime settings.
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public GlobalAutomationService()
        : this(GetDefaultFilePath())
    {
    }

    /// <summary>
    /// Creates the target folder up front so later writes do not fail because the directory is
    /// missing. A bare file name has no directory part, so this step is skipped and the path
    /// resolves against the current directory.
    /// </summary>
    internal GlobalAutomationService(string filePath)
    {
        _filePath = filePath;

        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }

    private static string GetDefaultFilePath()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return Path.Combine(appData, "RALBENOR", "GlobalAutomations.json");
    }

    /// <summary>
    /// Returns a copy of the list so callers can enumerate it while other threads change the set.
    /// The mapping objects themselves are shared, not cloned.
    /// </summary>
    public IReadOnlyList<AutomationMapping> Mappings
    {
        get
        {
            lock (_gate)
            {
                return _mappings.ToList();
            }
        }
    }

    /// <summary>
    /// AsObservable hides the Subject so subscribers cannot push values into it.
    /// </summary>
    public IObservable<System.Reactive.Unit> MappingsChanged => _changed.AsObservable();

    public AutomationMapping? FindMappingByMidi(MidiEventType eventType, byte channel, byte id)
    {
        lock (_gate)
        {
            return _midiIndex.TryGetValue((eventType, channel, id), out var m) ? m : null;
        }
    }

    public AutomationMapping? FindMappingByDmx(ushort universe, ushort channel)
    {
        lock (_gate)
        {
            return _dmxIndex.TryGetValue((universe, channel), out var m) ? m : null;
        }
    }

    public AutomationMapping? FindMappingByTargetId(Guid targetId)
    {
        lock (_gate)
        {
            return _targetIdIndex.TryGetValue(targetId, out var m) ? m : null;
        }
    }

    public AutomationMapping? FindMappingByTargetName(string targetName)
    {
        lock (_gate)
        {
            return _targetNameIndex.TryGetValue(targetName, out var m) ? m : null;
        }
    }

    /// <summary>
    /// Replacing by TargetId moves the mapping to the end of the order. For example, with [A,B,C],
    /// setting a new B gives [A,C,B].
    /// </summary>
    public void SetMapping(AutomationMapping mapping)
    {
        ArgumentNullException.ThrowIfNull(mapping);
        lock (_gate)
        {
            RemoveInternalById(mapping.TargetId); // replacement by stable identity
            _mappings.Add(mapping);
            AddToIndexes(mapping);
        }
        _changed.OnNext(System.Reactive.Unit.Default);
        ScheduleDebouncedSave();
    }

    /// <summary>
    /// The old entry with the same TargetId is removed before clamping, so the range is checked
    /// against the shorter list. With 4 mappings left, index -3 inserts at 0 and index 99 appends
    /// at 4.
    /// </summary>
    public void InsertMapping(int index, AutomationMapping mapping)
    {
        ArgumentNullException.ThrowIfNull(mapping);
        lock (_gate)
        {
            RemoveInternalById(mapping.TargetId);
            _mappings.Insert(Math.Clamp(index, 0, _mappings.Count), mapping);
            AddToIndexes(mapping);
        }
        _changed.OnNext(System.Reactive.Unit.Default);
        ScheduleDebouncedSave();
    }

    public void RemoveMapping(Guid targetId)
    {
        bool removed;
        lock (_gate)
        {
            removed = RemoveInternalById(targetId);
        }
        if (removed)
        {
            _changed.OnNext(System.Reactive.Unit.Default);
            ScheduleDebouncedSave();
        }
    }

    /// <summary>
    /// Resolves the name to its mapping through the name index, then removes by TargetId so every
    /// index is cleaned the same way as in RemoveMapping.
    /// </summary>
    public void RemoveMappingByName(string targetName)
    {
        bool removed = false;
        lock (_gate)
        {
            if (_targetNameIndex.TryGetValue(targetName, out var m))
            {
                removed = RemoveInternalById(m.TargetId);
            }
        }
        if (removed)
        {
            _changed.OnNext(System.Reactive.Unit.Default);
            ScheduleDebouncedSave();
        }
    }

    /// <summary>
    /// If the file is missing, cannot be parsed or has no mappings, the current in-memory set stays
    /// as it is and no error is thrown. Loading never schedules a save.
    /// </summary>
    public async Task LoadAsync()
    {
        if (!File.Exists(_filePath))
        {
            ClaudeDebugLog.Write($"[GlobalAutomation] LOAD skipped — no file at {_filePath} (starting empty)");
            return;
        }

        try
        {
            var json = await File.ReadAllTextAsync(_filePath);
            var state = JsonSerializer.Deserialize<GlobalAutomationData>(json, _jsonOptions);
            if (state?.Mappings != null)
            {
                // The state is cleared and rebuilt in one locked block, so readers see either the
                // old set or the full new one. If the file holds duplicate TargetIds, both go into
                // the list but the id index keeps only the last.
                lock (_gate)
                {
                    _mappings.Clear();
                    _midiIndex.Clear();
                    _dmxIndex.Clear();
                    _targetIdIndex.Clear();
                    _targetNameIndex.Clear();

                    foreach (var mapping in state.Mappings)
                    {
                        _mappings.Add(mapping);
                        AddToIndexes(mapping);
                    }
                }

                int dmxMappings = state.Mappings.Count(m => m.Dmx != null);
                ClaudeDebugLog.Write($"[GlobalAutomation] LOAD from {_filePath}: {state.Mappings.Count} mapping(s), {dmxMappings} DMX. " +
                    $"DMX targets=[{string.Join(", ", state.Mappings.Where(m => m.Dmx != null).Select(m => $"{m.TargetName}@u{m.Dmx!.Universe}/ch{m.Dmx.Channel}"))}]");
                _changed.OnNext(System.Reactive.Unit.Default);
            }
            else
            {
                ClaudeDebugLog.Write($"[GlobalAutomation] LOAD from {_filePath}: file present but no mappings deserialized");
            }
        }
        catch (Exception ex)
        {
            ClaudeDebugLog.Write($"[GlobalAutomation] LOAD FAILED {_filePath} {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Copies the list under the lock, then serializes and writes outside it so lookups are not
    /// blocked during file I/O. Failures are logged, not thrown.
    /// </summary>
    public async Task SaveAsync()
    {
        List<AutomationMapping> snapshot;
        lock (_gate)
        {
            snapshot = _mappings.ToList();
        }

        try
        {
            var state = new GlobalAutomationData { Mappings = snapshot };
            var json = JsonSerializer.Serialize(state, _jsonOptions);
            await File.WriteAllTextAsync(_filePath, json);
            int dmxTotal = snapshot.Count(m => m.Dmx != null);
            ClaudeDebugLog.Write($"[GlobalAutomation] SAVE ok → {_filePath}: {snapshot.Count} mapping(s), {dmxTotal} DMX, {json.Length} bytes");
        }
        catch (Exception ex)
        {
            ClaudeDebugLog.Write($"[GlobalAutomation] SAVE FAILED {_filePath} {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Synchronously cancels any pending debounced save and writes the
    /// CURRENT in-memory mapping set. Used at graceful shutdown so a mapping
    /// added just before exit — still inside the 500ms debounce window when
    /// the process ends — is not lost.
    /// </summary>
    public void Flush()
    {
        // Cancelling first stops a pending debounced save from firing after this write and
        // overwriting it with its own later snapshot.
        _debouncedSaveCts?.Cancel();

        List<AutomationMapping> snapshot;
        lock (_gate)
        {
            snapshot = _mappings.ToList();
        }

        try
        {
            var state = new GlobalAutomationData { Mappings = snapshot };
            var json = JsonSerializer.Serialize(state, _jsonOptions);
            // The write is synchronous so it finishes before the process exits.
            File.WriteAllText(_filePath, json);
            ClaudeDebugLog.Write($"[GlobalAutomation] FLUSH (synchronous) → {_filePath}: {snapshot.Count} mapping(s), {json.Length} bytes");
        }
        catch (Exception ex)
        {
            ClaudeDebugLog.Write($"[GlobalAutomation] FLUSH FAILED {_filePath} {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Imports legacy MIDI control mappings into the automation layer.
    /// Idempotent: targets that already have a mapping are skipped.
    /// TargetId is derived deterministically from the control name.
    /// </summary>
    public void MigrateLegacyMappings(IEnumerable<MidiControlState> legacyMappings)
    {
        ArgumentNullException.ThrowIfNull(legacyMappings);
        int migrated = 0;

        lock (_gate)
        {
            // A name is added to the name index as soon as it is migrated, so a second legacy
            // entry with the same name in the same batch is skipped too.
            foreach (var legacy in legacyMappings)
            {
                if (legacy.MidiEventType == MidiEventType.Unknown)
                {
                    continue;
                }
                if (_targetNameIndex.ContainsKey(legacy.Name))
                {
                    continue; // already mapped (e.g. loaded from GlobalAutomations.json)
                }

                // Migrated mappings are always Button targets driven by MIDI, with the channel
                // fixed at 0.
                var targetId = GuidHelper.FromString(legacy.Name);
                var mapping = new AutomationMapping
                {
                    TargetId = targetId,
                    TargetKind = AutomatableKind.Button,
                    TargetName = legacy.Name,
                    TargetPath = ResolveNavigationPath(legacy.Name),
                    SourceType = AutomationSourceType.Midi,
                    Midi = new MidiMappingData(legacy.MidiEventType, 0, legacy.MidiEventId),
                };

                _mappings.Add(mapping);
                AddToIndexes(mapping);
                migrated++;
            }
        }

        // Notify and save only when at least one mapping was added, so a repeated migration stays
        // silent.
        if (migrated > 0)
        {
            _changed.OnNext(System.Reactive.Unit.Default);
            ScheduleDebouncedSave();
        }
    }

    /// <summary>
    /// Dispose cancels a pending save without writing. Changes made inside the debounce window are
    /// lost unless Flush is called first.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        bool pendingDebouncedSaveCancelled = _debouncedSaveCts is { IsCancellationRequested: false };
        ClaudeDebugLog.Write($"[GlobalAutomation] DISPOSE (NOT the normal shutdown path) — pendingDebouncedSaveCancelled={pendingDebouncedSaveCancelled}");
        _debouncedSaveCts?.Cancel();
        _debouncedSaveCts?.Dispose();
        _changed.Dispose();
    }

    /// <summary>
    /// Must be called while holding _gate. It finds the entry with a linear scan over the list, so
    /// the cost grows with the number of mappings.
    /// </summary>
    private bool RemoveInternalById(Guid targetId)
    {
        var existing = _mappings.FirstOrDefault(m => m.TargetId == targetId);
        if (existing == null)
        {
            return false;
        }

        _mappings.Remove(existing);
        _targetIdIndex.Remove(targetId);
        if (!string.IsNullOrEmpty(existing.TargetName))
        {
            _targetNameIndex.Remove(existing.TargetName);
        }
        if (existing.Midi != null)
        {
            var midiKey = (existing.Midi.EventType, existing.Midi.Channel, existing.Midi.Id);
            // The MIDI or DMX entry is removed only if it still points at this mapping. Another
            // target may have claimed the same key later, and dropping the entry regardless would
            // make that target unreachable by MIDI or DMX.
            if (_midiIndex.TryGetValue(midiKey, out var midiOwner) && ReferenceEquals(midiOwner, existing))
            {
                _midiIndex.Remove(midiKey);
            }
        }
        if (existing.Dmx != null)
        {
            var dmxKey = (existing.Dmx.Universe, existing.Dmx.Channel);
            if (_dmxIndex.TryGetValue(dmxKey, out var dmxOwner) && ReferenceEquals(dmxOwner, existing))
            {
                _dmxIndex.Remove(dmxKey);
            }
        }
        return true;
    }

    /// <summary>
    /// Must be called while holding _gate. Plain assignment overwrites existing keys, which is what
    /// makes the secondary indexes last-writer-wins. Empty names are not indexed.
    /// </summary>
    private void AddToIndexes(AutomationMapping mapping)
    {
        _targetIdIndex[mapping.TargetId] = mapping;
        if (!string.IsNullOrEmpty(mapping.TargetName))
        {
            _targetNameIndex[mapping.TargetName] = mapping;
        }
        if (mapping.Midi != null)
        {
            _midiIndex[(mapping.Midi.EventType, mapping.Midi.Channel, mapping.Midi.Id)] = mapping;
        }
        if (mapping.Dmx != null)
        {
            _dmxIndex[(mapping.Dmx.Universe, mapping.Dmx.Channel)] = mapping;
        }
    }

    /// <summary>
    /// Example of the debounce: changes at 0, 100 and 200 ms cancel the first two timers, so a
    /// single save runs at about 700 ms. The count in the log is read without the lock and is only
    /// approximate.
    /// </summary>
    private void ScheduleDebouncedSave()
    {
        _debouncedSaveCts?.Cancel();
        _debouncedSaveCts?.Dispose();
        _debouncedSaveCts = new System.Threading.CancellationTokenSource();
        var token = _debouncedSaveCts.Token;
        ClaudeDebugLog.Write($"[GlobalAutomation] SAVE scheduled (debounce {DebouncedSaveMs}ms) — {_mappings.Count} mapping(s) pending");

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(DebouncedSaveMs, token);
                // The token is checked again before saving, in case cancellation arrived just as
                // the delay finished.
                if (!token.IsCancellationRequested)
                {
                    await SaveAsync();
                }
            }
            catch (OperationCanceledException)
            {
                // Cancelled by a newer change; the latest scheduled save wins.
            }
        }, token);
    }

    /// <summary>
    /// Navigation path for a migrated control: a few known controls map to
    /// fixed panels, all others fall back to NavigationAutomationTargets.
    /// </summary>
    private static string? ResolveNavigationPath(string name)
        => name switch
        {
            // Master
            "MasterLevel" or "MasterSpeed"
            => "Controls/Master",
            // Sound
            "SoundLevel" or "SoundRelease" or "SoundAttack"
            => "Controls/Audio",
            // Oscillator
            "OscChase" or "OscAmount" or "OscShape" or "OscPhase"
                or "OscDecreaseSpeed" or "OscIncreaseSpeed"
            => "Controls/Oscillator",
            // Banks
            "BankFade1"
            => "Controls/Banks",
            _ => NavigationAutomationTargets.PathFor(name),
        };

    /// <summary>
    /// Wraps the list so the JSON file is an object with a "mappings" array, following the
    /// camelCase options.
    /// </summary>
    private sealed class GlobalAutomationData
    {
        public List<AutomationMapping> Mappings { get; set; } = new();
    }
}
