using System.Collections.Concurrent;

namespace RALBENOR.Output.DmxInput;

/// <summary>
/// The per-universe <see cref="UniverseSnapshot"/>s of the DMX input, created on first data and
/// read without locks.
/// </summary>
public sealed class UniverseSnapshotStore
{
    private readonly ConcurrentDictionary<ushort, UniverseSnapshot> _snapshots = new();

    /// <summary>The snapshot of a universe, created empty on first use.</summary>
    public UniverseSnapshot GetOrCreate(ushort universe) => _snapshots.GetOrAdd(universe, static _ => new UniverseSnapshot());

    /// <summary>The snapshot of a universe, or null while none has been received.</summary>
    public UniverseSnapshot? TryGet(ushort universe) => _snapshots.TryGetValue(universe, out var snapshot) ? snapshot : null;

    /// <summary>The current value of a 0-based channel; 0 for a universe never received.</summary>
    public byte GetValue(ushort universe, ushort channel) => TryGet(universe)?.GetChannel(channel) ?? 0;

    /// <summary>True while the universe has had data recently.</summary>
    public bool IsReceiving(ushort universe) => TryGet(universe)?.IsActive() ?? false;

    /// <summary>Every universe received since the last <see cref="Clear"/>.</summary>
    public IReadOnlyList<ushort> KnownUniverses => _snapshots.Keys.Order().ToList();

    /// <summary>The universes with recent data, in ascending order.</summary>
    public IReadOnlyList<ushort> ActiveUniverses => _snapshots.Where(kv => kv.Value.IsActive()).Select(kv => kv.Key).Order().ToList();

    public void Clear() => _snapshots.Clear();
}
