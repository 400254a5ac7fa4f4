using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DORMEREL.Devices.Data;
using RALBENOR.Data;

namespace RALBENOR.Output.ProManaged.FirmwareConverters;

/// <summary>
/// Lays a firmware image out on the widget's flash pages (labels 1/2 write them page by page):
/// the image is padded with erased bytes (0xFF) to whole pages. A converter with a fixed flash
/// size refuses an image that does not fit; one without takes as many pages as the image needs.
/// The notice is what the user is told once the new firmware runs.
/// </summary>
internal static class FirmwarePages
{
    public const byte Erased = 0xFF;

    public static byte[] Lay(byte[] firmware, int pageSize, int? flashPages)
    {
        ArgumentNullException.ThrowIfNull(firmware);
        if (firmware.Length == 0)
            throw new InvalidDataException("The firmware image is empty.");
        var pages = (firmware.Length + pageSize - 1) / pageSize;
        if (flashPages is { } limit && pages > limit)
            throw new InvalidDataException($"The firmware image ({firmware.Length} bytes) does not fit in {limit} flash pages of {pageSize} bytes.");
        var laid = new byte[(flashPages ?? pages) * pageSize];
        laid.AsSpan().Fill(Erased);
        firmware.CopyTo(laid, 0);
        return laid;
    }
}

internal sealed class DmxProFirmwareConverter : IFirmwareConverter
{
    public int CountOfFirmwarePages => DmxUsbProConstants.FIRMWARE_FLASH_PG;
    public int PageSize => DmxUsbProConstants.FLASH_PAGE_SIZE;

    public Task<byte[]> PrepareFirmwareForDeviceAsync(byte[] firmware, CancellationToken cancellationToken)
        => Task.FromResult(FirmwarePages.Lay(firmware, PageSize, CountOfFirmwarePages));
}

internal sealed class DmxProMk2FirmwareConverter(string notice) : IFirmwareConverter
{
    public string Notice { get; } = notice;
    public int CountOfFirmwarePages => DmxUsbProConstants.FIRMWARE_FLASH_PG_MK2;
    public int PageSize => DmxUsbProConstants.FLASH_PAGE_SIZE;

    public Task<byte[]> PrepareFirmwareForDeviceAsync(byte[] firmware, CancellationToken cancellationToken)
        => Task.FromResult(FirmwarePages.Lay(firmware, PageSize, CountOfFirmwarePages));
}

internal sealed class DmxProMk2RevBFirmwareConverter(string notice) : IFirmwareConverter
{
    public string Notice { get; } = notice;
    public int CountOfFirmwarePages => DmxUsbProConstants.FIRMWARE_FLASH_PG_MK2_REVB;
    public int PageSize => DmxUsbProConstants.FLASH_PAGE_SIZE;

    public Task<byte[]> PrepareFirmwareForDeviceAsync(byte[] firmware, CancellationToken cancellationToken)
        => Task.FromResult(FirmwarePages.Lay(firmware, PageSize, CountOfFirmwarePages));
}

/// <summary>The combined flash (MK2 and Rev B areas together) of the other widgets.</summary>
internal sealed class DmxUsbPlusFirmwareConverter : IFirmwareConverter
{
    public int CountOfFirmwarePages => DmxUsbProConstants.FIRMWARE_FLASH_COMBINED;
    public int PageSize => DmxUsbProConstants.FLASH_PAGE_SIZE;

    public Task<byte[]> PrepareFirmwareForDeviceAsync(byte[] firmware, CancellationToken cancellationToken)
        => Task.FromResult(FirmwarePages.Lay(firmware, PageSize, CountOfFirmwarePages));
}

/// <summary>DinPixie flash: as many pages as the image needs; the hardware version is the one the image is for.</summary>
internal sealed class DinPixieFirmwareConverter(string notice, int hardwareVersion) : IFirmwareConverter
{
    private int pages;

    public string Notice { get; } = notice;
    public int HardwareVersion { get; } = hardwareVersion;
    public int CountOfFirmwarePages => pages;
    public int PageSize => DmxUsbProConstants.FLASH_PAGE_SIZE;

    public Task<byte[]> PrepareFirmwareForDeviceAsync(byte[] firmware, CancellationToken cancellationToken)
    {
        var laid = FirmwarePages.Lay(firmware, PageSize, null);
        pages = laid.Length / PageSize;
        return Task.FromResult(laid);
    }
}

/// <summary>RalbenorHw flash: as many pages as the image needs, laid out off the calling thread.</summary>
internal sealed class RalbenorHwFirmwareConverter(string notice, ITimingProvider? timingProvider) : IFirmwareConverter
{
    private int pages;

    public string Notice { get; } = notice;
    public int CountOfFirmwarePages => pages;
    public int PageSize => DmxUsbProConstants.FLASH_PAGE_SIZE;

    public async Task<byte[]> PrepareFirmwareForDeviceAsync(byte[] firmware, CancellationToken cancellationToken)
    {
        // Yields once through the timing provider so a large image is not laid out on the UI thread.
        if (timingProvider is not null)
            await timingProvider.DelayAsync(TimeSpan.Zero, cancellationToken).ConfigureAwait(false);
        var laid = FirmwarePages.Lay(firmware, PageSize, null);
        pages = laid.Length / PageSize;
        return laid;
    }
}
