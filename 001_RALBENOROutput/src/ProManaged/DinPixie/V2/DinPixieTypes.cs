using System.Buffers.Binary;

namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>
/// Current winning output source reported by the DIN Pixie.
/// </summary>
public sealed record DinPixieOutputSource(byte Source, byte Reason, uint SinceMs);

/// <summary>
/// DMX input status reported by the DIN Pixie.
/// </summary>
public sealed record DinPixieDmxInput(bool Present, uint SinceMs);

/// <summary>
/// Stored and playing show-player state reported by the DIN Pixie.
/// </summary>
public sealed record DinPixieShow(bool Stored, bool Playing, byte Outputs);

/// <summary>
/// State of the firmware-side show image used for on-device playback.
/// </summary>
public sealed record DinPixieShowImageState(byte Status, uint Length, uint Crc32)
{
    /// <summary>
    /// Only status 1 counts as scanning; any other code, including 0 from None, reads as not
    /// scanning.
    /// </summary>
    public bool IsScanning => Status == 1;

    /// <summary>
    /// Only status 4 marks the image as valid; every other status code reads as invalid.
    /// </summary>
    public bool IsValid => Status == 4;

    /// <summary>
    /// Shared all-zero instance whose status matches neither IsScanning nor IsValid.
    /// </summary>
    public static readonly DinPixieShowImageState None = new(0, 0, 0);
}
