using System;
using System.Collections.Generic;
using RALBENOR.Utils;

namespace RALBENOR.Data.Models.State;

/// <summary>Per-fixture virtual dimmer levels (0..255), including their values part-way through a fade.</summary>
public static class VirtualDimmer
{
    /// <summary>Full on, the level of a fixture that has no value set.</summary>
    public const byte Home = 255;

    private const string Name = "VirtualDimmer";

    /// <summary>
    /// The fader id is derived from the fixture id and a fixed name, so the same fixture always
    /// maps to the same fader id.
    /// </summary>
    public static Guid FaderId(Guid fixtureId) => DeterministicGuid.Create(fixtureId, Name);

    /// <summary>A fixture's value, or Home while nothing has told it otherwise.</summary>
    public static byte Effective(IReadOnlyDictionary<Guid, byte> values, Guid fixtureId) =>
        values.GetValueOrDefault(fixtureId, Home);

    /// <summary>
    /// A fixture's value part-way through a fade: <paramref name="fromValues"/> to <paramref name="toValues"/> at
    /// <paramref name="progress"/> (clamped to 0..1), each read through <see cref="Effective"/> so a fixture missing
    /// from one map eases from or to Home.
    /// </summary>
    public static byte EffectiveDuringFade(
        IReadOnlyDictionary<Guid, byte> fromValues,
        IReadOnlyDictionary<Guid, byte> toValues,
        Guid fixtureId,
        double progress)
    {
        var from = Effective(fromValues, fixtureId);
        var to = Effective(toValues, fixtureId);
        // When both ends are equal the arithmetic is skipped, so an unchanged fixture keeps its
        // exact value.
        if (from == to) return from;

        // For example, from 200 to 100 at progress 0.25 gives 175, and progress 1.5 is clamped to
        // 1 and gives 100.
        var mixed = from + ((to - from) * System.Math.Clamp(progress, 0, 1));
        // A midpoint rounds up, so 127.5 becomes 128. The result always lies between from and to,
        // so the cast to byte cannot overflow.
        return (byte)System.Math.Round(mixed, System.MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Clears <paramref name="destination"/> and writes into it the value over a fade of every fixture named in
    /// either map, so a per-frame caller can reuse the same dictionary.
    /// </summary>
    public static void PopulateFadeValues(
        IReadOnlyDictionary<Guid, byte> fromValues,
        IReadOnlyDictionary<Guid, byte> toValues,
        double progress,
        IDictionary<Guid, byte> destination)
    {
        // Clearing first stops fixtures from an earlier frame from lingering in the reused
        // dictionary.
        destination.Clear();

        // Union of both maps' keys.
        foreach (var fixtureId in toValues.Keys)
            destination[fixtureId] = EffectiveDuringFade(fromValues, toValues, fixtureId, progress);

        // Keys found only in fromValues fade toward Home. Keys present in both maps were already
        // written by the first loop.
        foreach (var fixtureId in fromValues.Keys)
            if (!destination.ContainsKey(fixtureId))
                destination[fixtureId] = EffectiveDuringFade(fromValues, toValues, fixtureId, progress);
    }
}
