/*
 * Builds the binary show package from show state, fixtures and device patch, and returns the bytes
 * with a CRC-32 over them. The channel map, bindings and intensity pairs are derived first. The
 * fixed header, binding table, footswitch and MIDI configs, fixture segments, intensity indices
 * and 16-bit pairs follow. The bank index and each bank's program index are written with zero
 * offsets, then program data is appended. Afterwards the stream seeks back to fill in those
 * offsets as absolute positions from the start of the package.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.DevicePatch;

namespace RALBENOR.Data.Services.ShowPackage;

public static class ShowPackageSerializer
{
    public static ShowPackageResult Serialize(
        ShowState showState,
        IEnumerable<FixtureRecord> fixtures,
        DevicePatchState patchState,
        FootswitchSettings? footswitch = null,
        MidiNavigationSettings? midiNavigation = null)
    {
        // Materialised once because the same fixtures feed both the channel map builder and the
        // intensity builder.
        var fixtureList = new List<FixtureRecord>(fixtures);
        var channelMap = ChannelMapBuilder.Build(fixtureList);
        var bindings = OutputBindingEncoder.CollectBindings(patchState);
        var intensityPairs = IntensityAndPairBuilder.Build(fixtureList, channelMap.GuidToSlot);

        footswitch ??= FootswitchEncoder.Default;
        midiNavigation ??= MidiNavigationEncoder.Default;

        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);

        // === File Header (13 bytes) ===
        bw.Write(ShowPackageConstants.FormatVersion);
        bw.Write((ushort)channelMap.TotalSlots);
        bw.Write(channelMap.SlotIndexSize);
        // The binding count is stored in one byte.
        bw.Write((byte)bindings.Count);
        bw.Write((ushort)channelMap.Segments.Count);
        bw.Write((ushort)showState.Banks.Count);
        // Level is scaled to 0–255 with banker's rounding, so 0.5 gives Math.Round(127.5) = 128;
        // out-of-range levels clamp.
        bw.Write((byte)Math.Clamp(Math.Round(showState.MasterLevel * 255), 0, 255));
        // Speed is stored in hundredths, so 1.25 is written as 125.
        bw.Write((ushort)Math.Clamp(Math.Round(showState.MasterSpeed * 100), 0, 65535));

        // Output Bindings Table
        foreach (var binding in bindings)
        {
            OutputBindingEncoder.Write(bw, binding);
        }

        // Footswitch Config (10 bytes)
        FootswitchEncoder.Write(bw, footswitch);

        // MIDI Navigation Config (12 bytes)
        MidiNavigationEncoder.Write(bw, midiNavigation);

        // Fixture Segments Table (N x 5 bytes)
        foreach (var seg in channelMap.Segments)
        {
            bw.Write(seg.Universe);
            bw.Write(seg.StartAddress);
            bw.Write(seg.ChannelCount);
        }

        // Intensity Indices
        bw.Write((ushort)intensityPairs.IntensitySlots.Count);
        foreach (var slot in intensityPairs.IntensitySlots)
        {
            WriteSlotIndex(bw, slot, channelMap.SlotIndexSize);
        }

        // 16-bit Pairs
        bw.Write((ushort)intensityPairs.Pairs.Count);
        foreach (var pair in intensityPairs.Pairs)
        {
            WriteSlotIndex(bw, pair.CoarseSlot, channelMap.SlotIndexSize);
            WriteSlotIndex(bw, pair.FineSlot, channelMap.SlotIndexSize);
        }

        // === Pre-allocated Bank Index ===
        long bankIndexStart = ms.Position;
        var bankDataOffsets = new List<long>();

        for (int b = 0; b < showState.Banks.Count; b++)
        {
            bw.Write((uint)0); // byte_offset placeholder
            bw.Write((ushort)showState.Banks[b].Programs.Count);
            bw.Write((ushort)showState.Banks[b].Autorun);
            bw.Write((byte)(showState.Banks[b].Looped ? 1 : 0));
        }

        // === Bank Data ===
        for (int bankIdx = 0; bankIdx < showState.Banks.Count; bankIdx++)
        {
            var bank = showState.Banks[bankIdx];
            long bankStart = ms.Position;
            // Offsets are stream positions, which makes them absolute from the first header byte.
            bankDataOffsets.Add(bankStart);

            // Program Index (P x 4 bytes) - pre-allocated
            long programIndexStart = ms.Position;
            for (int p = 0; p < bank.Programs.Count; p++)
            {
                bw.Write((uint)0); // byte_offset placeholder
            }

            // Program Data
            byte[]? baseValues = null;
            var programDataOffsets = new List<long>();

            for (int progIdx = 0; progIdx < bank.Programs.Count; progIdx++)
            {
                var program = bank.Programs[progIdx];
                programDataOffsets.Add(ms.Position);

                // Metadata (5 bytes)
                bw.Write((ushort)Math.Clamp(program.FadeIn, 0, 65535));
                bw.Write((byte)program.MidiEventType);
                bw.Write(program.MidiEventChannel);
                bw.Write(program.MidiEventId);

                // Build value array for this program
                byte[] values = BuildProgramValues(program, channelMap);

                // Encode with optimal format
                byte[] encoded;
                // The first program has no base and can only be dense or sparse. Later programs
                // may be delta-encoded against it, which is why base index 0 is passed.
                if (progIdx == 0)
                {
                    baseValues = values;
                    encoded = ProgramValueEncoder.PickSmallest(values, null, 0,
                        channelMap.SlotIndexSize);
                }
                else
                {
                    encoded = ProgramValueEncoder.PickSmallest(values, baseValues!,
                        0, channelMap.SlotIndexSize);
                }

                // No length prefix is written. A reader must derive the length from the tag byte
                // and the count inside the encoding.
                bw.Write(encoded);

                // Oscillator Section
                var oscillators = program.GroupManager.Oscillators;
                // The oscillator count is stored in a single byte.
                bw.Write((byte)oscillators.Count);
                foreach (var osc in oscillators)
                {
                    // Parameters (6 bytes)
                    bw.Write(OscillatorEncoder.EncodeParameters(osc));

                    // Targets
                    bw.Write(OscillatorEncoder.EncodeTargets(osc.FadersIds, channelMap.GuidToSlot));
                }
            }

            // Seek back to backfill program index offsets
            for (int p = 0; p < bank.Programs.Count; p++)
            {
                // Entry p sits at programIndexStart + p × 4.
                ms.Position = programIndexStart + p * ShowPackageConstants.ProgramIndexEntrySize;
                bw.Write((uint)programDataOffsets[p]);
            }
            // Returns to the end so the next bank is appended after this one instead of
            // overwriting data at the patched index.
            ms.Seek(0, SeekOrigin.End);
        }

        // Seek back to backfill bank index offsets
        for (int b = 0; b < showState.Banks.Count; b++)
        {
            // The stride of 9 matches the entry written above: offset 4 + program count 2 +
            // autorun 2 + looped 1.
            ms.Position = bankIndexStart + (b * ShowPackageConstants.BankIndexEntrySize);
            bw.Write((uint)bankDataOffsets[b]);
        }

        byte[] data = ms.ToArray();
        // The checksum covers the whole package, header and patched offsets included, so it is
        // computed only after all backfilling.
        uint crc = Crc.Compute32(data);

        return new ShowPackageResult(data, crc);
    }

    private static void WriteSlotIndex(BinaryWriter bw, int value, byte slotIndexSize)
    {
        if (slotIndexSize == 1)
            bw.Write((byte)value);
        else
            bw.Write((ushort)value);
    }

    private static byte[] BuildProgramValues(ProgramState program, ChannelMapResult channelMap)
    {
        // Slots without an override stay 0, which is what sparse encoding skips.
        var values = new byte[channelMap.TotalSlots];
        foreach (var (fixtureGuid, data) in program.Overrides)
        {
            // Overrides for fixtures absent from the channel map are silently ignored.
            if (channelMap.GuidToSlot.TryGetValue(fixtureGuid, out var slotIndex))
            {
                // Values are rounded with banker's rounding and then clamped, so 12.5 becomes 12
                // and 300.4 becomes 255.
                values[slotIndex] = (byte)Math.Clamp(Math.Round(data.Value), 0, 255);
            }
        }
        return values;
    }
}

public sealed record ShowPackageResult(byte[] Data, uint Crc32);
