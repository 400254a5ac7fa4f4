using RALBENOR.Data.Fixtures;

namespace RALBENOR.Data.Services.ShowPackage;

/// <summary>
/// Builds a compact, deterministic channel map from the full patch inventory.
/// Channel GUIDs map to stable slot indices.
/// </summary>
public static class ChannelMapBuilder
{
   /// <summary>
   /// Slot numbers follow patch order (universe, then start channel, then channel offset), so the
   /// same patch always yields the same map.
   /// </summary>
   public static ChannelMapResult Build(IEnumerable<FixtureRecord> fixtures)
   {
      // OrderBy is a stable sort, so fixtures with the same universe and start channel keep their
      // input order.
      var sortedFixtures = fixtures
         .OrderBy(f => f.Universe)
         .ThenBy(f => f.StartChannel)
         .ToList();

      var segments = new List<FixtureSegment>(sortedFixtures.Count);
      var guidToSlot = new Dictionary<Guid, int>();
      int slotIndex = 0;

      foreach (var f in sortedFixtures)
      {
         segments.Add(new FixtureSegment(
            Universe: (byte)f.Universe,
            StartAddress: f.StartChannel,
            ChannelCount: f.ChannelCount));

         var sortedChannels = f.Channels.OrderBy(c => c.Offset);
         foreach (var ch in sortedChannels)
         {
            // A GUID that appears twice keeps the later slot, but it still uses up a slot number,
            // so TotalSlots counts it twice.
            guidToSlot[ch.Id] = slotIndex;
            slotIndex++;
         }
      }

      var totalSlots = slotIndex;
      // A single byte can index slots 0 to 255, which is 256 slots; 257 slots or more need 2
      // bytes.
      var slotIndexSize = totalSlots <= byte.MaxValue + 1 ? (byte)1 : (byte)2;

      return new ChannelMapResult(
         Segments: segments,
         GuidToSlot: guidToSlot,
         TotalSlots: totalSlots,
         SlotIndexSize: slotIndexSize);
   }
}

/// <summary>
/// Represents a contiguous block of DMX channels for a single fixture.
/// </summary>
/// <param name="Universe">Universe of the fixture.</param>
/// <param name="StartAddress">Starting DMX address of the fixture.</param>
/// <param name="ChannelCount">Number of sequential channels in this segment.</param>
public readonly record struct FixtureSegment(
   byte Universe,
   ushort StartAddress,
   ushort ChannelCount);

/// <summary>
/// Result of building the channel map, defining stable slot indexing for channels.
/// </summary>
/// <param name="Segments">Ordered list of fixture segments.</param>
/// <param name="GuidToSlot">Mapping from channel GUID to its zero-based absolute slot index.</param>
/// <param name="TotalSlots">Total number of patched channels indexed.</param>
/// <param name="SlotIndexSize">1 if total slots <= 256, 2 otherwise.</param>
public sealed record ChannelMapResult(
   IReadOnlyList<FixtureSegment> Segments,
   IReadOnlyDictionary<Guid, int> GuidToSlot,
   int TotalSlots,
   byte SlotIndexSize);
