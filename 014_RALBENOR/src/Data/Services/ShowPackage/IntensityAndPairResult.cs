/*
 * Sorted dimmer slots and coarse/fine pairs from IntensityAndPairBuilder.
 */
namespace RALBENOR.Data.Services.ShowPackage;

public sealed record IntensityAndPairResult(
    IReadOnlyList<int> IntensitySlots,
    IReadOnlyList<SixteenBitPair> Pairs);
