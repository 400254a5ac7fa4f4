namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>
///     One decoded engine handshake frame: what kind of unit answered, its protocol
///     version, its identity entries and its protocol contract fields.
/// </summary>
public sealed record DinPixieHandshake(
    DinPixieUnitKind Kind, byte Major, byte Minor, IReadOnlyList<DinPixieEntry> Identify,
    byte Beta = 0, uint SchemaHash = 0, ushort MaxPayload = 0,
    ReadOnlyMemory<byte> ResetReason = default,
    ushort MaxSentPayload = 0);
