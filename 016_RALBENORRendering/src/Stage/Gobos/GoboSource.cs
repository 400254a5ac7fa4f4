using System.Collections.Immutable;

namespace RALBENOR.Rendering.Stage.Gobos;

/// <summary>
/// The gobo pictures a rig needs: for each fixture and each of its wheels the image key of every
/// slot, the decoded images by key (each as its mip chain), and the generic images used where a
/// slot has no picture of its own. The stage renderer builds its gobo atlas from it.
/// </summary>
public sealed class GoboSource
{
    public GoboSource(
        ImmutableArray<ImmutableArray<ImmutableArray<string>>> fixtureSlots,
        ImmutableDictionary<string, byte[][]> images,
        ImmutableArray<byte[][]> generic)
    {
        FixtureSlots = fixtureSlots.IsDefault ? [] : fixtureSlots;
        Images = images ?? ImmutableDictionary<string, byte[][]>.Empty;
        Generic = generic.IsDefault ? [] : generic;

        var keys = ImmutableArray.CreateBuilder<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (ImmutableArray<ImmutableArray<string>> wheels in FixtureSlots)
        {
            if (wheels.IsDefault)
                continue;
            foreach (ImmutableArray<string> slots in wheels)
            {
                if (slots.IsDefault)
                    continue;
                foreach (string key in slots)
                {
                    if (!string.IsNullOrEmpty(key) && seen.Add(key))
                        keys.Add(key);
                }
            }
        }

        SlotKeys = keys.ToImmutable();
    }

    /// <summary>Per fixture, per wheel, the image key of each slot (empty for an open slot).</summary>
    public ImmutableArray<ImmutableArray<ImmutableArray<string>>> FixtureSlots { get; }

    /// <summary>The decoded image of each key.</summary>
    public ImmutableDictionary<string, byte[][]> Images { get; }

    /// <summary>The generic gobo images.</summary>
    public ImmutableArray<byte[][]> Generic { get; }

    /// <summary>Every slot image key of the rig once, in the order first met; one atlas layer each.</summary>
    public ImmutableArray<string> SlotKeys { get; }

    /// <summary>True when some fixture of the rig has a gobo wheel with a picture.</summary>
    public bool HasGoboWheel => !SlotKeys.IsEmpty;

    /// <summary>True when generic images are at hand.</summary>
    public bool HasGeneric => !Generic.IsEmpty;
}
