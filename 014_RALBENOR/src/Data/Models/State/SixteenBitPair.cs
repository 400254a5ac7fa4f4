/*
 * Groups a universe's coarse and fine channel numbers with a 16-bit value.
 */
namespace RALBENOR.Data.Models.State;

public readonly record struct SixteenBitPair(int Universe, int CoarseChannel, int FineChannel, ushort FromValue16);
