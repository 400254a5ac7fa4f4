using System;
using System.Collections.Generic;
using RALBENOR.Data.Models.State;
using RALBENOR.Merge;

namespace RALBENOR.Output.Transform;

/// <summary>
/// Copies a universe of the merged frame into the output and scales the intensity channels of
/// the <see cref="ChannelTypeMap"/> by the grand master and each fixture's virtual dimmer; the
/// output poison then bends (gamma) and shifts (offset) the whole universe.
/// </summary>
public sealed class OutputTransform : IOutputTransform
{
    private readonly ChannelTypeMap map;
    private readonly Random random;

    public OutputTransform(ChannelTypeMap map, Random random)
    {
        this.map = map;
        this.random = random;
    }

    public void Apply(IOutputSnapshot snapshot, int universeIndex, Span<byte> output, double masterLevel, ChannelTypeMap.Snapshot mapSnapshot, ReadOnlySpan<ChannelTypeMap.VirtualDimmerEntry> virtualDimmerFixtures, IReadOnlyDictionary<Guid, byte> virtualDimmerValues, in OutputPoison poison = default)
    {
        mapSnapshot ??= map.GetSnapshot();
        var source = snapshot.GetUniverse(universeIndex);
        output.Clear();
        source[..Math.Min(source.Length, output.Length)].CopyTo(output);

        var slots = mapSnapshot.GetIntensitySlots(universeIndex);
        var master = Math.Clamp(masterLevel, 0.0, 1.0);
        if (master < 1.0)
            foreach (var slot in slots)
                Scale(output, slot, master);

        foreach (var fixture in virtualDimmerFixtures)
        {
            var level = VirtualDimmer.Effective(virtualDimmerValues, fixture.FixtureId);
            if (level == VirtualDimmer.Home)
                continue;
            foreach (var slot in slots.Slice(fixture.First, fixture.Count))
                Scale(output, slot, level / 255.0);
        }

        if (poison.UniverseDriftRate > 0)
        {
            var exponent = 1.0 + poison.UniverseDriftRate;
            for (var i = 0; i < output.Length; i++)
                output[i] = (byte)Math.Round(255.0 * Math.Pow(output[i] / 255.0, exponent));
        }

        if (poison.CalibrationOffset != 0 && output.Length > 0)
        {
            var shift = ((poison.CalibrationOffset % output.Length) + output.Length) % output.Length;
            var copy = output.ToArray();
            for (var i = 0; i < copy.Length; i++)
                output[(i + shift) % copy.Length] = copy[i];
        }
    }

    /// <summary>
    /// Scales one intensity channel (16 bit with its fine byte); the fraction left by the scaling
    /// is dithered, so low levels do not all round the same way frame after frame.
    /// </summary>
    private void Scale(Span<byte> output, ChannelTypeMap.IntensitySlot slot, double factor)
    {
        if (slot.Channel >= output.Length)
            return;
        if (slot.FineChannel >= 0 && slot.FineChannel < output.Length)
        {
            var value = (output[slot.Channel] << 8) | output[slot.FineChannel];
            var scaled = (int)Math.Min(65535.0, value * factor + random.NextDouble());
            output[slot.Channel] = (byte)(scaled >> 8);
            output[slot.FineChannel] = (byte)scaled;
        }
        else
        {
            output[slot.Channel] = (byte)Math.Min(255.0, output[slot.Channel] * factor + random.NextDouble());
        }
    }
}
