using System.Collections.Immutable;

namespace RALBENOR.Merge.Service;

/// <summary>
/// Per-channel blend of the captured old program with the LIVE composite.
/// Canvas- and oscillator-driven channels are always live, 16-bit pairs are
/// blended in value space across both bytes, delta channels are lerped from
/// the captured value toward the live value, and all other channels are live.
/// </summary>
public static class ProgramFadeBlend
{
    public static IOutputSnapshot Apply
        (ProgramFadeInfo programFade,
         IOutputSnapshot liveSnapshot,
         double progress,
         byte[] buffer)
    {
        ArgumentNullException.ThrowIfNull(programFade);
        ArgumentNullException.ThrowIfNull(liveSnapshot);
        // Builds a fresh plan on every call, so per-frame callers should use the overload that
        // takes a prepared plan.
        return Apply
            (programFade,
             liveSnapshot,
             progress,
             buffer,
             ProgramFadeChannelPlan.Build
                 (programFade, liveSnapshot.UniverseCount));
    }

    /// <summary>
    /// Blends the live composite toward the captured old program using a
    /// prepared plan. Reusing the same programFade and UniverseCount lets
    /// consecutive fade frames share derived channel sets and lookup
    /// tables.
    /// </summary>
    public static IOutputSnapshot Apply
        (ProgramFadeInfo programFade,
         IOutputSnapshot liveSnapshot,
         double progress,
         byte[] buffer,
         ProgramFadeChannelPlan plan)
    {
        ArgumentNullException.ThrowIfNull(programFade);
        ArgumentNullException.ThrowIfNull(liveSnapshot);
        ArgumentNullException.ThrowIfNull(buffer);
        ArgumentNullException.ThrowIfNull(plan);

        int universeCount = liveSnapshot.UniverseCount;
        // A stale plan would classify slots by the wrong channel sets or index past its flag
        // table, so a mismatch is rejected before any byte is written.
        if (!plan.IsFor(programFade, universeCount))
        {
            throw new ArgumentException
                ("ProgramFadeChannelPlan was not built for this "
                 + "programFade/UniverseCount pair.", nameof(plan));
        }

        ImmutableArray<ImmutableArray<byte>> capturedByUniverse =
            programFade.CapturedFromSnapshot;

        for (int universeId = 0;
             universeId < universeCount;
             universeId++)
        {
            // Live universes shorter than 512 bytes are padded with zero, and every one of the 512
            // slots of each universe is written.
            ReadOnlySpan<byte> liveBytes = liveSnapshot.GetUniverse(universeId);
            int offset = universeId * ProgramFadeChannelPlan.ChannelsPerUniverse;

            // A missing, default or empty captured universe turns every non-live class into plain
            // live output, because there is no start value to blend from.
            bool capturedHasUniverse =
                universeId < capturedByUniverse.Length
                && !capturedByUniverse[universeId].IsDefaultOrEmpty;
            ImmutableArray<byte> captured = capturedHasUniverse
                ? capturedByUniverse[universeId]
                : default;

            for (int channelId = 0;
                 channelId < ProgramFadeChannelPlan.ChannelsPerUniverse;
                 channelId++)
            {
                int slotIndex = offset + channelId;
                byte liveByte = (byte)(channelId < liveBytes.Length
                    ? liveBytes[channelId]
                    : 0);

                // Flag tests run in priority order: live classes first, then the fine half, then
                // the pair start, then delta, so a slot in several sets takes the first matching
                // rule.
                byte channelClass = plan.GetChannelFlags(slotIndex);

                // Canvas-driven and oscillator-driven channels are always
                // live.
                if ((channelClass
                        & (ProgramFadeChannelPlan.ChannelClassCanvasDriven
                           | ProgramFadeChannelPlan.ChannelClassOscillatorDriven))
                    != 0)
                {
                    buffer[slotIndex] = liveByte;
                    continue;
                }

                // The fine half of a 16-bit pair is written by its coarse
                // channel; without a captured universe it is live.
                if ((channelClass
                        & ProgramFadeChannelPlan.ChannelClassSixteenBitFine) != 0)
                {
                    // With a captured universe the fine byte is skipped here, and its value comes
                    // from the coarse branch, whether or not that runs before or after this slot.
                    if (!capturedHasUniverse)
                    {
                        buffer[slotIndex] = liveByte;
                    }
                    continue;
                }

                // A 16-bit pair is blended over the whole two-byte value,
                // not per byte.
                if ((channelClass
                        & ProgramFadeChannelPlan.ChannelClassSixteenBitPairStart) != 0
                    && capturedHasUniverse)
                {
                    SixteenBitPairInfo pairInfo =
                        plan.GetPairForCoarse(slotIndex);
                    // The start value comes from the pair record, not from the captured bytes, so
                    // the two can disagree.
                    ushort start = pairInfo.FromValue16;
                    byte coarseLive = liveByte;
                    byte fineLive = (byte)(
                        pairInfo.FineChannel < liveBytes.Length
                            ? liveBytes[pairInfo.FineChannel]
                            : 0);
                    // Recombines live coarse and fine into one value; coarse 0x12 with fine 0x34
                    // gives 0x1234.
                    ushort end = (ushort)((coarseLive << 8) | fineLive);
                    // Interpolating the whole value keeps the fine byte carrying through; from
                    // 0x00FF to 0x0100 at progress 0.5 gives 0x00FF, not a per-byte mix. The cast
                    // truncates toward zero.
                    ushort value = (ushort)(
                        start + (end - start) * progress);
                    buffer[slotIndex] = (byte)(value >> 8);
                    // A fine channel outside 0 to 511 would land in another universe's slots, so
                    // only the coarse byte is written then.
                    if (pairInfo.FineChannel >= 0
                        && pairInfo.FineChannel < ProgramFadeChannelPlan.ChannelsPerUniverse)
                    {
                        buffer[offset + pairInfo.FineChannel] =
                            (byte)(value & 0xFF);
                    }
                    continue;
                }

                // Delta channels lerp from the captured value toward live.
                if ((channelClass
                        & ProgramFadeChannelPlan.ChannelClassDeltaFineFrozen) != 0
                    && capturedHasUniverse)
                {
                    byte fromByte = (byte)(channelId < captured.Length
                        ? captured[channelId]
                        : 0);
                    // Lerp truncates toward zero; from 200 toward 100 at progress 0.5 gives 150,
                    // and at progress 0 the captured byte is kept.
                    buffer[slotIndex] = (byte)(fromByte + (liveByte - fromByte) * progress);
                    continue;
                }

                buffer[slotIndex] = liveByte;
            }
        }

        // The returned snapshot wraps the caller's buffer and keeps the live timestamp and frame
        // number.
        return new OutputSnapshot(
            liveSnapshot.Timestamp,
            liveSnapshot.FrameNumber,
            buffer,
            universeCount);
    }
}
