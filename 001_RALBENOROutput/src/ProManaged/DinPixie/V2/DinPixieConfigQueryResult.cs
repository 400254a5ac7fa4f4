namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>
/// The answer to a config query: the decoded values and clamps, or the reason there are none.
/// </summary>
public sealed record DinPixieConfigQueryResult(DinPixieConfigQueryStatus Status, DinPixieConfigValues? Values, IReadOnlyList<DinPixieClamp> Clamps, string? Error, DinPixieInvalidValue? InvalidValue = null)
{
    /// <summary>
    /// Shared instance for a device that does not answer config queries; it carries neither values,
    /// clamps nor an error.
    /// </summary>
    public static DinPixieConfigQueryResult Unsupported { get; } = new(
        DinPixieConfigQueryStatus.Unsupported, null, Array.Empty<DinPixieClamp>(), null);

    /// <summary>Values were read back and decoded (clamps possibly empty).</summary>
    public static DinPixieConfigQueryResult Ok(DinPixieConfigValues values, IReadOnlyList<DinPixieClamp> clamps) =>
        new(DinPixieConfigQueryStatus.Ok, values ?? throw new ArgumentNullException(nameof(values)), clamps, null);

    /// <summary>True for a failure that a retry may resolve.</summary>
    public bool IsTransient { get; init; }

    /// <summary>A failure carrying an error message.</summary>
    public static DinPixieConfigQueryResult Fail(string error) =>
        new(DinPixieConfigQueryStatus.Failed, null, Array.Empty<DinPixieClamp>(), error);

    /// <summary>A transient failure: no answer came back and a retry may succeed.</summary>
    public static DinPixieConfigQueryResult NoAnswer(string error) =>
        Fail(error) with { IsTransient = true };

    /// <summary>
    /// Carries the offending value instead of an error message, so callers can report what was
    /// refused; values and clamps stay empty.
    /// </summary>
    public static DinPixieConfigQueryResult Reject(DinPixieInvalidValue invalid) =>
        new(DinPixieConfigQueryStatus.Rejected, null, Array.Empty<DinPixieClamp>(), null, invalid);
}

/// <summary>
/// A request to write the whole config back to the device: the revision word followed by the entry bytes.
/// </summary>
/// <param name="Revision">The revision the caller last saw.</param>
/// <param name="PredictedRevision">The revision the payload is expected to produce, if known.</param>
/// <param name="Entries">The entry sections written after the revision word.</param>
public sealed record DinPixieConfigSave(uint Revision, uint? PredictedRevision, ReadOnlyMemory<byte> Entries)
{
    /// <summary>
    /// The revision occupies the first four bytes of the payload, matching the layout the block
    /// reader expects at offset 0.
    /// </summary>
    private const int RevisionBytes = 4;

    /// <summary>Builds the payload: the little-endian revision followed by the entry bytes.</summary>
    public byte[] ToPayload()
    {
        // Payload length is the revision plus the entry bytes, e.g. 4 + 20 entry bytes gives a
        // 24-byte payload; empty entries give just the revision.
        var payload = new byte[RevisionBytes + Entries.Length];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(payload, Revision);
        // Entries are copied after the revision word, so the payload holds its own bytes rather
        // than referring to the caller's memory.
        Entries.Span.CopyTo(payload.AsSpan(RevisionBytes));
        return payload;
    }
}
