using System;

namespace RALBENOR.Avalonia.Models;

/// <summary>An inclusive run of universes (1…4). Immutable value type.</summary>
public readonly record struct UniverseRun : IEquatable<UniverseRun>
{
    public const int Universes = 4;

    private UniverseRun(int first, int count)
    {
        First = first;
        Count = count;
    }

    public int First { get; }
    public int Count { get; }
    /// <summary>
    /// Inclusive end, e.g. First 2 with Count 3 gives Last 4.
    /// </summary>
    public int Last => First + Count - 1;

    public bool Contains(int universe) => universe >= First && universe <= Last;
    /// <summary>
    /// En dash, matching what Parse accepts, so ToString output parses back.
    /// </summary>
    public override string ToString() => Count == 1 ? $"{First}" : $"{First}–{Last}";

    /// <summary>A run clamped into the valid range — used by the drag gestures.</summary>
    public static UniverseRun Clamp(int first, int count)
    {
        var f = Math.Clamp(first, 1, Universes);
        // Count is capped by the room left after First, e.g. Clamp(3, 5) gives 3–4.
        return new UniverseRun(f, Math.Clamp(count, 1, Universes - f + 1));
    }

    /// <summary>A single universe, clamped into range.</summary>
    public static UniverseRun Single(int universe) => Clamp(universe, 1);

    /// <summary>A device's stored start and count, clamped into 1…4.</summary>
    public static UniverseRun FromDevice(long first, long count)
        => Clamp((int)Math.Clamp(first, 0L, Universes + 1), (int)Math.Clamp(count, 0L, Universes + 1));

    /// <summary>Parses a display string back into a run — a range (<c>"2–4"</c> / <c>"2-4"</c>) or
    /// a single universe (<c>"3"</c>); null when it isn't one within 1…4.</summary>
    public static UniverseRun? Parse(string? text)
    {
        // Null text yields null parts and fails the pattern check below; a single part is read as
        // both ends.
        var parts = text?.Split(['–', '-'], StringSplitOptions.TrimEntries);
        if (parts is not { Length: >= 1 and <= 2 })
            return null;
        // parts[^1] is parts[0] for a single number, so "3" becomes 3–3.
        if (!int.TryParse(parts[0], out var first) || !int.TryParse(parts[^1], out var last))
            return null;
        // Out-of-range or reversed ranges such as "4-2" or "0-1" give null rather than clamping.
        return first >= 1 && last >= first && last <= Universes
            ? new UniverseRun(first, last - first + 1)
            : null;
    }

    /// <summary>One click on the ruler: a click on the run's first or last universe shrinks
    /// that edge by one, a click inside it or on a single selected universe does nothing;
    /// outside the run it extends to that tick, filling the gap.</summary>
    public UniverseRun Click(int universe)
    {
        if (universe is < 1 or > Universes)
            return this;
        if (Contains(universe))
        {
            if (Count == 1)
                return this;
            // Shrinking the first edge moves First right; a click on an interior tick leaves the
            // run as is.
            return universe == First ? new UniverseRun(First + 1, Count - 1)
                 : universe == Last ? new UniverseRun(First, Count - 1)
                 : this;
        }

        // Extending fills the gap, e.g. run 1–2 clicked at 4 gives 1–4.
        return universe >= First
            ? new UniverseRun(First, universe - First + 1)
            : new UniverseRun(universe, Last - universe + 1);
    }

    /// <summary>The run a <see cref="Click"/> on <paramref name="universe"/> <em>would</em>
    /// produce — <c>null</c> when it wouldn't change anything.</summary>
    public UniverseRun? Preview(int universe)
    {
        var run = Click(universe);
        return run != this ? run : null;
    }

    /// <summary>Drags one edge to <paramref name="universe"/>, the other held fast.</summary>
    public UniverseRun DragEnd(UniverseRunEnd end, int universe)
    {
        // The dragged edge cannot cross the held one; dragging First past Last leaves a
        // one-universe run.
        var u = Math.Clamp(universe, 1, Universes);
        return end == UniverseRunEnd.First
            ? new UniverseRun(Math.Min(u, Last), Last - Math.Min(u, Last) + 1)
            : new UniverseRun(First, Math.Max(u, First) - First + 1);
    }

    /// <summary>Drags the whole run, its width held; a drag that would run past the end of the
    /// rail is clamped at it.</summary>
    public UniverseRun DragMiddle(int delta)
        => new(Math.Clamp(First + delta, 1, Universes - Count + 1), Count);
}
