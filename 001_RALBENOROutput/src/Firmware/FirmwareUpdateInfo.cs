/*
 * Value-equality record naming a device and pairing its current firmware version with the latest
 * one.
 */
using RALBENOR.Data.Models;

namespace RALBENOR.Output.Firmware;

public sealed record FirmwareUpdateInfo(
    string DeviceId,
    string DisplayName,
    FirmwareVersion Current,
    FirmwareVersion Latest);
