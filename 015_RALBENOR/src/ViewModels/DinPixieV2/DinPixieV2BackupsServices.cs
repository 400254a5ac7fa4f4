using RALBENOR.Output.ProManaged.DinPixie.Firmware;

namespace RALBENOR.ViewModels.DinPixieV2;

/// <summary>
/// The device-agnostic backup services for the backups dialog, the
/// USB-backed device store and serial, and the
/// <see cref="IDinPixieFirmwareUpdates"/> the version-compatibility gate
/// asks for an offering — so the dialog is built once and reused unchanged
/// for a workspace directory, and never imports a USB or Art-Net device
/// type.
/// </summary>
public sealed record DinPixieV2BackupsServices(
    IDinPixieUnitBackups Backups,
    DinPixieUnitBackupStore Store,
    string UsbSerial,
    IDinPixieFirmwareUpdates Updates);
