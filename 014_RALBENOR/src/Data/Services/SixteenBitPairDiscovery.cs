using System.Collections.Immutable;
using RALBENOR.Data.Models.State;
using RALBENOR.Merge;

namespace RALBENOR.Data.Services;

/// <summary>
/// Discovers 16-bit fader pairs from classified faders by matching coarse/fine AttribIDs
/// and DMX address proximity.
/// </summary>
public static class SixteenBitPairDiscovery
{
   /// <summary>
   /// Pairs up coarse and fine faders that share the same AttribId group and live at
   /// nearby DMX addresses on the same universe output.
   /// </summary>
   public static DiscoveryResult DiscoverPairs(
      ImmutableArray<FaderInfo> faders,
      IOutputSnapshot capturedSnapshot)
   {
      // A default (uninitialized) array is treated like an empty one, so callers always get empty
      // collections back rather than default ones.
      if (faders.IsDefaultOrEmpty)
      {
         return new DiscoveryResult(
            ImmutableArray<SixteenBitPair>.Empty,
            ImmutableDictionary<int, SixteenBitPair>.Empty,
            ImmutableHashSet<int>.Empty);
      }

      // Build a lookup from AttribId -> list of faders with that attrib.
      var faderByAttrib = new Dictionary<int, List<FaderInfo>>();
      foreach (var fader in faders)
      {
         // Faders with no positive AttribId can never be a fine candidate, so they are left out of
         // the lookup.
         if (fader.AttribId <= 0)
            continue;

         if (!faderByAttrib.TryGetValue(fader.AttribId, out var bucket))
         {
            bucket = [];
            faderByAttrib[fader.AttribId] = bucket;
         }

         bucket.Add(fader);
      }

      var pairsBuilder = ImmutableArray.CreateBuilder<SixteenBitPair>();

      foreach (var fader in faders)
      {
         if (!fader.Is16BitCoarse)
            continue;

         // Find the closest matching fine fader: same paired AttribId, same universe,
         // DMX address within 20 channels of the coarse fader.
         if (!fader.PairedChannelId.HasValue)
            continue;
         // The coarse fader's PairedChannelId is used as the AttribId key when looking up fine
         // faders.
         if (!faderByAttrib.TryGetValue(fader.PairedChannelId.Value, out var fineCandidates))
            continue;

         FaderInfo? bestFine = null;
         int bestDistance = int.MaxValue;

         foreach (var candidate in fineCandidates)
         {
            if (candidate.Universe != fader.Universe)
               continue;
            if (!candidate.Is16BitFine)
               continue;

            int distance = Math.Abs(candidate.DmxAddress - fader.DmxAddress);
            // Strict less-than means that among candidates at equal distance the first in input
            // order wins.
            if (distance < bestDistance)
            {
               bestDistance = distance;
               bestFine = candidate;
            }
         }

         // Only pairs within 20 addresses are kept, so a coarse fader at 10 cannot pair with a
         // fine fader at 31.
         if (bestFine is null || bestDistance > 20)
            continue;

         var fine = bestFine.Value;

         // Convert 1-based DMX addresses to 0-based buffer indices.
         int coarseBufferIdx = (fader.DmxAddress - 1) % AppConstraints.UniverseSize;
         // Addresses wrap per 512-slot universe: address 1 maps to index 0 and address 513 maps to
         // index 0 as well.
         int fineBufferIdx = (fine.DmxAddress - 1) % AppConstraints.UniverseSize;

         // Read values from the captured snapshot.
         byte coarseValue = capturedSnapshot.GetValue(fader.Universe, coarseBufferIdx);
         byte fineValue = capturedSnapshot.GetValue(fine.Universe, fineBufferIdx);
         // Coarse is the high byte: coarse 0x12 with fine 0x34 gives 0x1234 (4660).
         ushort combined = (ushort)((coarseValue << 8) | fineValue);

         var pair = new SixteenBitPair(
            Universe: fader.Universe,
            CoarseChannel: coarseBufferIdx,
            FineChannel: fineBufferIdx,
            FromValue16: combined);

         pairsBuilder.Add(pair);
      }

      var pairs = pairsBuilder.ToImmutable();
      // A coarse fader paired more than once, or two coarse faders sharing one fine fader, can
      // produce duplicate entries here.
      var (pairsByCoarse, fineChannels) = ProgramFadeState.BuildSixteenBitLookups(pairs);
      return new DiscoveryResult(pairs, pairsByCoarse, fineChannels);
   }
}
