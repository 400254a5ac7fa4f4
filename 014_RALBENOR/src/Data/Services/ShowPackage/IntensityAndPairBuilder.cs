/*
 * Turns fixture channels into two sorted slot lists: dimmer channels become intensity slots, and
 * coarse 16-bit channels are paired with their fine channel's slot. Only channels with enriched
 * metadata and an entry in guidToSlot take part.
 */
using RALBENOR.Data.Fixtures;

namespace RALBENOR.Data.Services.ShowPackage;

public static class IntensityAndPairBuilder
{
    public static IntensityAndPairResult Build(
        IEnumerable<FixtureRecord> fixtures,
        IReadOnlyDictionary<Guid, int> guidToSlot)
    {
        var intensitySlots = new List<int>();
        var pairs = new List<SixteenBitPair>();

        foreach (var fixture in fixtures)
        {
            // Build attribId → channel lookup for this fixture
            var attribIdToChannel = new Dictionary<int, ChannelRecord>();
            foreach (var ch in fixture.Channels)
            {
                // If two channels share an AttribId, the later one wins the lookup.
                if (ch.EnrichedMetadata?.AttribId is { } ai)
                    attribIdToChannel[ai] = ch;
            }

            foreach (var ch in fixture.Channels)
            {
                if (ch.EnrichedMetadata is not { } meta)
                    continue;

                // Unmapped channels are skipped entirely, so they yield neither an intensity slot
                // nor a pair.
                if (!guidToSlot.TryGetValue(ch.Id, out var slot))
                    continue;

                // Dimmer → intensity
                if (meta.ChannelType == ChannelType.Dimmer)
                    intensitySlots.Add(slot);

                // Coarse 16-bit → pair with fine
                if (meta.Is16BitCoarse && meta.PairedChannelId is { } pairedId)
                {
                    // PairedChannelId is matched against AttribId within the same fixture only; if
                    // the fine channel is missing or unmapped, no pair is added.
                    if (attribIdToChannel.TryGetValue(pairedId, out var finechannel) &&
                        guidToSlot.TryGetValue(finechannel.Id, out var fineSlot))
                    {
                        pairs.Add(new SixteenBitPair(slot, fineSlot));
                    }
                }
            }
        }

        // Sorting makes the output independent of fixture order; duplicate slots are not removed.
        intensitySlots.Sort();
        pairs.Sort((a, b) => a.CoarseSlot.CompareTo(b.CoarseSlot));

        return new IntensityAndPairResult(intensitySlots, pairs);
    }
}
