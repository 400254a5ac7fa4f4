namespace RALBENOR.Output.ProManaged.DinPixie.Firmware;

/// <summary>A backup value.</summary>
public readonly record struct DinPixieBackupValue(ushort Id, byte Output, uint Value);

/// <summary>A parsed v1 or v2 backup object with its original v1 bytes.</summary>
public sealed record DinPixieBackupConfig(
    int Generation,
    uint Revision,
    IReadOnlyList<DinPixieBackupValue> Values,
    byte[] V1Raw)
{
    /// <summary>
    /// The generation number tells whether Values came from a v1 or a v2 backup.
    /// </summary>
    public const int GenerationV1 = 1;
    public const int GenerationV2 = 2;
}
