using System.Buffers.Binary;
using RALBENOR.Output.ProManaged.DinPixie.V2;
using RALBENOR.Output.ProManaged.FirmwareConverters;

namespace RALBENOR.Output.ProManaged.DinPixie.Firmware;

/// <summary>
/// Whether an image is eligible for publication.
/// </summary>
/// <param name="Image">The image that was checked, when it passed.</param>
/// <param name="Refusal">Why the image is not eligible, when it is not.</param>
/// <param name="Detail">Detail for the log and for the refusal message.</param>
public sealed record DinPixieFirmwareImageCheck(
    DinPixieFirmwareImage? Image,
    DinPixieFirmwareImageRefusal Refusal,
    string? Detail);

/// <summary>
/// A full firmware image that passed the format checks: expected size, this generation's flash
/// label, a matching footer checksum and a parsable version footer.
/// </summary>
public sealed partial class DinPixieFirmwareImage
{
    /// <summary>The expected size of a firmware image, in bytes.</summary>
    public const int ImageBytes = 786_432;

    /// <summary>The region's page size, in bytes.</summary>
    public const int PageBytes = 512;

    /// <summary>The number of pages in the region.</summary>
    public const int PageCount = ImageBytes / PageBytes;

    /// <summary>The pages per erase granule.</summary>
    public const int PagesPerSector = 256;

    /// <summary>Footer offset: image offset 786352, where the footer begins.</summary>
    public const int FooterOffset = 3 * 256 * 1024 - 80;

    /// <summary>The footer's largest size.</summary>
    public const int FooterMaxBytes = 48;

    /// <summary>Label offset: image offset 786400, where the flash label goes.</summary>
    public const int LabelOffset = FooterOffset + FooterMaxBytes;

    /// <summary>Length of the region the footer CRC covers, from image offset 0.</summary>
    public const int CrcRegionBytes = 720_896;

    /// <summary>CRC offset: image offset 786428, big-endian.</summary>
    public const int CrcOffset = FooterOffset + 76;

    private readonly ReadOnlyMemory<byte> _bytes;
    private readonly DinPixieFirmwareVersion _version;
    private readonly uint _crc32;

    /// <summary>Initializes a new instance of the <see cref="DinPixieFirmwareImage"/> class.</summary>
    private DinPixieFirmwareImage(byte[] bytes, DinPixieFirmwareVersion version, uint crc32)
    {
        _bytes = bytes;
        _version = version;
        _crc32 = crc32;
    }

    /// <summary>The checked image bytes.</summary>
    public ReadOnlyMemory<byte> Bytes => _bytes;

    /// <summary>The version the footer carries.</summary>
    public DinPixieFirmwareVersion Version => _version;

    /// <summary>The footer's CRC-32/MPEG-2 value.</summary>
    public uint Crc32 => _crc32;

    /// <summary>Checks the image's size, label, footer checksum and version footer, and only
    /// admits images that pass all four to publication.</summary>
    /// <returns>The checked image when eligible, otherwise a named refusal.</returns>
    public static DinPixieFirmwareImageCheck Check(byte[] raw)
    {
        // 1. Expected size -- the length first, since a wrong-sized image's label and
        // checksum offsets are meaningless.
        if (raw is null || raw.Length != ImageBytes)
        {
            // A null input is reported as 0 bytes rather than throwing.
            return Fail(DinPixieFirmwareImageRefusal.WrongLength, $"{(raw?.Length ?? 0)} bytes, not the expected {ImageBytes}");
        }

        // 2. This generation's label, in place at 786400.
        if (!raw.AsSpan(LabelOffset, Label.Length).SequenceEqual(Label))
        {
            // The label check precedes the checksum so an image of another generation is refused
            // as such rather than as a checksum failure.
            return Fail(DinPixieFirmwareImageRefusal.NoLabel, "no generation-1 flash label at image offset 786400");
        }

        // 3. The footer checksum, read big-endian at 786428. This catches a partly written
        // image that still carries an intact label and markers.
        var stored = BinaryPrimitives.ReadUInt32BigEndian(raw.AsSpan(CrcOffset));
        var computed = Crc32Mpeg2.Compute(raw.AsSpan(0, CrcRegionBytes));
        if (stored != computed)
        {
            return Fail(DinPixieFirmwareImageRefusal.CrcMismatch, $"footer checksum mismatch: computed 0x{computed:X8}, stored 0x{stored:X8}");
        }

        // 4. The version footer's invariant positions.
        if (!DinPixieFirmwareVersion.TryParseFooter(raw.AsSpan(FooterOffset, FooterMaxBytes), out var version))
        {
            return Fail(DinPixieFirmwareImageRefusal.NoVersion, "footer markers absent -- not a published firmware image");
        }

        // The bytes are copied, so later changes to the caller's array do not alter the checked
        // image.
        return new DinPixieFirmwareImageCheck(new DinPixieFirmwareImage(raw.AsSpan().ToArray(), version, stored), Refusal: DinPixieFirmwareImageRefusal.None, Detail: null);
    }

    /// <summary>Runs a candidate image through the converter and checks the converter's
    /// output for publication.</summary>
    public static async Task<DinPixieFirmwareImageCheck> LoadAsync(byte[] file, IFirmwareConverter published, CancellationToken cancellationToken)
    {
        // Only the converter's output is checked, never the file as given, so any size or format
        // of input file is allowed here.
        var converted = await published.RunAsync(file, cancellationToken).ConfigureAwait(false);
        return Check(converted);
    }

    private static DinPixieFirmwareImageCheck Fail(DinPixieFirmwareImageRefusal refusal, string detail) => new(null, refusal, detail);
}
