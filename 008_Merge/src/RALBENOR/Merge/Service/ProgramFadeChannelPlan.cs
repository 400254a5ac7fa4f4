using System.Collections.Immutable;

namespace RALBENOR.Merge.Service;

/// <summary>
/// Reusable lookup tables for crossfade playback. The plan avoids repeated
/// ImmutableHashSet membership tests for each channel of each physical
/// universe. It is intended to be built once when the ProgramFadeInfo is
/// attached, then supplied to every playback frame.
/// </summary>
public sealed class ProgramFadeChannelPlan
{
    /// <summary>
    /// Class values are distinct bits so one slot can carry several classes at once in a single
    /// byte.
    /// </summary>
    internal const int ChannelClassCanvasDriven = 1;
    internal const int ChannelClassOscillatorDriven = 2;
    internal const int ChannelClassSixteenBitFine = 4;
    internal const int ChannelClassSixteenBitPairStart = 8;
    internal const int ChannelClassDeltaFineFrozen = 16;
    internal const int ChannelsPerUniverse = 512;

    /// <summary>
    /// One flag byte per salted slot, universeCount * 512 entries, so a lookup replaces five set
    /// membership tests.
    /// </summary>
    private readonly byte[] channelClassBySlot;
    private readonly ImmutableHashSet<int> canvasDrivenChannels;
    private readonly ImmutableHashSet<int> oscillatorDrivenChannels;
    private readonly ImmutableHashSet<int> deltaFineFrozenChannels;
    private readonly ImmutableHashSet<int> sixteenBitFineChannels;
    private readonly ImmutableDictionary<int, SixteenBitPairInfo>
        sixteenBitPairsByCoarse;

    /// <summary>
    /// The set references are kept so IsFor can check them by identity against a later fade.
    /// </summary>
    private ProgramFadeChannelPlan
        (ProgramFadeInfo programFade,
         int universeCount)
    {
        UniverseCount = universeCount;
        canvasDrivenChannels = programFade.CanvasDrivenChannels;
        oscillatorDrivenChannels = programFade.OscillatorDrivenChannels;
        deltaFineFrozenChannels = programFade.DeltaChannels;
        sixteenBitFineChannels =
            programFade.SixteenBitFineChannels;
        sixteenBitPairsByCoarse =
            programFade.SixteenBitPairsByCoarse;
        channelClassBySlot = new byte[
            universeCount * ChannelsPerUniverse];

        Mark(canvasDrivenChannels, ChannelClassCanvasDriven);
        Mark(oscillatorDrivenChannels,
             ChannelClassOscillatorDriven);
        Mark(
            sixteenBitFineChannels,
            ChannelClassSixteenBitFine);
        // Pair starts are marked by the dictionary keys, so the coarse branch in the blend always
        // finds its pair entry.
        Mark(
            sixteenBitPairsByCoarse.Keys,
            ChannelClassSixteenBitPairStart);
        Mark(
            deltaFineFrozenChannels,
            ChannelClassDeltaFineFrozen);
    }

    /// <summary>
    /// Count of physical universes the playback buffer covers.
    /// </summary>
    public int UniverseCount { get; }

    /// <summary>
    /// Builds a plan from the currently constructed crossfade payload and
    /// physical universe count.
    /// </summary>
    public static ProgramFadeChannelPlan Build
        (ProgramFadeInfo fade,
         int universeCount)
    {
        ArgumentNullException.ThrowIfNull(fade);
        ArgumentOutOfRangeException.ThrowIfNegative(
            universeCount);
        return new ProgramFadeChannelPlan(fade, universeCount);
    }

    /// <summary>
    /// Determines whether the plan still describes this fade and physical
    /// universe count.
    /// </summary>
    public bool IsFor(
        ProgramFadeInfo fade,
        int universeCount)
    {
        // Identity, not content, is compared: a fade rebuilt with equal but new sets fails the
        // check and needs a new plan.
        return universeCount == UniverseCount
            && ReferenceEquals(
                fade.DeltaChannels,
                deltaFineFrozenChannels)
            && ReferenceEquals(
                fade.CanvasDrivenChannels,
                canvasDrivenChannels)
            && ReferenceEquals(
                fade.OscillatorDrivenChannels,
                oscillatorDrivenChannels)
            && ReferenceEquals(
                fade.SixteenBitFineChannels,
                sixteenBitFineChannels)
            && ReferenceEquals(
                fade.SixteenBitPairsByCoarse,
                sixteenBitPairsByCoarse);
    }

    internal byte GetChannelFlags(int slotIndex)
    {
        // Throws IndexOutOfRangeException for a slot beyond the universes the plan was built with.
        return channelClassBySlot[slotIndex];
    }

    internal SixteenBitPairInfo GetPairForCoarse(
        int slotIndex)
    {
        // Throws KeyNotFoundException unless the slot is a key of SixteenBitPairsByCoarse.
        return sixteenBitPairsByCoarse[slotIndex];
    }

    private void Mark(
        IEnumerable<int> slotIndices,
        byte classBit)
    {
        foreach (int slotIndex in slotIndices)
        {
            // Slots outside the flag table, such as negatives or universes past UniverseCount, are
            // dropped silently instead of throwing.
            if (slotIndex < 0
                || slotIndex >= channelClassBySlot.Length)
            {
                continue;
            }
            // OR keeps bits set by earlier Mark calls for the same slot.
            channelClassBySlot[slotIndex] = (byte)(
                channelClassBySlot[slotIndex] | classBit);
        }
    }
}
