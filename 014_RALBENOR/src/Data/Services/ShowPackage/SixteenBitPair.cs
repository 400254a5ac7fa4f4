/*
 * The coarse byte's slot paired with its fine byte's slot.
 */
namespace RALBENOR.Data.Services.ShowPackage;

public readonly record struct SixteenBitPair(int CoarseSlot, int FineSlot);
