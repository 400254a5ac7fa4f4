namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>
/// The end of a show upload or erase: how it went, the unit's status byte and, on failure, why.
/// </summary>
public sealed record DinPixieShowResult(DinPixieOperationOutcome Outcome, byte Status, string? Detail = null)
{
    /// <summary>How the image was written (or that it was already there).</summary>
    public DinPixieShowUploadMode Mode { get; init; }

    /// <summary>Why the client refused the upload before sending, if it did.</summary>
    public DinPixieShowUploadRefusal Refusal { get; init; }

    /// <summary>What the unit reported about its show image in the final reply.</summary>
    public DinPixieShowOutcome Device { get; init; } = DinPixieShowOutcome.None;

    /// <summary>The rule that settled a write whose reply did not.</summary>
    public DinPixieSettleRule SettledBy { get; init; }
}

/// <summary>
/// The end of a show read: how it went, the unit's status byte, why it failed, and the bytes read
/// (empty on failure).
/// </summary>
public sealed record DinPixieShowReadResult(DinPixieOperationOutcome Outcome, byte Status, string? Detail, ReadOnlyMemory<byte> Image);
