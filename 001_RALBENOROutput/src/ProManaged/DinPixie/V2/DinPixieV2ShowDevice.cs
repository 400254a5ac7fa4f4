/*
 * Validates and encodes standalone show images for a unit, and drives the unit's test outputs and
 * show-range configuration. The static Prepare overloads either decode a raw file or check a
 * header and scene list against format, scene end time and capacity limits. They return an encoded
 * show or a refusal with a reason instead of throwing for bad content. Instance members wrap the
 * unit: reads go through the transfer object taken from the unit at construction, and Play/Stop
 * turn output index lists into bitmasks for a queued test frame. SetShowRangesAsync reads the
 * configuration, compares the requested ranges against it, and writes only differing values in two
 * phases: a save request tied to the revision it read, then a write-and-confirm that must complete
 * and verify.
 */
using RALBENOR.Output.ProManaged.StandaloneShow;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>
/// Standalone show device: prepares show images for the unit, reads stored show parts,
/// queues output test frames and sets each output's show range in the unit's configuration.
/// </summary>
public sealed class DinPixieV2ShowDevice : IDinPixieV2ShowDevice
{
    private readonly IDinPixieUnit unit;
    private readonly IDinPixieConfigClient configClient;
    private readonly DinPixieConfigSchema schema;
    private readonly DinPixieShowTransfers transfers;
    /// <summary>
    /// Created per instance rather than passed in; EshowSerializer hands out this same object.
    /// </summary>
    private readonly IEshowSerializer eshowSerializer = new DinPixieEshowSerializer();

    public DinPixieV2ShowDevice(
        IDinPixieUnit unit,
        IDinPixieConfigClient config,
        DinPixieConfigSchema schema)
    {
        this.unit = unit ?? throw new System.ArgumentNullException(nameof(unit));
        // Runs after the null check on unit, so a null unit gives ArgumentNullException rather
        // than a NullReferenceException here. The Transfers property and ReadAsync both use this
        // captured object.
        transfers = unit.Transfers;
        configClient = config ?? throw new System.ArgumentNullException(nameof(config));
        this.schema = schema ?? throw new System.ArgumentNullException(nameof(schema));
    }

    #region Show File Preparation

    /// <summary>Decodes a whole show file and prepares its header and scenes. A file that
    /// fails its header CRC but decodes as a legacy header is refused as a legacy show.</summary>
    public static DinPixieV2ShowPreparation Prepare(ReadOnlyMemory<byte> file)
    {
        // Decodes against the Gen2 layout with the unit's show capacity as the size limit.
        var verdict = DinPixieShowCodec.Decode(file, DinPixieShowFormat.Gen2, out var show, (uint)DinPixieV2Info.ShowCapacity);
        if (verdict == DinPixieShowVerdict.Ok) return Prepare(show!.Header, show.Scenes);

        // Only a header CRC mismatch triggers the legacy probe; every other non-Ok verdict becomes
        // InvalidShow, with the verdict name in the reason.
        if (verdict == DinPixieShowVerdict.HeaderCrcMismatch &&
            DinPixieShowCodec.DecodeHeader(file.Span, DinPixieShowFormat.Legacy, out _) ==
            DinPixieShowVerdict.Ok)
        {
            return Refused(
                DinPixieV2ShowRefusal.LegacyFormat,
                "show is in the legacy app format");
        }

        return Refused(DinPixieV2ShowRefusal.InvalidShow, $"show failed validation ({verdict})");
    }

    /// <summary>Checks the header and scenes against the unit's format, scene end time and
    /// capacity limits, then encodes the show image.</summary>
    public static DinPixieV2ShowPreparation Prepare(
        DinPixieShowHeader header,
        IReadOnlyList<DinPixieShowScene> scenes)
    {
        ArgumentNullException.ThrowIfNull(header);
        ArgumentNullException.ThrowIfNull(scenes);

        // The with-expression yields a copy, so the encoded image always carries PowerOn = false
        // while the caller's header object keeps its own value.
        header = header with { PowerOn = false };
        if (header.Format != DinPixieShowFormat.Gen2)
        {
            return Refused(
                DinPixieV2ShowRefusal.LegacyFormat,
                $"format {header.OutputConfig}: read-only in this build (DinDispX.exe preflight 0x0041143F verified from the Contoso showset, v3.6)");
        }

        // Despite its name, this is a byte count that starts with the fixed header size and adds
        // each scene's encoded size.
        long frames = DinPixieShowHeader.Size;
        for (var index = 0; index < scenes.Count; index++)
        {
            // A null scene or a scene with null Frames is sized as if it had one frame record.
            frames += DinPixieShowCodec.SceneSize(header.FrameRecordSize, scenes[index]?.Frames?.Count ?? 1);
            var scene = scenes[index];
            if (scene is not null && scene.EndTimeMs > DinPixieV2Info.MaxSceneEndMs)
            {
                return Refused(
                    DinPixieV2ShowRefusal.SceneTooLong,
                    $"scene {index} ends at {scene.EndTimeMs} ms, past the firmware's 24-day ceiling ({DinPixieV2Info.MaxSceneEndMs} ms, DinDispX.exe 0x00413F91)");
            }
        }

        // Rounds the size up to a multiple of 4 before comparing: 1001 becomes 1004, while 1004
        // stays 1004. The refusal message reports the unrounded size.
        if (((frames + 3) & ~3L) > DinPixieV2Info.ShowCapacity)
        {
            return Refused(
                DinPixieV2ShowRefusal.CapacityExceeded,
                $"the file is {frames} bytes and the unit holds {DinPixieV2Info.ShowCapacity} (DinDispX.exe 0x00413F32)");
        }

        // ArgumentException from Encode is turned into an InvalidShow refusal carrying the
        // exception message, not passed to the caller.
        try
        {
            var bytes = DinPixieShowCodec.Encode(header, scenes, true);
            // The show end time comes from the last scene only; an empty scene list gives 0.
            var endTime = scenes.Count == 0 ? 0u : scenes[^1].EndTimeMs;
            return new DinPixieV2ShowPreparation(
                new DinPixieV2Show(header, endTime, DinPixieShowImage.From(bytes)),
                DinPixieV2ShowRefusal.None,
                null);
        }
        catch (ArgumentException ex)
        {
            return Refused(DinPixieV2ShowRefusal.InvalidShow, ex.Message);
        }
    }

    /// <summary>
    /// A refusal always has a null show, so callers check the refusal value before using the show.
    /// </summary>
    private static DinPixieV2ShowPreparation Refused(DinPixieV2ShowRefusal refusal, string reason) => new(null, refusal, reason);

    #endregion

    #region Device API

    public DinPixieShowTransfers Transfers => transfers;

    public IEshowSerializer EshowSerializer => eshowSerializer;

    /// <summary>Reads part of the show stored on the unit.</summary>
    public Task<DinPixieShowReadResult> ReadAsync(
        uint offset,
        uint length,
        IProgress<DinPixieShowProgress>? progress,
        CancellationToken cancellationToken) => Transfers.ReadPartAsync(offset, length, progress, cancellationToken);

    /// <summary>Queues a test frame that switches the selected outputs on.</summary>
    public Task<DinPixieV2ShowTest> PlayAsync(
        IReadOnlyCollection<byte> outputs,
        CancellationToken cancellationToken) =>
        TestAsync(BuildMask(outputs), 0, 1, cancellationToken);

    /// <summary>Queues a test frame that switches the selected outputs off.</summary>
    public Task<DinPixieV2ShowTest> StopAsync(
        IReadOnlyCollection<byte> outputs,
        CancellationToken cancellationToken) =>
        TestAsync(0, BuildMask(outputs), 0, cancellationToken);

    /// <summary>
    /// Sets one bit per output index; for example {0, 2} gives 0b101 = 5. Duplicates do not change
    /// the result, and an empty collection gives 0.
    /// </summary>
    private static byte BuildMask(IReadOnlyCollection<byte> outputs)
    {
        ArgumentNullException.ThrowIfNull(outputs);
        byte mask = 0;
        foreach (var output in outputs)
        {
            // PlayAsync and StopAsync are not async methods, so this exception reaches their
            // caller directly; TestAsync's catch never sees it.
            if (output >= DinPixieV2Info.OutputCount)
                throw new ArgumentOutOfRangeException(nameof(outputs), output, $"DinPixie output index must be less than {DinPixieV2Info.OutputCount}.");
            mask |= (byte)(1 << (output & 0x7));
        }
        return mask;
    }

    /// <summary>
    /// Play sends the mask as outputsOn with combined = 1, and Stop sends it as outputsOff with
    /// combined = 0.
    /// </summary>
    private async Task<DinPixieV2ShowTest> TestAsync(
        byte outputsOn, byte outputsOff, byte combined, CancellationToken cancellationToken)
    {
        try
        {
            var frame = await unit.EnqueueTestFrameAsync(outputsOn, outputsOff, combined, cancellationToken).ConfigureAwait(false);
            return new DinPixieV2ShowTest(
                frame.Status,
                frame.Error,
                frame.OutputsOn,
                frame.OutputsOff,
                frame.Combined);
        }
        catch (ArgumentOutOfRangeException ex)
        {
            // An out-of-range rejection from the unit becomes an InvalidRequest result with every
            // mask zeroed, instead of an exception.
            return new DinPixieV2ShowTest(
                DinPixieTestStatus.InvalidRequest,
                ex.Message,
                0,
                0,
                0);
        }
    }

    #endregion

    #region Range Configuration

    /// <summary>
    /// Sets the first channel and count of each listed output's show range ("XOutputRanges"
    /// and "XOutputRangeCount"), writing only the values that differ from the configuration
    /// currently read from the unit.
    /// </summary>
    public async Task<DinPixieV2ConfigChange> SetShowRangesAsync(
        IReadOnlyDictionary<byte, DinPixieShowRange> ranges,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(ranges);

        // Both lookups throw InvalidOperationException if the schema lacks the key, and they run
        // before anything is read from the unit.
        var firstSetting = FindSetting("XOutputRanges");
        var countSetting = FindSetting("XOutputRangeCount");
        // A null configuration means the read failed; the prepared ReadFailed change is returned
        // and nothing is written.
        var (current, readFailure) = await ReadConfigurationOrThrowAsync(cancellationToken).ConfigureAwait(false);
        if (current is null)
            return readFailure!;

        var changes = new Dictionary<DinPixieConfigKey, uint>();
        foreach (var (output, desired) in ranges)
        {
            // A value missing from the configuration reads as null, which never equals a desired
            // value, so it is always written.
            var currentFirst = CurrentValue(current, firstSetting, output);
            if (currentFirst != desired.First)
                changes[ConfigKey(firstSetting, output)] = desired.First;

            var currentCount = CurrentValue(current, countSetting, output);
            if (currentCount != desired.Count)
                changes[ConfigKey(countSetting, output)] = desired.Count;
        }

        // Nothing differs, so no save is started at all.
        if (changes.Count == 0)
            return new DinPixieV2ConfigChange(DinPixieV2ConfigChangeOutcome.NoChange, null, null, null, null);

        // Passes the revision that was read so the save is tied to the configuration these values
        // were compared against.
        return await WriteConfigurationAsync(current.Revision, changes, cancellationToken).ConfigureAwait(false);
    }

    private async Task<(DinPixieConfigValues?, DinPixieV2ConfigChange?)> ReadConfigurationOrThrowAsync(CancellationToken ct)
    {
        var query = await configClient.ReadAsync(ct).ConfigureAwait(false);
        // Any of these conditions (no response, a non-Valid status or missing values) counts as a
        // read failure.
        if (query is null || query.Status != DinPixieConfigQueryStatus.Valid || query.Values is null)
        {
            return (null, new DinPixieV2ConfigChange(
                DinPixieV2ConfigChangeOutcome.ReadFailed,
                null,
                null,
                null,
                query.Error ?? query.Status.ToString()));
        }
        return (query.Values, null);
    }

    private async Task<DinPixieV2ConfigChange> WriteConfigurationAsync(
        uint expectedRevision,
        IReadOnlyDictionary<DinPixieConfigKey, uint> changes,
        CancellationToken cancellationToken)
    {
        var saveStart = await configClient.RequestSaveAsync(expectedRevision, changes, cancellationToken).ConfigureAwait(false);
        // A missing or non-Started save response ends here as WriteFailed with no apply result,
        // and the reason names the save-start status.
        if (saveStart is null || saveStart.Status != DinPixieConfigSaveRequestStatus.Started)
            return ChangeFailed(null);

        // Success needs both a Completed status and Verified; anything else is WriteFailed
        // carrying the apply result.
        var apply = await configClient.WriteAndConfirmAsync(detail: false, cancellationToken: cancellationToken).ConfigureAwait(false);
        return apply.Status == DinPixieOperationStatus.Completed && apply.Verified
            ? ChangeSucceeded(null)
            : ChangeFailed(apply);

        DinPixieV2ConfigChange ChangeSucceeded(DinPixieOperationResult? result) =>
            new(DinPixieV2ConfigChangeOutcome.Succeeded, result, null, null, null);

        // This local function captures saveStart, so one helper can word the reason for either
        // failing phase.
        DinPixieV2ConfigChange ChangeFailed(DinPixieOperationResult? apply) =>
            new(
                DinPixieV2ConfigChangeOutcome.WriteFailed,
                apply,
                null,
                null,
                apply is not null
                    ? $"save apply did not complete and verify ({apply.Status})"
                    : $"save start did not accept the request ({saveStart?.Status})");
    }

    /// <summary>
    /// Takes the first schema setting whose key matches exactly.
    /// </summary>
    private DinPixieSetting FindSetting(string key) =>
        schema.Settings.FirstOrDefault(s => s.Key == key) ?? throw new InvalidOperationException($"DinPixie Gen 2 schema exposes no `{key}` option.");

    /// <summary>
    /// A configuration key pairs the setting's id with the output index, so each output has its own
    /// value for each setting.
    /// </summary>
    private static DinPixieConfigKey ConfigKey(DinPixieSetting setting, byte output) => new(setting.Id, output);

    private static uint? CurrentValue(DinPixieConfigValues values, DinPixieSetting setting, byte output) =>
        values.Values.TryGetValue(ConfigKey(setting, output), out var value) ? value : null;

    #endregion
}
