namespace RALBENOR.Output.ProManaged.DinPixie.Firmware;

/// <summary>
/// Drives a single JSON backup: which kind of name to use, an optional explicit name,
/// and the reason the backup is taken.
/// </summary>
public sealed record DinPixieBackupRequest(
    DinPixieBackupKind Kind,
    string? Name,
    string Reason)
{
    /// <summary>
    /// Pre-flight backup taken before any destructive firmware step. Uses the device's
    /// current label.
    /// </summary>
    public static DinPixieBackupRequest FirmwareUpdate { get; } =
        new(DinPixieBackupKind.Auto, Name: null, Reason: DinPixieBackupReason.FirmwareUpdate);

    /// <summary>
    /// Backup taken as part of the rename flow. Uses the device's current label.
    /// </summary>
    public static DinPixieBackupRequest BeforeRename { get; } =
        new(DinPixieBackupKind.Auto, Name: null, Reason: DinPixieBackupReason.RenameFlow);
}
