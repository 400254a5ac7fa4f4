/*
 * Builds the bytes sent to a pixel driver: a per-universe control byte, a 513-byte DMX frame, the
 * last usable DMX slot and the pixel size. Both CalculateControlByte overloads end in the same
 * table lookup. The universe overload first turns a universe id into an offset from a start id.
 * The offset is passed through as the control byte only when the chosen outputs and sections pair
 * lists it, and is replaced by 0xFF otherwise. The instance keeps no state besides the fixed
 * offset arrays.
 */
using RALBENOR.Data;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models.Network;
using System;
using System.Linq;

namespace RALBENOR.Output.ProManaged.DinPixie;

public sealed class PixieDriverAssistant : IPixieDriverAssistant
{
    /// <summary>
    /// Each array lists the universe offsets accepted for one outputs/sections pair. This one holds
    /// the eight values of the other arrays plus 0x84, which appears nowhere else.
    /// </summary>
    private readonly byte[] bothOutputsAllSections = [
            0x00,
            0x01,
            0x80,
            0x02,
            0x81,
            0x82,
            0x03,
            0x83,
            0x84
        ];

    private readonly byte[] bothOutputsSection1 = [
        0x00
    ];

    private readonly byte[] bothOutputsSection2 = [
        0x01
    ];

    private readonly byte[] output1AllSections = [
        0x80
    ];

    private readonly byte[] output1Section1 = [
        0x02
    ];

    private readonly byte[] output1Section2 = [
        0x81
    ];

    private readonly byte[] output2AllSections = [
        0x82
    ];

    private readonly byte[] output2Section1 = [
        0x03
    ];

    private readonly byte[] output2Section2 = [
        0x83
    ];

    /// <summary>
    /// Returns 161 when the device reports RGB for the given ordering, and 512 in every other case.
    /// </summary>
    public int GetLastDmxSlot(IPixieDriver device, PixelOrderingType pixelOrderingType)
    {
        int lastDmxSlot;

        if (!device.IsRgb(pixelOrderingType))
        {
            lastDmxSlot = 512;
        }
        else
        {
            lastDmxSlot = 161;
        }

        return lastDmxSlot;
    }

    public byte CalculateControlByte(IUniverse universe, ushort startUniverseId, PixieDriverOutputs outputs, PixieDriverOutputSections pixieDriverOutputSections)
    {
        ArgumentNullException.ThrowIfNull(universe);

        // Convert.ToUInt16 throws OverflowException if the universe id is below startUniverseId or
        // the difference exceeds 65535.
        var universeOffset = Convert.ToUInt16(universe.Id - startUniverseId);

        return CalculateControlByte(universeOffset, outputs, pixieDriverOutputSections);
    }

    /// <summary>
    /// Chooses one offset array from the outputs/sections pair, then returns the offset itself if
    /// the array contains it, or 0xFF if it does not. Enum values not named in the switches throw
    /// NotSupportedException.
    /// </summary>
    public byte CalculateControlByte(ushort universeOffset, PixieDriverOutputs outputs, PixieDriverOutputSections pixieDriverOutputSections)
    {
        byte[] outputSectionBytes;

        switch (outputs)
        {
            case PixieDriverOutputs.D1AndD2BothOutputs:
                switch (pixieDriverOutputSections)
                {
                    case PixieDriverOutputSections.Section1Only:
                        outputSectionBytes = this.bothOutputsSection1;
                        break;
                    case PixieDriverOutputSections.Section2Only:
                        outputSectionBytes = this.bothOutputsSection2;
                        break;
                    case PixieDriverOutputSections.AllSections:
                        outputSectionBytes = this.bothOutputsAllSections;
                        break;
                    default:
                        throw new NotSupportedException($"{(outputs, pixieDriverOutputSections)}");
                }
                break;
            case PixieDriverOutputs.D1Only:
                switch (pixieDriverOutputSections)
                {
                    case PixieDriverOutputSections.Section1Only:
                        outputSectionBytes = this.output1Section1;
                        break;
                    case PixieDriverOutputSections.Section2Only:
                        outputSectionBytes = this.output1Section2;
                        break;
                    case PixieDriverOutputSections.AllSections:
                        outputSectionBytes = this.output1AllSections;
                        break;
                    default:
                        throw new NotSupportedException($"{(outputs, pixieDriverOutputSections)}");
                }
                break;
            case PixieDriverOutputs.D2Only:
                switch (pixieDriverOutputSections)
                {
                    case PixieDriverOutputSections.Section1Only:
                        outputSectionBytes = this.output2Section1;
                        break;
                    case PixieDriverOutputSections.Section2Only:
                        outputSectionBytes = this.output2Section2;
                        break;
                    case PixieDriverOutputSections.AllSections:
                        outputSectionBytes = this.output2AllSections;
                        break;
                    default:
                        throw new NotSupportedException($"{(outputs, pixieDriverOutputSections)}");
                }
                break;
            default:
                throw new NotSupportedException($"{(outputs, pixieDriverOutputSections)}");
        }

        var controlBytes = outputSectionBytes;

        byte controlByte = 0xFF;

        // Since the matched value equals the offset, the OR just yields the offset. D1Only with
        // Section1Only allows only 0x02, so an offset of 2 returns 0x02 and an offset of 1 returns
        // 0xFF.
        if (controlBytes.Any(value => value == universeOffset))
        {
            controlByte = 0x00;

            controlByte |= (byte)universeOffset;
        }

        return controlByte;
    }

    /// <summary>
    /// Indexes 0 to 3 pass through unchanged, so 2 returns 0x02, while any index of 4 or more
    /// returns 0xFF.
    /// </summary>
    public byte CalculatePatchedControlByte(ushort outputUniverseIndex)
    {
        if (outputUniverseIndex >= 4)
        {
            return 0xFF;
        }

        return Convert.ToByte(outputUniverseIndex);
    }

    public byte[] GetDmxData(byte lastDmxByte, IUniverse universe)
    {
        var dmx = universe.Channels;

        var data = GetDmxData(lastDmxByte, dmx);

        return data;
    }

    public byte[] GetDmxData(byte lastDmxByte, byte[] dmx)
    {
        // The frame is always 513 bytes. A shorter input leaves the remaining bytes zero, and a
        // longer one is cut at 513 bytes.
        var data = new byte[513];

        var length = int.Min(dmx.Length, data.Length);

        Array.Copy(dmx, data, length);

        // Index 512 is written after the copy, so lastDmxByte replaces any 513th input byte.
        data[512] = lastDmxByte;

        return data;
    }

    /// <summary>
    /// Returns 3 for Rgb and 4 for Rgbw, and throws for any other mode.
    /// </summary>
    public int GetPixelSize(PixelMode pixelMode)
    {
        int pixelSize;

        switch (pixelMode)
        {
            case PixelMode.Rgb:
                pixelSize = 3;
                break;
            case PixelMode.Rgbw:
                pixelSize = 4;
                break;
            default:
                throw new NotSupportedException(pixelMode.ToString());
        }

        return pixelSize;
    }
}
