/*
 * Bundles the discovered 16-bit pairs with a coarse-channel lookup and a fine-channel set.
 */
using System.Collections.Immutable;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Data.Services;

public readonly record struct DiscoveryResult(
   ImmutableArray<SixteenBitPair> Pairs,
   ImmutableDictionary<int, SixteenBitPair> PairsByCoarse,
   ImmutableHashSet<int> FineChannels);
