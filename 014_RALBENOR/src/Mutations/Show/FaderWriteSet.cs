using System.Collections.Immutable;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// Value set of fader writes: equal across replays of the same submit
/// (order-insensitive); the hash is the XOR of the writes' hashes.
/// </summary>
public sealed class FaderWriteSet : IEquatable<FaderWriteSet>
{
    private readonly ImmutableHashSet<FaderWrite> writes;
    private readonly int hash;

    private FaderWriteSet(ImmutableHashSet<FaderWrite> writes)
    {
        this.writes = writes;
        foreach (FaderWrite w in writes)
        {
            // XOR ignores order, so the same writes in any order give the same hash. The builder
            // keeps no duplicates, so a write is never counted twice.
            hash ^= w.GetHashCode();
        }
    }

    /// <summary>
    /// The set of the writes, or <c>null</c> if any write is missing
    /// or the sequence is empty.
    /// </summary>
    public static FaderWriteSet? For(System.Collections.Generic.IEnumerable<FaderWrite> writes)
    {
        ImmutableHashSet<FaderWrite>.Builder builder = ImmutableHashSet.CreateBuilder<FaderWrite>();
        foreach (FaderWrite write in writes)
        {
            if (write is null)
            {
                // Returns null as soon as any write is missing, so a partial set is never built.
                return null;
            }

            _ = builder.Add(write);
        }

        // An empty sequence also gives null, so every set that exists holds at least one write.
        return builder.Count == 0 ? null : new FaderWriteSet(builder.ToImmutable());
    }

    public bool Equals(FaderWriteSet? other) =>
        other is not null && (object.ReferenceEquals(this, other) || (hash == other.hash && writes.SetEquals(other.writes)));

    public override bool Equals(object? obj) => Equals(obj as FaderWriteSet);

    public override int GetHashCode() => hash;
}
