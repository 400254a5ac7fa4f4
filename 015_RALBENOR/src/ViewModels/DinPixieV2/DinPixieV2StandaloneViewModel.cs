/*
 * Drives the show drawer for one DIN Pixie v2 unit. It stages a show from a file or a committed
 * recording, and runs uploads, read-backs, erases, renames and play or stop tests against the
 * device, turning each outcome into the single Result the view shows. RunShowTransferAsync and
 * RunResultAsync hold IsWorking while their operation runs, so a second one returns at once, and
 * NotifyTransferStarted picks up transfers begun elsewhere. Unit events, the recorder, output
 * choices and localization changes all feed RefreshAvailability, which recomputes every bindable
 * flag and text. RefreshShowKnowledge reads the stored show's header to name it, keyed by the
 * image's length and CRC32.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.DependencyInjection;
using RALBENOR.Output.ProManaged.DinPixie.Firmware;
using RALBENOR.Output.ProManaged.DinPixie.V2;
using RALBENOR.Output.ProManaged.StandaloneShow;
using RALBENOR.Utils;

namespace RALBENOR.ViewModels.DinPixieV2;

/// <summary>
/// The drawer the DIN Pixie v2 master panel's show card opens: loading, uploading, reading back,
/// erasing, renaming and playing the show stored on the unit.
/// </summary>
public sealed partial class DinPixieV2StandaloneViewModel : RalbenorBaseViewModel
{
    #region Fields

    /// <summary>The divisor the progress readout turns bytes into KiB with.</summary>
    const double BytesPerKiB = 1024d;

    /// <summary>The unit's show storage, in bytes.</summary>
    const uint StorageLimit = 2_080_768;

    /// <summary>How many bytes of the stored show the header read asks for.</summary>
    const uint HeaderLength = 256;

    /// <summary>How often the stored show's header is read for one show before the drawer gives up on its name.</summary>
    const int MaxHeaderReads = 2;

    /// <summary>
    /// Status bytes carried by upload, erase, read and test results. UploadResult and StatusLabel
    /// match on them by name, and StatusEmpty is compared with the stored image's status after a
    /// failed upload; StatusLabel prints any byte it does not list in hex.
    /// </summary>
    const byte StatusEmpty = 0;
    const byte StatusBusy = 5;
    const byte StatusFlashError = 6;
    const byte StatusOperationTimeout = 7;
    const byte StatusVerifyFailed = 8;
    const byte StatusInvalid = 9;
    const byte StatusNoAnswer = 255;

    /// <summary>
    /// Progress phases a transfer reports. UpdateOperationProgress shows erasing as indeterminate
    /// at 0%, writing as bytes done over total, and verifying at 100%, and it labels any other
    /// phase as a read.
    /// </summary>
    const int PhaseErasing = 1;
    const int PhaseWriting = 2;
    const int PhaseVerifying = 3;

    /// <summary>
    /// How long the erase message stays up at least, in seconds: three for a unit at most half
    /// full, rising to five for a full one.
    /// </summary>
    public static TimeSpan MinErasingDisplay(double spaceUsedPercent)
    {
        // The fraction grows linearly from 0 at half full to 1 at full, and the clamp holds it
        // there outside that range. For example, 75% used gives (75 − 50) / 50 = 0.5 and so 4 s,
        // 40% clamps to 0 and gives 3 s, and 100% gives 5 s.
        double fraction = Math.Clamp((spaceUsedPercent - 50) / 50, 0, 1);
        return TimeSpan.FromSeconds(3 + 2 * fraction);
    }

    /// <summary>How full the unit was when the erase was confirmed.</summary>
    double _spaceUsedAtErase;

    /// <summary>
    /// _unit supplies the state snapshots and change events, _device runs the transfers and
    /// playback commands, and _schema describes the outputs and settings. Dispose cancels _cts,
    /// which is linked into every operation's token and used to stop waiting on transfers and
    /// header reads.
    /// </summary>
    readonly IDinPixieUnit _unit;
    readonly IDinPixieV2ShowDevice _device;
    readonly DinPixieConfigSchema _schema;
    readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Names learned from staging, uploads, read-backs and header reads are keyed by image length
    /// and CRC32, so the stored show keeps its name without being read again. _headerReads counts
    /// header attempts per key and is cleared whenever the unit hands out a different state object,
    /// tracked through _headerReadState.
    /// </summary>
    readonly Dictionary<(uint Length, uint Crc32), KnownShow> _knownShows = [];
    readonly Dictionary<(uint Length, uint Crc32), int> _headerReads = [];
    DinPixieDeviceState? _headerReadState;

    /// <summary>
    /// _activeTransfer is the transfer this drawer is watching, and it is compared by reference so
    /// the same transfer is not watched twice. _finished holds a transfer that settled before the
    /// drawer opened, until the localization strings arrive to word its result.
    /// </summary>
    DinPixieShowTransfer? _activeTransfer;
    DinPixieShowTransfer? _finished;
    /// <summary>
    /// While a header read runs, this flag makes IsUnitFree false and makes RunResultAsync and
    /// RunShowTransferAsync return at once.
    /// </summary>
    bool _readingHeader;
    /// <summary>
    /// Staging state, always written together. _pendingShow is the usable show and _prepared its
    /// file name or recording name. _prepared set with _pendingShow null means the file was refused
    /// for _preparedRefusal.
    /// </summary>
    DinPixieV2Show? _pendingShow;
    string? _prepared;
    bool _preparedFromRecording;
    DinPixieV2ShowRefusal _preparedRefusal;
    /// <summary>
    /// Flags RefreshAvailability reads to choose Phase. _recordSetup selects RecordSetup,
    /// _replacing forces the choosing path even though a show is stored, and _uploadFailed selects
    /// UploadFailed.
    /// </summary>
    bool _recordSetup;
    bool _replacing;
    bool _uploadFailed;

    /// <summary>The unit's configuration, once the drawer has been handed it.</summary>
    DinPixieConfigValues? _deviceConfig;

    /// <summary>
    /// Optional. Without it CanRename stays false and RenameShow returns without doing anything,
    /// because a rename needs the stored show's bytes from a backup.
    /// </summary>
    readonly Func<DinPixieBackupRequest, CancellationToken, Task<DinPixieBackupResult>>? _backUp;

    /// <summary>The name a rename under way is giving the stored show.</summary>
    string? _renameTo;

    /// <summary>The renamed show while its upload runs.</summary>
    DinPixieV2Show? _renamed;

    #endregion

    #region Construction

    /// <summary>
    /// Builds one row per schema output and wires the recorder, the commands and the event
    /// subscriptions. It then makes a first pass so the drawer opens showing any transfer already
    /// running and the current unit state.
    /// </summary>
    public DinPixieV2StandaloneViewModel(
        ViewModelServices services,
        IDinPixieUnit unit,
        IDinPixieV2ShowDevice device,
        DinPixieConfigSchema schema,
        IDinPixieShowRecordings recordings,
        string recordingKey,
        Func<DinPixieBackupRequest, CancellationToken, Task<DinPixieBackupResult>>? backUp = null)
        : base(services)
    {
        // services, recordings and recordingKey are not checked here; they go straight to the base
        // class and the recorder.
        ArgumentNullException.ThrowIfNull(unit);
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(schema);
        _unit = unit;
        _device = device;
        _schema = schema;
        _backUp = backUp;

        // Each output index is cast to byte and later serves as a bit position, so output o maps
        // to mask bit 1 << o when tests and playing outputs are matched.
        Outputs = Enumerable
            .Range(0, schema.Outputs)
            .Select(o => new DinPixieV2StandaloneOutputViewModel((byte)o))
            .ToList();

        // A committed recording uploads like a file someone browsed for.
        Record = new DinPixieV2RecordViewModel(services, recordings, recordingKey);
        // The recorder is disposed with this view model, and each recording it commits is staged
        // through LoadRecording exactly like a browsed file.
        Record.DisposeWith(Disposables);
        Record.Recorded.Subscribe(LoadRecording).DisposeWith(Disposables);

        // Skip(1) drops the value WhenAnyValue emits on subscribing. The constructor makes its own
        // refresh at the end, so only real changes trigger one here.
        Record.WhenAnyValue(x => x.IsRecording)
              .Skip(1)
              .Subscribe(_ => RefreshAvailability())
              .DisposeWith(Disposables);
        Record.WhenAnyValue(x => x.EndNotice)
              .Skip(1)
              .Subscribe(_ => RefreshAvailability())
              .DisposeWith(Disposables);

        // Choosing a file needs only that nothing runs and nothing records. Most other commands
        // are gated by the Can* flags that RefreshAvailability computes, and the async methods
        // check those flags again before acting.
        ChooseFileCommand = BuildReactiveCommand(ChooseFileAsync, this.WhenAnyValue(
            x => x.IsWorking, x => x.Record.IsRecording,
            (working, recording) => !working && !recording));

        SaveFileCommand = BuildReactiveCommand(SaveFileAsync, this.WhenAnyValue(x => x.CanSaveFile));
        UploadCommand = BuildReactiveCommand(UploadAsync, this.WhenAnyValue(x => x.CanUpload));
        ReadBackCommand = BuildReactiveCommand(ReadBackAsync, this.WhenAnyValue(x => x.CanRead));
        EraseCommand = BuildReactiveCommand(EraseAsync, this.WhenAnyValue(x => x.CanErase));
        StartRenameCommand = BuildReactiveCommand(StartRename, this.WhenAnyValue(x => x.CanRename));
        // Cancelling a rename has no guard, so the editor can always be closed.
        CancelRenameCommand = BuildReactiveCommand(CancelRename);
        // Rename is offered only while the editor is open and the unit still allows renaming. If
        // CanRename drops, RefreshAvailability also closes the editor.
        RenameCommand = BuildReactiveCommand(RenameShow, this.WhenAnyValue(
            x => x.IsRenaming, x => x.CanRename, (renaming, can) => renaming && can));
        PlayCommand = BuildReactiveCommand(PlayAsync, this.WhenAnyValue(x => x.CanPlay));
        StopCommand = BuildReactiveCommand(StopAsync, this.WhenAnyValue(x => x.CanStop));
        // Shared guard for the commands that only change drawer state: enabled while nothing runs
        // and nothing records.
        var notRecording = this.WhenAnyValue(
                x => x.IsWorking, x => x.Record.IsRecording, (working, recording) => !working && !recording);
        StartRecordSetupCommand = BuildReactiveCommand(StartRecordSetup, notRecording);
        CancelRecordSetupCommand = BuildReactiveCommand(CancelRecordSetup, notRecording);
        // Replace makes sense only with a stored show; it switches the drawer back to choosing a
        // show while one is stored.
        ReplaceCommand = BuildReactiveCommand(ReplaceShow, this.WhenAnyValue(
            x => x.HasStoredShow, x => x.IsWorking, x => x.Record.IsRecording,
            (stored, working, recording) => stored && !working && !recording));
        KeepCurrentCommand = BuildReactiveCommand(KeepCurrentShow, notRecording);
        DismissResultCommand = BuildReactiveCommand(DismissResult);
        ChangeShowCommand = BuildReactiveCommand(ChangeShow, notRecording);

        // The unit's periodic snapshot already carries playback state; nothing here polls.
        Observable.FromEventPattern(h => unit.Changed += h, h => unit.Changed -= h)
              .ObserveOn(RxApp.MainThreadScheduler)
              .Subscribe(_ => RefreshAvailability())
              .DisposeWith(Disposables);

        // A new state may carry a different stored image, so besides refreshing, this checks
        // whether that image's name must be read. ObserveOn puts both calls on the UI thread,
        // where the bindable properties are set.
        Observable.FromEventPattern(h => unit.StateChanged += h, h => unit.StateChanged -= h)
              .ObserveOn(RxApp.MainThreadScheduler)
              .Subscribe(_ =>
              {
                  RefreshAvailability();
                  RefreshShowKnowledge();
              })
              .DisposeWith(Disposables);

        // One subscription per output, so choosing or unchoosing an output updates CanPlay,
        // CanStop and IsTesting.
        foreach (var output in Outputs)
        {
            output.WhenAnyValue(x => x.IsChosen)
                  .Skip(1)
                  .Subscribe(_ => RefreshAvailability())
                  .DisposeWith(Disposables);
        }

        // When the strings change, every text is rebuilt, including the progress line. The first
        // such pass also turns a transfer that settled before the drawer opened into Result,
        // unless a result already shows, and _finished is cleared either way so this happens once.
        this.WhenAnyValue(x => x.LocalizationStrings)
            .Skip(1)
            .Subscribe(_ =>
            {
                RefreshAvailability();
                UpdateOperationProgress(_activeTransfer?.Progress);
                if (_finished is not null && Result is null)
                    Result = ResultFor(_finished);
                _finished = null;
            })
            .DisposeWith(Disposables);

        // Each change in the device's transfer list may be a transfer this drawer did not start;
        // NotifyTransferStarted decides whether to watch it.
        Observable.FromEventPattern(h => device.Transfers.Changed += h, h => device.Transfers.Changed -= h)
              .ObserveOn(RxApp.MainThreadScheduler)
              .Subscribe(_ => NotifyTransferStarted())
              .DisposeWith(Disposables);

        // A transfer that settled before the drawer opened still reports its result.
        if (device.Transfers.Current is null)
            _finished = device.Transfers.Last;

        // Attaches to a transfer already under way before the first refresh, so the drawer opens
        // in its working state.
        NotifyTransferStarted();
        RefreshAvailability();

        // The unit's stored show's name.
        RefreshShowKnowledge();

        // The recorder is attached last, after every subscription that reacts to it is in place.
        Record.Attach();
    }

    #endregion

    #region Public surface the master panel's button row binds to

    /// <summary>One per output the unit has, carrying its state.</summary>
    public IReadOnlyList<DinPixieV2StandaloneOutputViewModel> Outputs { get; }

    /// <summary>The drawer's recorder.</summary>
    public DinPixieV2RecordViewModel Record { get; }

    #region Commands

    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ChooseFileCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> SaveFileCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> UploadCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ReadBackCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> EraseCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> StartRenameCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> CancelRenameCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> RenameCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> PlayCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> StopCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> StartRecordSetupCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> CancelRecordSetupCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ReplaceCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> KeepCurrentCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ChangeShowCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> DismissResultCommand { get; }

    #endregion

    #endregion

    #region Owner-facing trigger methods

    /// <summary>
    /// Stops the drawer from waiting on any transfer; the unit settles on its own.
    /// </summary>
    public override void Dispose()
    {
        // Cancelling first makes every pending wait on _cts end. RunTransferToResultAsync then
        // returns without marking idle, and NotifyTransferStarted ignores later transfers.
        _cts.Cancel();
        base.Dispose();
    }

    /// <summary>
    /// Hands over the unit's configuration, so the recording's channels match the unit's outputs
    /// and the output rows can name their sources.
    /// </summary>
    public void ApplyDeviceConfig(DinPixieConfigValues config)
    {
        // The stream geometry derived from the configuration values sets the recorder's default
        // channels. The configuration is also kept so ConfigurationValue can label each output
        // row's source.
        ArgumentNullException.ThrowIfNull(config);
        _deviceConfig = config;
        // The recorder's channels come from the schema's stream geometry for these configuration
        // values.
        Record.ApplyDefaultChannels(_schema.StreamGeometry(config.Values));
        RefreshAvailability();
    }

    /// <summary>
    /// Loads the show file <c>path</c>, whose bytes were already read, and stages it. Uploading
    /// is a second step.
    /// </summary>
    public void LoadFile(string path, byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(bytes);
        // Only the file name part is kept as the label. Prepare decides whether the bytes form a
        // usable show or a refusal, and both outcomes are staged.
        PrepareForUpload(Path.GetFileName(path), false,
            DinPixieV2ShowDevice.Prepare(bytes));
    }

    /// <summary>
    /// Takes the recording the record panel has just committed and stages it the same way for upload.
    /// </summary>
    public void LoadRecording(DinPixieV2RecordResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        var prepared = result.Prepared;
        // A committed recording without a prepared show is ignored, and whatever is staged stays.
        if (prepared is null) return;
        PrepareForUpload(result.Name, true, prepared);
    }

    /// <summary>
    /// Stages the show <c>prepared</c> out of a file or a recording for upload, or remembers why
    /// it was refused.
    /// </summary>
    void PrepareForUpload(string name, bool fromRecording, DinPixieV2ShowPreparation prepared)
    {
        // All four staging fields are overwritten together. A refused file therefore replaces a
        // staged show: _pendingShow becomes null while _prepared keeps the refused file's name,
        // which is how RefreshAvailability detects a refusal.
        _prepared = name;
        _preparedFromRecording = fromRecording;
        _pendingShow = prepared.Show;
        _preparedRefusal = prepared.Refusal;

        // The staged image is known up front, so after it uploads the unit's stored show with the
        // same length and CRC32 is named without a header read. This is also the place that
        // records a show's duration.
        if (prepared.Show is { } show)
            KnowShow(show.Image.Length, show.Image.Crc32, show.Header.Name, show.DurationMs);
        else
            UiLogger.LogInfo($"DIN Pixie v2: show {SelectedLabel()} refused ({prepared.Refusal}): {prepared.Detail}");

        // Staging leaves record setup and clears an earlier failure and result. _replacing is ORed
        // so that, once a valid show is stored, staging switches to replace mode and Phase becomes
        // Ready rather than Maintenance, and a replace already chosen is kept.
        _recordSetup = false;
        _uploadFailed = false;
        _replacing |= _unit.State is { HasSnapshot: true, ShowImage.IsValid: true };
        Result = null;
        RefreshAvailability();
    }

    #endregion

    #region Commands

    async Task ChooseFileAsync(CancellationToken cancellationToken)
    {
        // The dialog offers the device's show file extension; a null or empty path means the user
        // cancelled, and nothing is staged.
        string? path = await Services.DialogManager.ShowBrowseFileDialogAsync(
            Loc("SelectShowFileTitle"), _device.EshowSerializer.FileExtension, cancellationToken);
        if (string.IsNullOrEmpty(path)) return;

        // The bytes are read in full here, and LoadFile hands them to Prepare.
        byte[] bytes = await Services.FilesystemProvider.ReadAllBytesAsync(path, cancellationToken);
        LoadFile(path, bytes);
    }

    async Task SaveFileAsync(CancellationToken cancellationToken)
    {
        // Checked again because the command can run after the flag has changed; only a usable
        // staged show can be saved.
        if (!CanSaveFile || _pendingShow is not { } show) return;

        string? path = await Services.DialogManager.ShowSaveFileDialogAsync(
            Loc("SelectShowFileTitle"), _device.EshowSerializer.FileExtension,
            ShowText.FileNameFor(show.Header.Name), cancellationToken);
        if (string.IsNullOrEmpty(path)) return;

        try
        {
            // Only IO and access errors become a failed result with the system message; other
            // exceptions leave the command.
            await Services.FilesystemProvider.WriteAllDataAsync(path, show.Image.Bytes.ToArray(), cancellationToken);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            UiLogger.LogInfo("DIN Pixie v2 Standalone: the show was not saved to " + path + ": " + ex.Message);
            Result = Fail(Loc("DinPixieV2_ShowSaveFailed", ex.Message));
            return;
        }

        // Saving a file does not touch the unit, so the success message names only the chosen
        // file.
        Result = new DinPixieV2SaveResult(Loc("DinPixieV2_ShowSaved", Path.GetFileName(path)),
            DinPixieV2SaveResultSeverity.Success, [], false);
    }

    Task UploadAsync(CancellationToken cancellationToken)
    {
        // Clearing _uploadFailed lets a retry leave the UploadFailed phase. The upload starts
        // synchronously and is wrapped in Task.FromResult to fit the start delegate
        // RunShowTransferAsync expects.
        if (!CanUpload || _pendingShow is not { } show) return Task.CompletedTask;
        _uploadFailed = false;
        return RunShowTransferAsync(_ => Task.FromResult<DinPixieShowTransfer?>(_device.Transfers.Upload(show.Image)), cancellationToken);
    }

    Task ReadBackAsync(CancellationToken cancellationToken) =>
        CanRead
            ? RunShowTransferAsync(ReadToFileAsync, cancellationToken)
            : Task.CompletedTask;

    Task EraseAsync(CancellationToken cancellationToken) =>
        CanErase
            ? RunShowTransferAsync(ConfirmEraseAsync, cancellationToken)
            : Task.CompletedTask;

    /// <summary>Asks where the stored show goes, then reads it into that file; <c>null</c> when nobody chose one.</summary>
    async Task<DinPixieShowTransfer?> ReadToFileAsync(CancellationToken cancellationToken)
    {
        string? path = await Services.DialogManager.ShowSaveFileDialogAsync(
            Loc("SelectShowFileTitle"), _device.EshowSerializer.FileExtension, StoredName() ?? string.Empty, cancellationToken);
        if (string.IsNullOrEmpty(path)) return null;

        var filesystem = Services.FilesystemProvider;
        // The transfer writes the image it reads to the chosen path through this callback, and it
        // keeps the path as its destination for ReadResult's message.
        return _device.Transfers.Read(path, (image, token) => filesystem.WriteAllDataAsync(path, image.ToArray(), token));
    }

    /// <summary>Asks before erasing; <c>null</c> when the user says no.</summary>
    async Task<DinPixieShowTransfer?> ConfirmEraseAsync(CancellationToken cancellationToken)
    {
        bool proceed = await Services.DialogManager.ShowConfirmationAsync(Loc("DinPixieV2_ShowErase"), Loc("DinPixieV2_ShowEraseConfirm"), Services.TimingProvider, cancellationToken);
        // The fill level is captured before the erase changes it, because MinErasingDisplay needs
        // it once the erase has emptied the unit. It is stored even when the user declines, but
        // only an erase reads it.
        _spaceUsedAtErase = SpaceUsedPercent;
        return proceed ? _device.Transfers.Erase() : null;
    }

    /// <summary>Opens the editor on the name the unit holds now, or on nothing when the unit holds none.</summary>
    void StartRename()
    {
        // An unnamed stored show opens the editor empty.
        NameDraft = StoredName() ?? string.Empty;
        IsRenaming = true;
    }

    void CancelRename() => IsRenaming = false;

    Task RenameShow(CancellationToken cancellationToken)
    {
        // The editor closes first, so it closes even when the rename turns out to change nothing.
        string name = ShowText.CleanName(NameDraft);
        IsRenaming = false;

        // A rename with nowhere to write the backup, an empty name or the same name changes nothing.
        if (!CanRename || _backUp is not { } backUp || name.Length == 0 || string.Equals(name, StoredName(), StringComparison.Ordinal))
            return Task.CompletedTask;

        return RunShowTransferAsync(UploadRenamedAsync, cancellationToken);

        // Runs inside RunShowTransferAsync, so IsWorking is already set. Setting _renameTo first
        // makes RefreshAvailability show the new name as StoredTitle and keep the stored-show view
        // instead of the choosing one.
        async Task<DinPixieShowTransfer?> UploadRenamedAsync(CancellationToken token)
        {
            _renameTo = name;
            Result = null;
            RefreshAvailability();

            try
            {
                // A rename rewrites the whole image, so the stored show's bytes come from a
                // backup. The image is decoded within StorageLimit, only the header's Name is
                // replaced, it is prepared again with the same scenes, and the result is uploaded.
                var backup = await backUp(DinPixieBackupRequest.BeforeRename, token);
                DinPixieShow? original = backup.Backup?.Show;
                if (original is null)
                {
                    UiLogger.LogInfo("DIN Pixie v2 Standalone: not renamed, no backup: " + (backup.Failure ?? "the backup holds no show"));
                    return AbandonRename(backup.Failure is { } failure
                        ? Loc("DinPixieV2_ShowRenameNoBackup", failure)
                        : Loc("DinPixieV2_ShowRenameUnreadable"));
                }

                if (DinPixieShowCodec.Decode(original.Bytes, DinPixieShowFormat.Storage, out var decoded, StorageLimit) == DinPixieShowVerdict.Ok
                    && DinPixieV2ShowDevice.Prepare(decoded.Header with { Name = name }, decoded.Scenes) is { Show: { } renamed })
                {
                    // _renamed lets RunTransferToResultAsync recognise this upload by its image
                    // reference and send the outcome to ConcludeRename.
                    _renamed = renamed;
                    return _device.Transfers.Upload(renamed.Image);
                }

                UiLogger.LogInfo("DIN Pixie v2 Standalone: not renamed, the backed-up show did not decode as PSA2.");
                return AbandonRename(Loc("DinPixieV2_ShowRenameUnreadable"));
            }
            catch
            {
                // Clears the rename fields before rethrowing, so the title stops showing the new
                // name. RunShowTransferAsync catches only InvalidOperationException; any other
                // exception passes on after it marks the drawer idle.
                _renameTo = null;
                _renamed = null;
                throw;
            }
        }
    }

    /// <summary>Drops a rename that never reached the unit and says why.</summary>
    DinPixieShowTransfer? AbandonRename(string message)
    {
        // Returning null tells RunShowTransferAsync that nothing was sent, so it marks the drawer
        // idle while the failure set here stays as Result.
        _renameTo = null;
        Result = Fail(message);
        return null;
    }

    /// <summary>
    /// Play and stop act on the chosen outputs, through RunResultAsync rather than the transfer
    /// path, because they carry no progress.
    /// </summary>
    Task PlayAsync(CancellationToken cancellationToken) =>
        RunShowTestAsync(token => _device.PlayAsync(SelectedOutputs(), token), cancellationToken);

    Task StopAsync(CancellationToken cancellationToken) =>
        RunShowTestAsync(token => _device.StopAsync(SelectedOutputs(), token), cancellationToken);

    /// <summary>
    /// Apply makes the change and then recomputes the drawer, so Phase follows at once.
    /// </summary>
    void StartRecordSetup() => Apply(() => _recordSetup = true);

    void CancelRecordSetup() => Apply(() => _recordSetup = false);

    void ReplaceShow() => Apply(() => _replacing = true);

    /// <summary>
    /// The staged show is kept; only replace mode, record setup and a recorded failure are left.
    /// </summary>
    void KeepCurrentShow() => Apply(() =>
    {
        _replacing = false;
        _recordSetup = false;
        _uploadFailed = false;
    });

    void DismissResult() => Result = null;

    /// <summary>
    /// Drops whatever is staged, refused or not, so Phase falls back to ChooseShow, or to
    /// Maintenance when a show is stored and no replace is under way.
    /// </summary>
    void ChangeShow() => Apply(() =>
    {
        _pendingShow = null;
        _prepared = null;
        _preparedFromRecording = false;
        _preparedRefusal = DinPixieV2ShowRefusal.None;
        _uploadFailed = false;
        Result = null;
    });

    #endregion

    #region Private helpers shared by the panel

    /// <summary>Runs a playback command and turns its outcome into the drawer's result.</summary>
    Task RunShowTestAsync(Func<CancellationToken, Task<DinPixieV2ShowTest>> test, CancellationToken cancellationToken) =>
        RunResultAsync(async token =>
        {
            // Result is cleared and the mapped outcome returned. RunResultAsync sets Result only
            // when that value is not null, so a successful play clears an earlier message and a
            // failed one replaces it.
            var result = ResultFor(await test(token));
            Result = null;
            return result;
        }, cancellationToken);

    async Task RunResultAsync(Func<CancellationToken, Task<DinPixieV2SaveResult?>> work, CancellationToken cancellationToken)
    {
        // Returns quietly while another operation or a header read is running.
        if (IsWorking || _readingHeader) return;

        IsWorking = true;
        ProgressText = null;
        ProgressPercent = 0;
        RefreshAvailability();

        try
        {
            // The linked token ends the work when either the command is cancelled or the drawer is
            // disposed.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _cts.Token);

            DinPixieV2SaveResult? result;
            try
            {
                result = await work(linked.Token);
            }
            catch (Exception ex) when (
                ex is InvalidOperationException or DinPixieLinkLostException
                    or DinPixieTimeoutException or IOException)
            {
                UiLogger.LogInfo("DIN Pixie v2 Standalone: " + ex.Message);
                // The listed exceptions all read as a lost unit; any other exception leaves the
                // method after the finally block has reset the drawer.
                result = Fail(Loc("DinPixieV2_ShowDisconnected"));
            }

            if (result is not null)
                Result = result;
        }
        finally
        {
            // Progress is reset and the unit becomes free to this drawer again, so the refresh may
            // also start a header read for a stored show not named yet.
            IsWorking = false;
            ProgressText = null;
            ProgressPercent = 0;
            RefreshAvailability();
            RefreshShowKnowledge();
        }
    }

    /// <summary>
    /// Starts an upload, read or erase, watches it finish, and turns its outcome into the drawer's
    /// result. <paramref name="start"/> returns <c>null</c> when nothing should be sent, for
    /// instance when the user cancels the erase's confirmation.
    /// </summary>
    async Task RunShowTransferAsync(Func<CancellationToken, Task<DinPixieShowTransfer?>> start, CancellationToken cancellationToken)
    {
        if (IsWorking || _readingHeader) return; // One transfer at a time, whatever its button says.

        IsWorking = true;
        ProgressText = null;
        ProgressPercent = 0;
        RefreshAvailability();

        // Stays null when start declines or throws, and in that case the finally block marks the
        // drawer idle.
        DinPixieShowTransfer? transfer = null;
        try
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _cts.Token);
            transfer = await start(linked.Token);
        }
        catch (InvalidOperationException ex)
        {
            UiLogger.LogInfo("DIN Pixie v2 Standalone: " + ex.Message);
            // An InvalidOperationException from starting is reported as the device being busy, not
            // as a lost link.
            Result = Fail(Loc("DinPixieV2_ShowDeviceBusy"));
        }
        finally
        {
            if (transfer is null)
                MarkIdle();
        }

        if (transfer is null) return; // Nothing was sent.

        // From here the watcher owns IsWorking and marks idle in its own finally block.
        await RunTransferToResultAsync(transfer);
    }

    /// <summary>
    /// Picks up a transfer that began somewhere other than this drawer's own buttons, so the drawer
    /// shows its progress and its result.
    /// </summary>
    void NotifyTransferStarted()
    {
        // After Dispose, transfers are no longer picked up.
        if (_cts.IsCancellationRequested) return;
        if (IsWorking) return; // This drawer's own transfer already moves through RunShowTransferAsync.

        var transfer = _device.Transfers.Current;
        // Returns when nothing runs or the transfer is already watched, since Changed may fire
        // more than once for one transfer.
        if (transfer is null || ReferenceEquals(transfer, _activeTransfer)) return;

        // Not awaited, so ObserveFaults logs any exception that would otherwise go unseen.
        ObserveFaults(RunTransferToResultAsync(transfer));
    }

    async Task RunTransferToResultAsync(DinPixieShowTransfer transfer)
    {
        // An erase clears Result, so the message about the old stored show does not linger while
        // the unit empties.
        _activeTransfer = transfer;
        IsWorking = true;
        IsErasing = transfer.Kind == DinPixieShowTransferKind.Erase;
        if (IsErasing) Result = null; // Nothing stated until the erase is proven.
        // Start time for the minimum erase display computed after completion.
        var startedAt = Services.TimingProvider.GetNowUtc();
        ProgressText = null;
        ProgressPercent = 0;
        RefreshAvailability();

        // Progress events come from the transfer and are moved to the UI thread; the using
        // disposes the subscription when the method ends, whichever way it ends.
        using var updates = Observable.FromEventPattern(h => transfer.ProgressChanged += h, h => transfer.ProgressChanged -= h)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => UpdateOperationProgress(transfer.Progress));

        var interrupted = false;
        try
        {
            // The bar starts from the transfer's current progress, which matters for a transfer
            // that was already under way when the drawer picked it up.
            UpdateOperationProgress(transfer.Progress);

            DinPixieShowTransferResult result;
            try
            {
                // WaitAsync stops only this wait when the drawer is disposed; the transfer itself
                // carries on.
                result = await transfer.Completion.WaitAsync(_cts.Token);

                // A quick erase still leaves its message up long enough to be read.
                if (IsErasing && result.Transfer is { Outcome: DinPixieOperationOutcome.Completed })
                {
                    // Time still owed to the erase message. For example, 75% full gives a 4 s
                    // minimum; an erase that finished in 1.5 s keeps the indeterminate erasing
                    // text for another 2.5 s.
                    var remaining = MinErasingDisplay(_spaceUsedAtErase) - (Services.TimingProvider.GetNowUtc() - startedAt);
                    if (remaining > TimeSpan.Zero)
                    {
                        ProgressText = Loc("DinPixieV2_ShowErasing") + " · " + Loc("DinPixieV2_ShowLiveOutputPaused");
                        IsProgressIndeterminate = true;
                        await Services.TimingProvider.DelayAsync(remaining, _cts.Token);
                    }
                }
            }
            catch (OperationCanceledException) when (_cts.IsCancellationRequested)
            {
                // The drawer was closed mid transfer; the unit settles on its own from here.
                interrupted = true;
                return;
            }
            catch (Exception ex) when (
                ex is InvalidOperationException or DinPixieLinkLostException
                    or DinPixieTimeoutException or IOException or OperationCanceledException)
            {
                // A cancellation that did not come from Dispose is reported like a lost unit, as
                // are the listed exceptions.
                UiLogger.LogInfo("DIN Pixie v2 Standalone: " + ex.Message);
                Result = Fail(Loc("DinPixieV2_ShowDisconnected"));
                return;
            }

            // Result is set before the branches below, because ConcludeRename reads it to add its
            // note.
            Result = ResultFor(transfer, result);

            // The rename is recognised by the reference of the image it sent, not by its kind, so
            // an unrelated upload is not taken for it.
            if (_renamed is { } renamed && ReferenceEquals(transfer.Image, renamed.Image))
            {
                ConcludeRename(renamed, result.Transfer?.Outcome == DinPixieOperationOutcome.Completed);
            }
            else if (transfer.Kind == DinPixieShowTransferKind.Upload)
            {
                bool uploaded = result.Transfer?.Outcome == DinPixieOperationOutcome.Completed;
                // Counts as failed only when the upload did not complete, the result is an error
                // and a show is still staged. An Unadoptable warning, or a failure of a transfer
                // started elsewhere with nothing staged, leaves the flag false.
                _uploadFailed = !uploaded && Result!.Severity == DinPixieV2SaveResultSeverity.Error && _pendingShow is not null;
                if (uploaded)
                {
                    // A completed upload empties staging and leaves replace mode, so Phase settles
                    // on Maintenance with the new show stored.
                    _pendingShow = null;
                    _prepared = null;
                    _preparedFromRecording = false;
                    _replacing = false;
                }
            }
        }
        finally
        {
            // Runs on every exit, including the early returns in the catch blocks.
            _activeTransfer = null;
            IsErasing = false;
            // The rename fields are cleared only when this transfer was the rename.
            if (_renamed is { } sentRename && ReferenceEquals(transfer.Image, sentRename.Image))
            {
                _renameTo = null;
                _renamed = null;
            }

            // After Dispose the drawer is not marked idle, so no refresh runs and no new transfer
            // is picked up.
            if (!interrupted)
                MarkIdle();
        }
    }

    /// <summary>
    /// IsWorking goes false before the refreshes so IsUnitFree can be true again.
    /// NotifyTransferStarted runs last to pick up a transfer that began while this drawer was busy,
    /// because it ignored it then.
    /// </summary>
    void MarkIdle()
    {
        ProgressText = null;
        ProgressPercent = 0;
        IsWorking = false;
        RefreshAvailability();
        RefreshShowKnowledge();
        NotifyTransferStarted();
    }

    /// <summary>Logs the failure of a task nobody awaits.</summary>
    void ObserveFaults(Task task) =>
        task.ContinueWith(LogFault, CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

    void LogFault(Task task) => UiLogger.LogException(task.Exception!.GetBaseException());

    /// <summary>
    /// Reads the stored show's header for its name, at most <see cref="MaxHeaderReads"/> times per
    /// show, whenever the unit is free and the show is not known yet.
    /// </summary>
    void RefreshShowKnowledge()
    {
        // Attempts are counted per state object. Each new snapshot resets the counts, so a show
        // whose name could not be read gets another try with the next state.
        var state = _unit.State is { HasSnapshot: true } snapshot ? snapshot : null;
        if (!ReferenceEquals(state, _headerReadState))
        {
            _headerReadState = state;
            _headerReads.Clear();
        }

        // No header is read for an unsupported or busy unit, or for a stored image that is not
        // valid.
        if (state is null || !IsUnitFree(state) || !state.ShowImage.IsValid) return;

        var key = (state.ShowImage.Length, state.ShowImage.Crc32);
        int reads = _headerReads.GetValueOrDefault(key);
        // With MaxHeaderReads at 2, attempts are made when the count is 0 and 1, then stop until
        // the state object changes or the show becomes known.
        if (_knownShows.ContainsKey(key) || reads >= MaxHeaderReads) return;

        // The count rises before the read starts, so a read that fails or throws still uses up an
        // attempt.
        _headerReads[key] = reads + 1;
        ObserveFaults(ReadStoredNameAsync(key));
    }

    async Task ReadStoredNameAsync((uint Length, uint Crc32) key)
    {
        // Set before any await, so the refresh that follows disables the actions while the read
        // runs.
        _readingHeader = true;
        RefreshAvailability();

        try
        {
            // Reads the first HeaderLength bytes from offset 0 without progress reporting; _cts
            // ends the read on Dispose.
            var read = await _device.ReadAsync(0, HeaderLength, (IProgress<DinPixieShowProgress>?)null, _cts.Token);
            if (read.Outcome != DinPixieOperationOutcome.Completed)
            {
                UiLogger.LogInfo($"DIN Pixie v2 Standalone: the stored show's header was not read (status 0x{read.Status:X2}): {read.Detail}");
                return;
            }

            // A completed read marks this key done even when the header does not decode, so an
            // invalid header is not read again for this state.
            _headerReads[key] = MaxHeaderReads;
            if (DinPixieShowCodec.DecodeHeader(read.Image.Span, DinPixieShowFormat.Storage, out var header) == DinPixieShowVerdict.Ok)
                KnowShow(key.Length, key.Crc32, header.Name);
            else
                UiLogger.LogInfo("DIN Pixie v2 Standalone: the stored show's header is not valid; it stays unnamed.");
        }
        catch (Exception ex) when (
            ex is OperationCanceledException or InvalidOperationException or DinPixieLinkLostException
                or DinPixieTimeoutException or IOException)
        {
            // Failures are only logged; the count was already raised, so at most MaxHeaderReads
            // attempts happen per key and state.
            UiLogger.LogInfo("DIN Pixie v2 Standalone: the stored show's header was not read: " + ex.Message);
        }
        finally
        {
            _readingHeader = false;
            RefreshAvailability();
        }
    }

    /// <summary>The result of a settled transfer.</summary>
    DinPixieV2SaveResult ResultFor(DinPixieShowTransfer transfer) =>
        transfer.Completion.IsCompletedSuccessfully
            ? ResultFor(transfer, transfer.Completion.Result)
            : Fail(Loc("DinPixieV2_ShowDisconnected"));

    /// <summary>
    /// Each kind needs its own part of the result: an upload needs the transfer outcome and the
    /// image, a read its read result, and an erase its transfer outcome. When that part is missing,
    /// an InvalidOperationException is thrown.
    /// </summary>
    DinPixieV2SaveResult ResultFor(DinPixieShowTransfer transfer, DinPixieShowTransferResult result) =>
        transfer.Kind switch
        {
            DinPixieShowTransferKind.Upload when result.Transfer is { } upload && transfer.Image is { } image =>
                UploadResult(upload, image),
            DinPixieShowTransferKind.Read when result.Read is { } read =>
                ReadResult(read, transfer.Destination!),
            DinPixieShowTransferKind.Erase when result.Transfer is { } erase =>
                erase.Outcome == DinPixieOperationOutcome.Completed
                    ? new DinPixieV2SaveResult(Loc("DinPixieV2_ShowErased"), DinPixieV2SaveResultSeverity.Success, [], false)
                    : Fail(Loc("DinPixieV2_ShowEraseFailed", StatusLabel(erase.Status))),
            _ => throw new InvalidOperationException($"A show {transfer.Kind} ended without its result.")
        };

    DinPixieV2SaveResult ReadResult(DinPixieShowReadResult read, string destination)
    {
        // A read that did not complete reports the status byte through StatusLabel.
        if (read.Outcome != DinPixieOperationOutcome.Completed)
            return Fail(Loc("DinPixieV2_ShowReadFailed", StatusLabel(read.Status)));

        // The show just read names the unit's stored show.
        DinPixieShowImageState? now = _unit.State?.ShowImage;
        // The name is filed under the unit's current image key, not under the bytes just read, and
        // only when that image is valid and the header decodes.
        if (now is { IsValid: true } && DinPixieShowCodec.DecodeHeader(read.Image.Span, DinPixieShowFormat.Storage, out var header) == DinPixieShowVerdict.Ok)
            KnowShow(now.Length, now.Crc32, header.Name);

        return new DinPixieV2SaveResult(Loc("DinPixieV2_ShowReadDone", Path.GetFileName(destination)), DinPixieV2SaveResultSeverity.Success, [], false);
    }

    DinPixieV2SaveResult UploadResult(DinPixieShowResult upload, DinPixieShowImage image)
    {
        string message;
        if (upload.Outcome == DinPixieOperationOutcome.Completed)
        {
            // The full image is decoded only to learn its header name, so the unit's stored show
            // is named after a completed upload.
            if (DinPixieShowCodec.Decode(image.Bytes, DinPixieShowFormat.Storage, out var sent, StorageLimit) == DinPixieShowVerdict.Ok)
                KnowShow(image.Length, image.Crc32, sent.Header.Name);

            // Verified and Unchanged uploads are reported with NoChange severity through Saved;
            // any other completed mode is a success.
            return upload.Mode switch
            {
                DinPixieShowUploadMode.Verified => Saved(Loc("DinPixieV2_ShowVerifiedOnly")),
                DinPixieShowUploadMode.Unchanged => Saved(Loc("DinPixieV2_ShowUnchanged")),
                _ => new DinPixieV2SaveResult(Loc("DinPixieV2_ShowUploaded"), DinPixieV2SaveResultSeverity.Success, [], false)
            };
        }

        // Unadoptable is a warning, not an error, so it does not put the drawer into UploadFailed.
        if (upload.Outcome == DinPixieOperationOutcome.Unadoptable)
            return new DinPixieV2SaveResult(Loc("DinPixieV2_ShowUploadUnconfirmed"),
                DinPixieV2SaveResultSeverity.Warning, [], false);

        // A firmware refusal wins over the status byte. A busy status is worded as the stored-show
        // check when the unit is scanning, and a no-answer status depends on how the upload
        // settled.
        message = upload.Refusal == DinPixieShowUploadRefusal.Firmware
            ? Loc("DinPixieV2_ShowNeedsFirmware")
            : upload.Status switch
            {
                StatusBusy => Loc(IsCheckingStoredShow ? "DinPixieV2_CheckingStoredShow" : "DinPixieV2_ShowUploadBusy"),
                StatusVerifyFailed => Loc("DinPixieV2_ShowVerifyFailed"),
                StatusInvalid => Loc("DinPixieV2_ShowInvalidOnDevice"),
                StatusNoAnswer when upload.SettledBy == DinPixieSettleRule.DeviceRestarted =>
                    Loc("DinPixieV2_ShowRestarted"),
                StatusNoAnswer when upload.SettledBy == DinPixieSettleRule.ProvedByStorageWritten =>
                    Loc("DinPixieV2_ShowNotConfirmed"),
                _ => Loc("DinPixieV2_ShowUploadFailed", StatusLabel(upload.Status))
            };

        var state = _unit.State;
        // If the unit reports an empty image after the failed upload, the result carries an extra
        // line saying so.
        IReadOnlyList<DinPixieV2SaveResultLine> lines = state is { HasSnapshot: true } && state.ShowImage.Status == StatusEmpty
            ? new[] { new DinPixieV2SaveResultLine(DinPixieV2SaveResultLineKind.Adjusted, Loc("DinPixieV2_ShowNowEmpty")) }
            : Array.Empty<DinPixieV2SaveResultLine>();

        return new DinPixieV2SaveResult(message, DinPixieV2SaveResultSeverity.Error, lines, false);
    }

    /// <summary>
    /// How a rename that travelled came out. A failed one keeps the renamed show staged, so it
    /// can be uploaded again.
    /// </summary>
    void ConcludeRename(DinPixieV2Show renamed, bool saved)
    {
        if (saved)
        {
            // A completed rename replaces the upload's message with one naming the new name.
            Result = new DinPixieV2SaveResult(
                Loc("DinPixieV2_ShowRenamed", renamed.Header.Name),
                DinPixieV2SaveResultSeverity.Success, [], false);
            return;
        }

        // A failed rename keeps the upload's result and appends the backup note. Only an error
        // result stages the renamed show with _uploadFailed set, so the UploadFailed phase offers
        // to send it again; a warning stages nothing.
        var current = Result;
        if (current is null) return;

        Result = current with
        {
            Lines = current.Lines.Append(new DinPixieV2SaveResultLine(
                DinPixieV2SaveResultLineKind.Adjusted, Loc("DinPixieV2_ShowRenameBackupNote"))).ToList()
        };

        if (current.Severity != DinPixieV2SaveResultSeverity.Error) return;

        _pendingShow = renamed;
        _prepared = renamed.Header.Name;
        _preparedFromRecording = false;
        _preparedRefusal = DinPixieV2ShowRefusal.None;
        _uploadFailed = true;
    }

    /// <summary>The result of a settled playback command, or <c>null</c> when it succeeded.</summary>
    DinPixieV2SaveResult? ResultFor(DinPixieV2ShowTest test)
    {
        // Every outcome other than Completed is logged with its detail before it is mapped.
        if (test.Outcome != DinPixieV2ShowTestOutcome.Completed)
            UiLogger.LogInfo($"DIN Pixie v2 Standalone: {test.Outcome} ({test.Detail})");

        // Completed maps to null, which RunShowTestAsync uses to clear Result; outcomes not listed
        // read as a lost unit.
        return test.Outcome switch
        {
            DinPixieV2ShowTestOutcome.Completed => null,
            DinPixieV2ShowTestOutcome.DeviceBusy => Fail(Loc(IsCheckingStoredShow ? "DinPixieV2_CheckingStoredShow" : "DinPixieV2_ShowTestBusy")),
            DinPixieV2ShowTestOutcome.NoShow => Fail(Loc("DinPixieV2_ShowTestNoShow")),
            DinPixieV2ShowTestOutcome.FirmwareUnsupported => Fail(Loc("DinPixieV2_ShowTestNeedsFirmware")),
            DinPixieV2ShowTestOutcome.CommandFailed => Fail(Loc("DinPixieV2_ShowChangeFailed", StatusLabel(test.Status))),
            _ => Fail(Loc("DinPixieV2_ShowDisconnected"))
        };
    }

    /// <summary>
    /// NoChange severity marks an upload that left the stored show as it was.
    /// </summary>
    static DinPixieV2SaveResult Saved(string message) =>
        new(message, DinPixieV2SaveResultSeverity.NoChange, [], false);

    static DinPixieV2SaveResult Fail(string message) =>
        new(message, DinPixieV2SaveResultSeverity.Error, [], false);

    /// <summary>
    /// Status bytes without their own text are shown in two-digit hex inside the generic message.
    /// </summary>
    string StatusLabel(byte status) => status switch
    {
        StatusFlashError => Loc("DinPixieV2_StatusFlashError"),
        StatusOperationTimeout => Loc("DinPixieV2_StatusOpTimeout"),
        StatusNoAnswer => Loc("DinPixieV2_ShowNoAnswer"),
        _ => Loc("DinPixieV2_StatusOther", $"0x{status:X2}")
    };

    /// <summary>
    /// Shows what the unit is doing, over the progress bar, together with the note that live
    /// output is paused meanwhile.
    /// </summary>
    void UpdateOperationProgress(DinPixieShowProgress? progress)
    {
        // Returns while nothing runs; the localization refresh calls this regardless.
        if (!IsWorking) return;

        string paused = Loc("DinPixieV2_ShowLiveOutputPaused");
        // Before any progress arrives the bar is indeterminate. The paused note appears only for a
        // transfer, so play and stop commands show no text.
        if (progress is not { } p)
        {
            if (_activeTransfer is not null)
                ProgressText = paused;

            IsProgressIndeterminate = true;
            return;
        }

        // Erasing is the only indeterminate phase.
        IsProgressIndeterminate = p.Phase == PhaseErasing;
        (string label, double percent) = p.Phase switch
        {
            PhaseErasing => (Loc("DinPixieV2_ShowErasing"), 0.0),
            PhaseWriting => (Loc("DinPixieV2_ShowWriting", FileKiB(p.Done), FileKiB(p.Total)), Percent(p)),
            PhaseVerifying => (Loc("DinPixieV2_ShowVerifying"), 100.0),
            _ => (Loc("DinPixieV2_ShowReading", FileKiB(p.Done), FileKiB(p.Total)), Percent(p))
        };

        // The percent and the text change together, the text always carrying the paused note after
        // a middle dot.
        ProgressPercent = percent;
        ProgressText = $"{label} · {paused}";
    }

    /// <summary>
    /// For example, 512 done of 2048 gives 25, a zero total gives 0 rather than dividing by zero,
    /// and the result is capped at 100.
    /// </summary>
    static double Percent(DinPixieShowProgress progress) =>
        progress.Total == 0 ? 0 : Math.Min(100, 100.0 * progress.Done / progress.Total);

    /// <summary>A byte count in KiB, as "0.#" text.</summary>
    static string FileKiB(uint bytes) => (bytes / BytesPerKiB).ToString("0.#", CultureInfo.CurrentCulture);

    /// <summary>
    /// The size text builds on FileKiB, so it follows the current culture's number format.
    /// </summary>
    string FileText(uint bytes) => Loc("DinPixieV2_ShowSize", FileKiB(bytes));

    /// <summary>
    /// Whether the drawer may talk to the unit about <paramref name="state"/>'s stored show: a
    /// supported unit, nothing of the drawer's own under way, no scan and no operation running.
    /// </summary>
    bool IsUnitFree(DinPixieDeviceState state) =>
        _unit.Snapshot.Kind == DinPixieUnitKind.DpS3
        && !IsWorking && !_readingHeader
        && !state.ShowImage.IsScanning
        && state.OpRunning.OpId == 0;

    /// <summary>Whether the unit is still checking its stored show.</summary>
    bool IsCheckingStoredShow => _unit.State is { HasSnapshot: true, ShowImage.IsScanning: true };

    /// <summary>
    /// Outputs are passed by their byte index.
    /// </summary>
    IReadOnlyCollection<byte> SelectedOutputs() => Outputs.Where(x => x.IsChosen).Select(x => x.Output).ToArray();

    /// <summary>Keeps a stored show's name this drawer has confirmed; a blank name is ignored.</summary>
    void KnowShow(uint length, uint crc32, string? name, uint? durationMs = null)
    {
        // A blank name is ignored, so an unnamed show never overwrites a name already known.
        if (string.IsNullOrWhiteSpace(name)) return;
        // When no duration is given, the entry's earlier duration is kept; an absent entry gives
        // the default with a null duration. So a header read after staging keeps the duration
        // learned while staging.
        _knownShows[(length, crc32)] = new(name, durationMs ?? _knownShows.GetValueOrDefault((length, crc32)).DurationMs);
    }

    /// <summary>The staged file's name, or the recording's label, or <c>null</c> when nothing is staged.</summary>
    string? SelectedLabel() =>
        _prepared is null ? null
        : !_preparedFromRecording ? _prepared
        : Loc("DinPixieV2_ShowRecordedFile", _prepared);

    /// <summary>
    /// Null when the stored show is not known, or when no valid show is stored.
    /// </summary>
    string? StoredName() => CurrentKnownShow() is { } known ? known.Name : null;

    uint? KnownDuration() => CurrentKnownShow() is { } known ? known.DurationMs : null;

    /// <summary>What this drawer knows about the unit's stored show, or <c>null</c>.</summary>
    KnownShow? CurrentKnownShow()
    {
        var state = _unit.State;
        // Looks the stored image's length and CRC32 up in _knownShows; a snapshot without a valid
        // image gives null.
        return state is { HasSnapshot: true, ShowImage.IsValid: true } && _knownShows.TryGetValue((state.ShowImage.Length, state.ShowImage.Crc32), out var known)
            ? known
            : null;
    }

    /// <summary>Recomputes every button, row and text the drawer shows from the unit's state.</summary>
    void RefreshAvailability()
    {
        // A state without a snapshot counts as no state, so everything below treats the unit as
        // unknown.
        var state = _unit.State is { HasSnapshot: true } snapshot ? snapshot : null;
        bool supported = state is not null && _unit.Snapshot.Kind == DinPixieUnitKind.DpS3;
        bool checking = state?.ShowImage.IsScanning ?? false;
        bool opRunning = state is not null && state.OpRunning.OpId != 0;
        bool free = state is not null && IsUnitFree(state);
        bool recording = Record.IsRecording;
        bool canAct = free && !recording;
        bool hasShow = state?.ShowImage.IsValid ?? false;
        bool anyChosen = Outputs.Any(x => x.IsChosen);

        // Every action that talks to the unit needs the unit to be free and nothing to be
        // recording.
        CanUpload = canAct && _pendingShow is not null;
        CanRead = canAct && hasShow;
        CanErase = canAct && hasShow;
        CanRename = canAct && hasShow && _backUp is not null;
        // Closes the editor once renaming stops being possible, for example when another operation
        // starts.
        if (IsRenaming && !CanRename)
            IsRenaming = false;
        bool renaming = _renameTo is not null;
        HasStoredShow = hasShow;
        CanPlay = canAct && hasShow && anyChosen;
        CanStop = canAct && anyChosen;
        CanSaveFile = _pendingShow is not null && !recording && !IsWorking;
        // TestOutputs is a bit mask of outputs under the unit's test, using the same bit numbering
        // as Outputs.
        byte testOutputs = state is not null ? state.TestOutputs : (byte)0;

        foreach (var output in Outputs)
        {
            // Titles count outputs from 1 while bits count from 0.
            output.Title = Loc("DinPixieV2_OutputTitle", output.Output + 1);
            // An output counts as playing when the unit's show is playing and its bit is set in
            // the show's output mask.
            output.IsPlaying = state is not null && state.Show.Playing && (state.Show.Outputs & (1 << output.Output)) != 0;
            (string? source, bool fromShow) = ConfigurationValue(output.Output);
            output.PlaysShow = fromShow;
            output.Refresh();
            // When the configuration names a source, the row label pairs the title with it.
            output.RowLabel = source is null ? output.Title : Loc("DinPixieV2_Steps_Summary", output.Title, source);
        }

        // For example, choosing outputs 0 and 2 gives mask 5; IsTesting is true when any of those
        // bits is also set in TestOutputs.
        int chosenMask = Outputs.Where(x => x.IsChosen).Aggregate(0, (mask, output) => mask | 1 << output.Output);
        IsTesting = (testOutputs & chosenMask) != 0;

        // Outputs playing something other than the show, and not by the drawer's own test.
        var ownPlay = Outputs
            .Where(x => x.IsPlaying && !x.PlaysShow && (testOutputs & 1 << x.Output) == 0)
            .Select(x => x.Output + 1)
            .ToList();
        // One output is named by its title; two or more are given as a pair of the first and last,
        // so outputs 2, 3 and 5 read as 2 and 5.
        OwnPlayNote = ownPlay.Count == 0
            ? null
            : Loc("DinPixieV2_Steps_OwnPlay", ownPlay.Count == 1
                ? Loc("DinPixieV2_OutputTitle", ownPlay[0])
                : Loc("DinPixieV2_Steps_OutputPair", ownPlay[0], ownPlay[^1]));

        // The first match wins: an unsupported unit, then a scan, then an operation this drawer
        // did not start.
        BlockedMessage = !supported ? Loc("DinPixieV2_ShowUnavailable")
            : checking ? Loc("DinPixieV2_CheckingStoredShow")
            : opRunning && !IsWorking && !_readingHeader ? Loc("DinPixieV2_ShowDeviceBusy")
            : null;

        // Without a state there is no line; a scan wins over the stored show's name and size.
        ShowOnUnit = state is null ? null
            : checking ? Loc("DinPixieV2_CheckingStoredShow")
            : hasShow ? Loc("DinPixieV2_ShowOnUnit", StoredName() ?? Loc("DinPixieV2_ShowUnnamed"), FileText(state.ShowImage.Length))
            : Loc("DinPixieV2_ShowNone");

        string? label = SelectedLabel();
        // The staged file matches the stored show when both length and CRC32 agree; without a
        // stored show, a staged show or a label, there is no line.
        ShowMatch = hasShow && _pendingShow is { } pending && label is not null
            ? Loc(pending.Image.Length == state!.ShowImage.Length && pending.Image.Crc32 == state.ShowImage.Crc32
                ? "DinPixieV2_ShowMatchesFile"
                : "DinPixieV2_ShowDiffersFromFile", label)
            : null;
        FileName = label;

        FileSummary = _pendingShow is { } show
            ? Loc("DinPixieV2_ShowFileSummary",
                string.IsNullOrWhiteSpace(show.Header.Name) ? Loc("DinPixieV2_ShowUnnamed") : show.Header.Name,
                (show.DurationMs / 1000d).ToString("0.0", CultureInfo.CurrentCulture),
                FileText(show.Image.Length))
            : null;

        // A name without a show means the staged file was refused.
        bool refused = _prepared is not null && _pendingShow is null;
        FileRefusal = refused
            ? Loc(_preparedRefusal switch
            {
                DinPixieV2ShowRefusal.OldFormat => "DinPixieV2_ShowRefusedOldFormat",
                DinPixieV2ShowRefusal.TooLong => "DinPixieV2_ShowRefusedTooLong",
                DinPixieV2ShowRefusal.TooLarge => "DinPixieV2_ShowRefusedTooLarge",
                _ => "DinPixieV2_ShowRefusedInvalid"
            })
            : null;
        // Warns that an upload would overwrite the stored show.
        UploadWarning = _pendingShow is not null && hasShow ? Loc("DinPixieV2_ShowUploadWarning") : null;

        // Reads as (no stored show and no erase or rename under way) or replacing. So replace mode
        // puts the drawer on the choosing path even with a show stored.
        bool choosing = !hasShow && !IsErasing && !renaming || _replacing;
        bool uploading = _activeTransfer?.Kind == DinPixieShowTransferKind.Upload;
        // The first match wins. Recording beats everything, an unavailable unit beats an upload,
        // and a rename's upload stays in Maintenance rather than Uploading.
        Phase = recording ? DinPixieV2StandalonePhase.Recording
            : !supported || checking ? DinPixieV2StandalonePhase.Unavailable
            : uploading && !renaming ? DinPixieV2StandalonePhase.Uploading
            : _uploadFailed ? DinPixieV2StandalonePhase.UploadFailed
            : choosing && _prepared is not null ? DinPixieV2StandalonePhase.Ready
            : choosing && _recordSetup ? DinPixieV2StandalonePhase.RecordSetup
            : choosing ? DinPixieV2StandalonePhase.ChooseShow
            : DinPixieV2StandalonePhase.Maintenance;

        // Every phase except Unavailable and Maintenance shows the checklist.
        IsChecklist = Phase is not (DinPixieV2StandalonePhase.Unavailable or DinPixieV2StandalonePhase.Maintenance);
        IsUploadBadged = Phase == DinPixieV2StandalonePhase.Ready && _pendingShow is not null
                         || Phase == DinPixieV2StandalonePhase.Uploading;

        // During a rename the title shows the new name ahead of the stored one.
        StoredTitle = renaming ? _renameTo
            : hasShow ? StoredName() ?? Loc("DinPixieV2_ShowUnnamed")
            : null;

        if (hasShow || renaming)
        {
            // During a rename the duration comes from the renamed show, which may not be known
            // yet.
            uint? duration = _renamed is { } renamedShow ? renamedShow.DurationMs : KnownDuration();
            StoredSubtitle = duration is { } ms
                ? Loc("DinPixieV2_Steps_StoredFor", ShowText.FormatDuration(ms))
                : Loc("DinPixieV2_Steps_Stored");
        }
        else
        {
            StoredSubtitle = null;
        }

        // Stored length over StorageLimit, capped at 100; an image of half the limit reads 50%.
        SpaceUsedPercent = hasShow ? Math.Min(100d, 100d * state!.ShowImage.Length / StorageLimit) : 0;
        SpaceUsedText = hasShow ? SpaceUsedPercent.ToString("0", CultureInfo.CurrentCulture) + "%" : null;

        LoadedSummary = _pendingShow is { } loaded
            ? Loc("DinPixieV2_Steps_Summary",
                string.IsNullOrWhiteSpace(loaded.Header.Name) ? Loc("DinPixieV2_ShowUnnamed") : loaded.Header.Name,
                ShowText.FormatDuration(loaded.DurationMs))
            : null;

        StepsHeading = Loc(hasShow ? "DinPixieV2_Steps_ReplaceShow" : "DinPixieV2_Steps_AddShow");
        // The loaded step is reached in Ready, Uploading or UploadFailed; a refused file marks
        // step one Failed and leaves step two Pending.
        bool loadedStep = Phase is DinPixieV2StandalonePhase.Ready or DinPixieV2StandalonePhase.Uploading or DinPixieV2StandalonePhase.UploadFailed;
        StepsProgress = Loc("DinPixieV2_Steps_Done", loadedStep && !refused ? 1 : 0);
        Step1State = !loadedStep ? RalbenorStepState.Current : refused ? RalbenorStepState.Failed : RalbenorStepState.Done;
        Step2State = loadedStep && !refused ? RalbenorStepState.Current : RalbenorStepState.Pending;
        Step1Detail = FileRefusal ?? (_preparedFromRecording ? Record.EndNotice : null);

        // Falls back to the name in the image being sent, for an upload started elsewhere with
        // nothing staged.
        SendingTitle = _activeTransfer is { Kind: DinPixieShowTransferKind.Upload } sending
            ? LoadedSummary ?? ShowName(sending.Image) ?? Loc("DinPixieV2_ShowUnnamed")
            : null;

        string? pendingName = _pendingShow is { } named && !string.IsNullOrWhiteSpace(named.Header.Name) ? named.Header.Name : null;
        // A refused file is titled by its file name; otherwise the staged show's name, then the
        // name in the image being sent, then the unnamed text.
        ShowCardTitle = refused
            ? FileName
            : pendingName
              ?? (_activeTransfer is { Kind: DinPixieShowTransferKind.Upload } active ? ShowName(active.Image) : null)
              ?? Loc("DinPixieV2_ShowUnnamed");

        string? pendingDuration = _pendingShow is { } timed ? ShowText.FormatDuration(timed.DurationMs) : null;
        // A refusal wins. In Ready the duration is worded as ready to play for it; otherwise it is
        // shown bare, or not at all when nothing is staged.
        ShowCardSubtitle = FileRefusal
            ?? (Phase == DinPixieV2StandalonePhase.Ready && pendingDuration != null
                ? Loc("DinPixieV2_Steps_ReadyFor", pendingDuration)
                : pendingDuration);
    }

    /// <summary>The name in a show image's header, or <c>null</c> when it has none.</summary>
    static string? ShowName(DinPixieShowImage? image)
    {
        // Null when there is no image, the header does not decode, or its name is blank.
        if (image is not null
            && DinPixieShowCodec.DecodeHeader(image.Bytes.Span, DinPixieShowFormat.Storage, out var header) == DinPixieShowVerdict.Ok
            && !string.IsNullOrWhiteSpace(header.Name))
            return header.Name;

        return null;
    }

    /// <summary>
    /// Every state change made through Apply is followed by a full refresh.
    /// </summary>
    void Apply(Action change)
    {
        change();
        RefreshAvailability();
    }

    /// <summary>What the output's primary source is set to, and whether that source is the stored show.</summary>
    (string? Name, bool PlaysShow) ConfigurationValue(byte output)
    {
        // Without a configuration the row has no source and is not counted as playing the show.
        if (_deviceConfig is not { } config) return (null, false);

        var setting = _schema.Settings.FirstOrDefault(x => x.Key == "source.primary");
        // Null when the schema lacks the primary-source setting or the configuration holds no
        // value for this output.
        if (setting is null || !config.Values.TryGetValue(new DinPixieConfigKey(setting.Id, output), out var value))
            return (null, false);

        var item = _schema.Lists.TryGetValue(setting.List, out var items)
            ? items.FirstOrDefault(x => x.Value == value)
            : null;
        // The list item's name is preferred; otherwise the raw value is printed. Only the item
        // keyed as the show source sets PlaysShow.
        return (item?.Name ?? value.ToString(CultureInfo.CurrentCulture), item?.Key == "source.show");
    }

    /// <summary>
    /// A missing or empty string falls back to the key itself, so a lost entry still shows
    /// something.
    /// </summary>
    string Loc(string key) =>
        LocalizationStrings is { } strings && strings.TryGetValue(key, out var text) && !string.IsNullOrEmpty(text)
            ? text
            : key;

    /// <summary>
    /// The template comes from Loc and is formatted with the current culture, so a missing template
    /// is the key itself.
    /// </summary>
    string Loc(string key, params object?[] args) =>
        string.Format(CultureInfo.CurrentCulture, Loc(key), args);

    #endregion Private helpers shared by the panel

    #region Bindable state

    /// <summary>Whether the name editor is open.</summary>
    [Reactive] bool _isRenaming;

    /// <summary>What the name editor holds while it is open; the stored name stays until it applies.</summary>
    [Reactive] string _nameDraft;

    /// <summary>Whether Edit is on offer.</summary>
    [Reactive] bool _canRename;

    /// <summary>The name the unit holds and the show's size.</summary>
    [Reactive] string? _showOnUnit;

    /// <summary>Whether the staged file and the unit hold the same show.</summary>
    [Reactive] string? _showMatch;

    /// <summary>
    /// The staged show's label, its name with duration and size, and the reason it was refused when
    /// it was.
    /// </summary>
    [Reactive] string? _fileName;
    [Reactive] string? _fileSummary;
    [Reactive] string? _fileRefusal;

    [Reactive] string? _uploadWarning;

    /// <summary>
    /// Why the unit cannot be used right now, or null.
    /// </summary>
    [Reactive] string? _blockedMessage;
    /// <summary>
    /// Set by RunResultAsync, RunShowTransferAsync and RunTransferToResultAsync, and cleared when
    /// the drawer becomes idle; no other operation starts while it is set.
    /// </summary>
    [Reactive] bool _isWorking;
    [Reactive] bool _isErasing;
    [Reactive] string? _progressText;
    [Reactive] double _progressPercent;
    [Reactive] bool _isProgressIndeterminate;
    /// <summary>
    /// The outcome the view shows; DismissResult clears it, and so do staging and a new erase.
    /// </summary>
    [Reactive] DinPixieV2SaveResult? _result;

    /// <summary>
    /// Availability flags RefreshAvailability recomputes; the commands' guards watch them.
    /// </summary>
    [Reactive] bool _canUpload;
    [Reactive] bool _canRead;
    [Reactive] bool _canErase;
    [Reactive] bool _hasStoredShow;
    [Reactive] bool _canPlay;
    [Reactive] bool _canStop;
    [Reactive] bool _canSaveFile;

    /// <summary>Which mode the drawer is in right now.</summary>
    [Reactive] DinPixieV2StandalonePhase _phase;

    /// <summary>Whether <see cref="Phase"/> shows the checklist rather than the unavailable or maintenance view.</summary>
    [Reactive] bool _isChecklist;

    /// <summary>Whether the upload badge shows: a staged show ready to go, or one being sent.</summary>
    [Reactive] bool _isUploadBadged;

    /// <summary>What the unit's stored show is called.</summary>
    [Reactive] string? _storedTitle;

    /// <summary>
    /// Whether the stored show's duration is known, and the duration when it is.
    /// </summary>
    [Reactive] string? _storedSubtitle;

    /// <summary>How full the unit's show storage is, in percent.</summary>
    [Reactive] double _spaceUsedPercent;

    /// <summary>
    /// The whole-number percent with its sign, or null without a stored show.
    /// </summary>
    [Reactive] string? _spaceUsedText;

    /// <summary>The staged show's name and duration.</summary>
    [Reactive] string? _loadedSummary;

    /// <summary>
    /// Checklist texts and step states, all recomputed by RefreshAvailability.
    /// </summary>
    [Reactive] string? _stepsHeading;
    [Reactive] string? _stepsProgress;
    [Reactive] RalbenorStepState _step1State;
    [Reactive] RalbenorStepState _step2State;
    [Reactive] string? _step1Detail;

    /// <summary>The show being uploaded right now.</summary>
    [Reactive] string? _sendingTitle;

    /// <summary>Whether a chosen output is among the unit's test outputs.</summary>
    [Reactive] bool _isTesting;

    /// <summary>Which outputs play something other than the stored show.</summary>
    [Reactive] string? _ownPlayNote;

    /// <summary>
    /// The show card's name and its duration or refusal text.
    /// </summary>
    [Reactive] string? _showCardTitle;

    [Reactive] string? _showCardSubtitle;

    #endregion

    /// <summary>A stored show's name and, when known, its length.</summary>
    private readonly record struct KnownShow(string Name, uint? DurationMs);
}
