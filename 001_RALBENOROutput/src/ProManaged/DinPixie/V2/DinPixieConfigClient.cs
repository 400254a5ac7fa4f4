/*
 * Encodes, sends and decodes DinPixie V2 configuration reads, checks and saves for one unit.
 * Change sets are turned into one byte block after each key is checked against the schema for
 * existence, writability and field width. Each reply is split into a leading status byte and an
 * operand, which becomes a values-and-clamps result, an unsupported marker, a rejection or a
 * failure message. A save sends its change set through a check first, and uses that check's
 * outcome to refuse the save or to carry the reported revision into the save request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;



namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>
/// Performs asynchronous DinPixie V2 configuration exchanges with one claimed unit.
/// </summary>
public sealed class DinPixieConfigClient : IDinPixieConfigClient
{
    /// <summary>
    /// Every read, check and save goes through this unit: QueryAsync calls its
    /// ExecuteOperationAsync, and SaveAsync calls its StartConfigSaveAsync.
    /// </summary>
    private readonly IDinPixieUnit _unit;
    private readonly DinPixieConfigSchema _schema;

    /// <summary>
    /// Creates a client for one already-claimed DinPixie unit.
    /// </summary>
    /// <param name="unit">The unit used for every exchange.</param>
    /// <param name="schema">The schema used to encode and decode this unit's settings.</param>
    public DinPixieConfigClient(IDinPixieUnit unit, DinPixieConfigSchema schema)
    {
        _unit = unit ?? throw new ArgumentNullException(nameof(unit));
        _schema = schema ?? throw new ArgumentNullException(nameof(schema));
    }

    /// <summary>
    /// Reads the current persistent configuration block.
    /// </summary>
    public Task<DinPixieConfigQueryResult> ReadAsync(CancellationToken cancellationToken) =>
        QueryAsync(DinPixieV2.Verbs.ReadV2, ReadOnlyMemory<byte>.Empty, cancellationToken);

    /// <summary>
    /// Checks a change set without mutating unit state.
    /// </summary>
    public Task<DinPixieConfigQueryResult> CheckAsync(IReadOnlyDictionary<DinPixieConfigKey, uint> changes, CancellationToken cancellationToken)
    {
        byte[] encodedChanges = EncodeChanges(changes);
        return QueryAsync(DinPixieV2.Verbs.CheckV2, encodedChanges, cancellationToken);
    }

    /// <summary>
    /// Begins a save operation for the requested revision and change set.
    /// </summary>
    public async Task<DinPixieConfigSaveStart> SaveAsync(uint revision, IReadOnlyDictionary<DinPixieConfigKey, uint> changes, CancellationToken cancellationToken)
    {
        byte[] encodedChanges = EncodeChanges(changes);
        DinPixieConfigQueryResult dinPixieConfigQueryResult = await QueryAsync(DinPixieV2.Verbs.CheckV2, encodedChanges, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        // This stays null unless the check returns Ok with non-null values. Unsupported, failed
        // and other rejected checks therefore still start the save, with no expected revision.
        uint? expectedRevision = null;
        switch (dinPixieConfigQueryResult.Status)
        {
            case DinPixieConfigQueryStatus.Ok:
                {
                    DinPixieConfigValues values = dinPixieConfigQueryResult.Values;
                    if (values != null)
                    {
                        expectedRevision = values.Revision;
                    }

                    break;
                }
            // Only a rejection that carries an invalid value stops the save. A rejection without
            // one falls through and the save starts anyway.
            case DinPixieConfigQueryStatus.Rejected when dinPixieConfigQueryResult.InvalidValue is { } invalidValue:
                return DinPixieConfigSaveStart.Refuse(invalidValue);
        }

        // The same encoded bytes that were checked are sent, alongside the caller's revision and
        // the revision reported by the check.
        return DinPixieConfigSaveStart.Started(await _unit.StartConfigSaveAsync(new DinPixieConfigSave(revision, expectedRevision, encodedChanges), cancellationToken).ConfigureAwait(continueOnCapturedContext: false));
    }

    private byte[] EncodeChanges(IReadOnlyDictionary<DinPixieConfigKey, uint> changes)
    {
        ArgumentNullException.ThrowIfNull(changes, "changes");
        DinPixieEntryWriter dinPixieEntryWriter = new DinPixieEntryWriter();
        // Sorting by Id and then Output makes the encoded block independent of dictionary order.
        // For example, keys (2,0), (1,1) and (1,0) are written as (1,0), (1,1), (2,0).
        foreach (var item in changes.OrderBy((KeyValuePair<DinPixieConfigKey, uint> entry) => entry.Key.Id).ThenBy((KeyValuePair<DinPixieConfigKey, uint> entry) => entry.Key.Output))
        {
            DinPixieConfigKey key = item.Key;
            uint value = item.Value;
            DinPixieSetting dinPixieSetting = _schema.FindSetting(key.Id);
            if (dinPixieSetting is null)
            {
                throw new ArgumentException($"DinPixie config setting 0x{key.Id:X4} was not found in the schema.", "changes");
            }

            if (!dinPixieSetting.IsWireWritable)
            {
                throw new ArgumentException($"DinPixie config setting 0x{key.Id:X4} category {dinPixieSetting.Key} with {dinPixieSetting.Size} bytes is read-only and cannot be written.", "changes");
            }

            int size = dinPixieSetting.Size;
            // Four-byte fields skip this test because C# masks a uint shift count to five bits.
            // That makes value >> 32 equal value, so any non-zero value would fail. For size 1,
            // the value 256 gives 256 >> 8 = 1, which throws, while 255 >> 8 = 0, which passes.
            if (size < 4 && value >> 8 * size != 0)
            {
                throw new ArgumentOutOfRangeException("changes", value, $"DinPixie config setting 0x{key.Id:X4} category {dinPixieSetting.Key} {size}-byte value {value} exceeds the field width.");
            }

            dinPixieEntryWriter.PutConfigValue(key.Id, key.Output, value, size);
        }

        return dinPixieEntryWriter.ToArray();
    }

    private async Task<DinPixieConfigQueryResult> QueryAsync(byte opcode, ReadOnlyMemory<byte> operand, CancellationToken cancellationToken)
    {
        return ParseResponse(await _unit.ExecuteOperationAsync(opcode, operand, cancellationToken).ConfigureAwait(continueOnCapturedContext: false));
    }

    private static DinPixieConfigQueryResult ParseResponse(DinPixieFrame response)
    {
        byte[] payload = response.Payload;
        // An empty payload has no status byte to read, so it is reported as a failure.
        if (payload == null || payload.Length <= 0)
        {
            return DinPixieConfigQueryResult.Fail($"DinPixie V2 response on opcode 0x{response.Opcode:X2} had no body.");
        }

        // For a one-byte payload this gives an empty operand rather than throwing.
        ReadOnlyMemory<byte> operand = payload.AsMemory(1);
        byte status = payload[0];
        if (status != 0)
        {
            switch (status)
            {
                case 1:
                    return DinPixieConfigQueryResult.Unsupported;
                case 4:
                    // When this call accepts the operand, status 4 becomes a rejection carrying
                    // its out value. Otherwise it drops to the unknown-status failure below.
                    if (DinPixieInvalidValue.a(operand.Span, out var result))
                    {
                        return DinPixieConfigQueryResult.Reject(result);
                    }

                    break;
            }

            // This is reached by every non-zero status except 1, and by status 4 when the operand
            // is not accepted.
            return DinPixieConfigQueryResult.Fail($"DinPixie V2 response on opcode 0x{response.Opcode:X2} returned unknown status code 0x{payload[0]:X2}.");
        }

        // The configuration block is parsed only for status 0, so a success result always carries
        // both values and clamps.
        if (!DinPixieConfigBlock.TryRead(operand, out var values, out var clamps))
        {
            return DinPixieConfigQueryResult.Fail($"DinPixie V2 response on opcode 0x{response.Opcode:X2} had a malformed configuration block.");
        }

        return DinPixieConfigQueryResult.Ok(values, clamps);
    }
}
