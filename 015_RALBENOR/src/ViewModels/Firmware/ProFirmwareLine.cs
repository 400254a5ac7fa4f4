using System.Collections.Generic;

namespace RALBENOR.ViewModels.Firmware;

/// <summary>A firmware family: its name, its top-view artwork and the images it offers.</summary>
/// <param name="Name">The family name.</param>
/// <param name="ArtFile">The file name of the top-view art.</param>
/// <param name="ImportHintKey">The key of the import hint.</param>
/// <param name="Images">Every image this line offers, in the order they're shown.</param>
public sealed record ProFirmwareLine(
    string Name,
    string ArtFile,
    string ImportHintKey,
    IReadOnlyList<ProFirmwareImage> Images)
{
    /// <summary>True when the line carries more than one image.</summary>
    public bool OffersAChoice => Images.Count > 1;

    /// <summary>
    /// Shown with two images, so OffersAChoice is true and the user picks between plain DMX and DMX
    /// + RDM. Each image pairs its option with an embedded resource name, which must match the
    /// asset's path exactly.
    /// </summary>
    public static ProFirmwareLine DmxUsbPro { get; } = new(
        Name: "DMX USB Pro",
        ArtFile: "dmx-usb-pro-top-view.svg",
        ImportHintKey: "DmxUsbProFw_ImportHint",
        Images:
        [
            new ProFirmwareImage(new FirmwareOption("DMX", "1.44", "1.44"),
                "RALBENOR.Assets.Firmwares.dmx_usb_pro.fw_dmx_144.bin"),
            new ProFirmwareImage(new FirmwareOption("DMX + RDM", "2.4", "2.4"),
                "RALBENOR.Assets.Firmwares.dmx_usb_pro.fw_rdm_204.bin"),
        ]);

    /// <summary>
    /// Carries a single image, so OffersAChoice is false for this line.
    /// </summary>
    public static ProFirmwareLine RalbenorHardware { get; } = new(
        Name: "RALBENOR Hardware",
        ArtFile: "ralbenor-hardware-interface-top-view.svg",
        ImportHintKey: "RalbenorHwFw_ImportHint",
        Images:
        [
            new ProFirmwareImage(new FirmwareOption("RALBENOR v1.2", "1.2", "1.2"),
                "RALBENOR.Assets.Firmwares.ralbenor.RALBENOR_HW_1_2_Release.bin"),
        ]);
}
