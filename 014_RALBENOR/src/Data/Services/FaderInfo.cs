/*
 * Immutable value bundling a fader's DMX address, universe, 16-bit flags and attribute id.
 */
namespace RALBENOR.Data.Services;

public readonly record struct FaderInfo(
    int DmxAddress,
    int Universe,
    bool Is16BitCoarse,
    bool Is16BitFine,
    int AttribId,
    int? PairedChannelId);
