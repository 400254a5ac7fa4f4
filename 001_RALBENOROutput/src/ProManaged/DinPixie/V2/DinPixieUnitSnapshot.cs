/*
 * Immutable record of a unit's last known state; None is the empty value, with no snapshot, marked
 * stale and with the minimum frame time. Version combines the major and minor firmware numbers
 * with the beta byte.
 */
using RALBENOR.Data.Models;
using RALBENOR.Output.ProManaged.DinPixie.Firmware;
using RALBENOR.Output.ProManaged.StandaloneShow;

namespace RALBENOR.Output.ProManaged.DinPixie.V2;

public sealed record DinPixieUnitSnapshot(
    DinPixieUnitKind Kind,
    bool HasSnapshot,
    bool IsStale,
    DateTime LastFrameTime,
    uint? SchemaHash = null,
    FirmwareVersion? Firmware = null,
    DinPixieUnitKind? LastAnsweredKind = null,
    byte? FirmwareBeta = null)
{
    public static readonly DinPixieUnitSnapshot None = new(
        DinPixieUnitKind.SLI160,
        false,
        true,
        DateTime.MinValue,
        null,
        null,
        null,
        null);

    public string? UniqueId { get; init; }
    public DinPixieShowFormat ShowFormat { get; init; } = DinPixieShowFormat.Fixed;

    /// <summary>
    /// A null FirmwareBeta gives beta 0, and a null Firmware gives a null Version.
    /// </summary>
    public DinPixieFirmwareVersion? Version => Firmware is { } version
        ? new DinPixieFirmwareVersion((byte)version.Major, (byte)version.Minor, FirmwareBeta ?? 0)
        : null;
}
