/*
 * Pairs a firmware option with an optional resource string, immutably.
 */
namespace RALBENOR.ViewModels.Firmware;

public sealed record ProFirmwareImage(FirmwareOption Option, string? Resource);
