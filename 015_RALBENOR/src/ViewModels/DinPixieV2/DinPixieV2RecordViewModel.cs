/*
 * Lets the operator set up a DIN Pixie v2 show recording, starts it through the recordings
 * service, and turns the running recording's progress and final outcome into localized text. The
 * constructor builds the source list and seeds defaults from app settings. It then wires
 * WhenAnyValue subscriptions that keep universe ranges, trigger limits and summary texts in step
 * with the form. The service's Changed event for this key drives Observe. Observe adopts a newly
 * current recording, loading its settings and following its own Changed event, and hands a
 * finished one to Finish, which publishes the result on Recorded. The _seeding, _loaded and
 * _foldingTakenName flags keep the view model's own assignments from counting as operator edits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using global::RALBENOR.Data.Models.Devices;
using RALBENOR.DependencyInjection;
using RALBENOR.Output.ProManaged.DinPixie.V2;
using RALBENOR.Output.Network;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.ViewModels.DinPixieV2;

/// <summary>
/// Sets up, starts and follows a DIN Pixie v2 show recording.
/// </summary>
public sealed partial class DinPixieV2RecordViewModel : RalbenorBaseViewModel
{
    /// <summary>
    /// Upper bound for network sources only; Max caps an Ralbenor source at 32.
    /// </summary>
    public const int MaxUniverse = 32767;
    public const int MaxChannels = 2048;
    private const int MaximumLoopCount = 100;
    /// <summary>
    /// A loop count of 0xFFFF stands for endless playback; LoadSettings compares against it to
    /// restore LoopForever.
    /// </summary>
    private const ushort PlayForever = 0xFFFF;

    private readonly IDinPixieShowRecordings _recordings;
    private readonly string _key;
    /// <summary>
    /// Holds the subscription to the adopted recording's Changed event; assigning a new one
    /// disposes the previous one.
    /// </summary>
    private readonly SerialDisposable _subscription = new();
    private readonly Subject<DinPixieV2RecordResult> _recorded = new();

    /// <summary>
    /// _observed is the recording being tracked; _finished keeps the last outcome so RefreshTexts
    /// can redraw it after a language change.
    /// </summary>
    private DinPixieShowRecording? _observed;
    private DinPixieShowRecording? _finished;
    /// <summary>
    /// Stays null until ApplyDefaultChannels runs, and UpdateChannelsHint shows no hint while it is
    /// null.
    /// </summary>
    private int? _defaultChannels;
    /// <summary>
    /// Set by the first Channels change made outside Seed; from then on ApplyDefaultChannels no
    /// longer overwrites the channel count.
    /// </summary>
    private bool _loaded;
    private bool _seeding;
    private bool _foldingTakenName;
    /// <summary>
    /// The source seen by the last range update, used to tell a source switch from a channel
    /// change.
    /// </summary>
    private DinPixieRecordSource _changedSource;

    [Reactive] private DinPixieRecordSource _source;
    [Reactive] private decimal _startUniverse;
    [Reactive] private decimal _startUniverseMin;
    [Reactive] private decimal _startUniverseMax = MaxUniverse;
    [Reactive] private decimal _channels = 512;
    [Reactive] private int _framesPerSecond;
    [Reactive] private string _maxLengthText = string.Empty;
    [Reactive] private string? _channelsHint;
    [Reactive] private bool _triggerEnabled;
    [Reactive] private decimal _triggerChannel = 1;
    [Reactive] private decimal _triggerMinimum = 1;

    [Reactive] private string _name = string.Empty;
    [Reactive] private bool _isNameMissing;
    [Reactive] private bool _loopForever = true;
    [Reactive] private decimal _loopCount = 1;
    [Reactive] private decimal _loopDelay;
    [Reactive] private string _mappingPreview = string.Empty;
    [Reactive] private string _channelsMaximumText = string.Empty;

    [Reactive] private bool _isRecording;
    [Reactive] private bool _canEdit = true;
    [Reactive] private decimal _triggerChannelMax = 512;
    [Reactive] private bool _canEditTrigger;
    [Reactive] private bool _canEditLoopCount;
    [Reactive] private string _progressText;
    [Reactive] private double _memoryPercent;
    [Reactive] private string? _elapsedText;
    [Reactive] private string? _framesText;
    [Reactive] private string? _endNotice;
    [Reactive] private string _optionsSummary = string.Empty;
    [Reactive] private string _recordingFromText = string.Empty;

    public DinPixieV2RecordViewModel(
        ViewModelServices services,
        IDinPixieShowRecordings recordings,
        string key) : base(services)
    {
        ArgumentNullException.ThrowIfNull(recordings);
        ArgumentException.ThrowIfNullOrEmpty(key);

        _recordings = recordings;
        _key = key;

        // The Ralbenor source always comes first, followed by one source per Art-Net input device.
        List<DinPixieRecordSource> sources = [DinPixieRecordSource.Ralbenor];
        sources.AddRange(Services.OutputServiceLazy.Value.GetArtNetInputDevices()
            .OfType<ArtNetDeviceDescription>()
            .Select(description => new DinPixieRecordSource(description)));
        Sources = sources;

        // With the Art-Net preference saved, the first network source is chosen; with no network
        // device present it falls back to Ralbenor.
        Source = Services.AppSettings.DinPixieRecordFromArtNet
            ? Sources.FirstOrDefault(source => !source.IsRalbenor) ?? DinPixieRecordSource.Ralbenor
            : DinPixieRecordSource.Ralbenor;
        StartUniverse = Min(Source);
        _changedSource = Source;
        Name = DefaultShowName();
        // The saved rate is used only if it is one of the offered frame rates; otherwise 44 is
        // used.
        FramesPerSecond = DinPixieRecordSettings.FrameRates.Contains(Services.AppSettings.DinPixieRecordFps)
            ? Services.AppSettings.DinPixieRecordFps
            : 44;

        // Name is watched so the command re-evaluates as it is typed; it stays disabled while the
        // cleaned name is empty.
        RecordCommand = BuildReactiveCommand(Record, this.WhenAnyValue(
            static x => x.IsRecording,
            static x => x.Name,
            (isRecording, _) => !isRecording && EnteredName().Length > 0));
        StopCommand = BuildReactiveCommand(Stop, this.WhenAnyValue(static x => x.IsRecording));

        _subscription.DisposeWith(Disposables);
        _recorded.DisposeWith(Disposables);

        this.WhenAnyValue(
            static x => x.IsRecording,
            static x => x.TriggerEnabled,
            static x => x.LoopForever)
            .Subscribe(_ =>
            {
                CanEdit = !IsRecording;
                CanEditTrigger = CanEdit && TriggerEnabled;
                CanEditLoopCount = CanEdit && !LoopForever;
            })
            .DisposeWith(Disposables);

        this.WhenAnyValue(
            static x => x.Source,
            static x => x.Channels)
            .Subscribe(_ =>
            {
                var settings = Settings();
                StartUniverseMin = Min(Source);
                // Keeps the whole universe block inside the source's range: a block of 3 universes
                // on an Ralbenor source (1..32) can start no later than 30.
                StartUniverseMax = Max(Source) - (settings.Universes - 1);
                // Keeping the same source keeps the operator's start universe, rounded; a new
                // source restarts at its minimum, so switching from Ralbenor with start 5 to a
                // network source gives 0.
                var set = Equals(Source, _changedSource) ? Math.Round(StartUniverse) : StartUniverseMin;
                _changedSource = Source;
                StartUniverse = Math.Clamp(set, StartUniverseMin, StartUniverseMax);
                // The trigger channel is limited to the settings' frame channel count and pulled
                // back into range when that count shrinks.
                TriggerChannelMax = settings.FrameChannels;
                TriggerChannel = Math.Clamp(TriggerChannel, 1, TriggerChannelMax);
                UpdateChannelsHint();
            })
            .DisposeWith(Disposables);

        // Skip(1) ignores the value emitted on subscription, so only later changes can mark the
        // count as chosen.
        this.WhenAnyValue(static x => x.Channels)
            .Skip(1)
            .Subscribe(_ => _loaded |= !_seeding)
            .DisposeWith(Disposables);

        this.WhenAnyValue(static x => x.Name)
            .Subscribe(_ => IsNameMissing = EnteredName().Length == 0)
            .DisposeWith(Disposables);
        // Any later name change made outside Seed stops Record from replacing the name with a
        // fresh timestamp.
        this.WhenAnyValue(static x => x.Name)
            .Skip(1)
            .Subscribe(_ => _foldingTakenName |= !_seeding)
            .DisposeWith(Disposables);

        this.WhenAnyValue(
            static x => x.Source,
            static x => x.StartUniverse,
            static x => x.Channels)
            .Subscribe(_ => UpdateMappingPreview())
            .DisposeWith(Disposables);

        this.WhenAnyValue(static x => x.Source)
            .Subscribe(_ => UpdateRecordingFrom())
            .DisposeWith(Disposables);

        // Skip(1) keeps the initial assignment from being written back to app settings.
        this.WhenAnyValue(static x => x.Source)
            .Skip(1)
            .Subscribe(source => Services.AppSettings.DinPixieRecordFromArtNet = !source.IsRalbenor)
            .DisposeWith(Disposables);

        this.WhenAnyValue(
            static x => x.Channels,
            static x => x.FramesPerSecond)
            .Subscribe(_ => UpdateMaxLength())
            .DisposeWith(Disposables);
        // The rate is stored as a byte in app settings.
        this.WhenAnyValue(static x => x.FramesPerSecond)
            .Skip(1)
            .Subscribe(value => Services.AppSettings.DinPixieRecordFps = (byte)value)
            .DisposeWith(Disposables);

        this.WhenAnyValue(
            static x => x.TriggerEnabled,
            static x => x.TriggerChannel,
            static x => x.TriggerMinimum,
            static x => x.LoopForever,
            static x => x.LoopCount)
            .Subscribe(_ => UpdateOptionsSummary())
            .DisposeWith(Disposables);

        this.WhenAnyValue(static x => x.LocalizationStrings)
            .Skip(1)
            .Subscribe(_ => RefreshTexts())
            .DisposeWith(Disposables);

        // Only events for this key pass; they are moved to the main thread before Observe touches
        // bound properties.
        Observable.FromEventPattern<string>(
                handler => _recordings.Changed += handler,
                handler => _recordings.Changed -= handler)
            .Where(e => string.Equals(e.EventArgs, _key, StringComparison.OrdinalIgnoreCase))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => Observe())
            .DisposeWith(Disposables);

        UpdateChannelsMaximum();
    }

    public double ChannelsMaximum => MaxChannels;

    public IReadOnlyList<int> FrameRates => DinPixieRecordSettings.FrameRates;

    public IReadOnlyList<DinPixieRecordSource> Sources { get; }

    public ReactiveCommand<Unit, Unit> RecordCommand { get; }

    public ReactiveCommand<Unit, Unit> StopCommand { get; }

    public IObservable<DinPixieV2RecordResult> Recorded => _recorded.AsObservable();

    /// <summary>Re-reads the recording, so one already running when the editor opens is shown.</summary>
    public void Attach() => Observe();

    /// <summary>
    /// Takes the channel count from the unit's output. It is applied unless the operator has
    /// already changed the channel count.
    /// </summary>
    public void ApplyDefaultChannels(DinPixieStreamGeometry? output)
    {
        // When the output has pixels, the slot count of its first entry is used; anything outside
        // 1..MaxChannels becomes 512, so 3000 falls back to 512.
        var saved = output?.Pixels > 0 ? output.SlotsIn(0) : 512;
        _defaultChannels = saved is >= 1 and <= MaxChannels ? saved : 512;
        // Wrapped in Seed so applying the unit's count does not itself set _loaded.
        if (!_loaded) Seed(ApplyChannels);
        UpdateChannelsHint();
    }

    private void Record()
    {
        if (IsRecording) return;
        // Unless the operator changed the name, it is refreshed so the timestamp matches the
        // moment recording starts.
        if (!_foldingTakenName) Seed(() => Name = DefaultShowName());
        if (EnteredName().Length == 0) return;

        var settings = Settings();
        // The trigger channel is clamped to 1..frame channels and the minimum level to 0..255.
        var trigger = TriggerEnabled
            ? new DinPixieRecordTrigger(
                (int)Math.Clamp(TriggerChannel, 1, settings.FrameChannels),
                (byte)Math.Clamp(TriggerMinimum, 0, byte.MaxValue))
            : null;
        settings = settings with { Trigger = trigger };
        // The loop delay is clamped to 0..255 and the loop count to 1..100, so 250 plays 100
        // times; endless loops send 0xFFFF.
        var show = new DinPixieRecordShow(
            EnteredName(),
            (byte)Math.Clamp(LoopDelay, 0, byte.MaxValue),
            LoopForever ? PlayForever : (ushort)Math.Clamp(LoopCount, 1, MaximumLoopCount));

        var source = Source;
        var network = source.Network;
        // Network sources get a receiver from the output service; the Ralbenor source captures the
        // app's own output frames for the chosen universe block, using the settings that already
        // carry the trigger.
        Func<IUniverseReceiver> capture = network is not null
            ? () => Services.OutputServiceLazy.Value.CreateReceiver(network)
            : () => new OutputFrameReceiver(Services.OutputFrames, settings.StartUniverse, settings.Universes);

        // A refused start is only logged; Observe still runs so a recording already active for
        // this key is picked up.
        try
        {
            _recordings.Start(_key, settings, show, source, capture);
        }
        catch (InvalidOperationException exception)
        {
            UiLogger.LogInfo($"DIN Pixie v2 Record: {exception.Message}");
        }

        Observe();
    }

    /// <summary>
    /// Does nothing when no recording is being tracked; otherwise passes the current UTC time as
    /// the stop time.
    /// </summary>
    private void Stop() => _observed?.Stop(Services.TimingProvider.GetNowUtc());

    private void Observe()
    {
        // Adopting only a different instance keeps repeated Changed events from reloading settings
        // over the form.
        var current = _recordings.Current(_key);
        if (current is not null && !ReferenceEquals(current, _observed)) Adopt(current);

        var finished = _recordings.TakeFinished(_key);
        if (finished is not null) Finish(finished);
    }

    private void Adopt(DinPixieShowRecording recording)
    {
        _observed = recording;
        _finished = null;
        // These assignments are not wrapped in Seed, so a changed channel count sets _loaded and a
        // changed name sets _foldingTakenName.
        LoadSettings(recording);

        _subscription.Disposable = Observable
            .FromEventPattern(
                handler => recording.Changed += handler,
                handler => recording.Changed -= handler)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => Track(recording));
        IsRecording = true;
        // Draws the first progress at once instead of waiting for the recording's next Changed
        // event.
        Track(recording);
    }

    private void Track(DinPixieShowRecording recording)
    {
        // A finished run can be replaced before the dispatcher gets here.
        if (!ReferenceEquals(_observed, recording)) return;

        var progress = recording.Progress;
        // A stopped recording is left for Finish, which shows the outcome instead of running
        // progress.
        if (progress.State != DinPixieRecordState.Stopped) ShowProgress(progress, recording.Settings);
    }

    private void Finish(DinPixieShowRecording recording)
    {
        // Only the tracked recording is released; if a different one is still observed, recording
        // continues to be shown and no outcome is reported.
        if (ReferenceEquals(_observed, recording))
        {
            _observed = null;
            _subscription.Disposable = null;
        }

        IsRecording = _observed is not null;
        if (_observed is not null) return;

        _finished = recording;
        ShowOutcome(recording);
        // Subscribers of Recorded receive the result once per finished recording handed to Finish.
        _recorded.OnNext(recording.Completion.Result);
    }

    private void LoadSettings(DinPixieShowRecording recording)
    {
        var settings = recording.Settings;
        Source = recording.Source;
        Channels = settings.Channels;
        StartUniverse = settings.StartUniverse;
        FramesPerSecond = settings.FramesPerSecond;
        TriggerEnabled = settings.Trigger is not null;
        if (settings.Trigger is { } trigger)
        {
            TriggerChannel = trigger.Channel;
            TriggerMinimum = trigger.Minimum;
        }

        Name = recording.Show.Name;
        LoopDelay = recording.Show.LoopDelay;
        LoopForever = recording.Show.LoopCount == PlayForever;
        if (!LoopForever) LoopCount = recording.Show.LoopCount;
    }

    private void ShowProgress(DinPixieRecordProgress progress, DinPixieRecordSettings settings)
    {
        MemoryPercent = Percent(progress);

        // Armed with a trigger means the recording is waiting for the trigger level, and both
        // progress lines then show the waiting message.
        var waiting = progress.State == DinPixieRecordState.Armed && settings.Trigger is not null;
        ProgressText = waiting ? Text("DinPixieV2_RecordWaitingTrigger") : RunningProgressText(progress);
        ElapsedText = HumanTime.Text(progress.DurationMs);
        FramesText = waiting
            ? Text("DinPixieV2_RecordWaitingTrigger")
            : FramesProgressText(progress, settings);
        EndNotice = null;
    }

    private string FramesProgressText(DinPixieRecordProgress progress, DinPixieRecordSettings settings)
    {
        return Text("DinPixieV2_Steps_Frames", progress.Scenes, Percent(progress).ToString("0", CultureInfo.CurrentCulture))
               + " · " + Text("DinPixieV2_RecordTimeLeft", Duration(settings.TimeLeft(progress)));
    }

    private void ShowOutcome(DinPixieShowRecording recording)
    {
        var progress = recording.Progress;
        MemoryPercent = Percent(progress);
        ElapsedText = null;
        FramesText = null;

        var length = HumanTime.Text(progress.DurationMs);
        // A result with no prepared show means nothing was kept, and the message then depends on
        // the source and the scene count.
        var keptIt = recording.Completion.Result.Prepared is not null;
        // Nothing kept from an Ralbenor source gets its own message; otherwise no scenes at all reads
        // differently from too few.
        ProgressText = keptIt switch
        {
            false when recording.Source.IsRalbenor => Text("DinPixieV2_RecordTooShortRalbenor"),
            false when progress.Scenes == 0 => Text("DinPixieV2_RecordNothing"),
            false => Text("DinPixieV2_RecordTooShort"),
            _ => progress.End switch
            {
                DinPixieRecordEnd.Full => Text("DinPixieV2_RecordFull", length),
                DinPixieRecordEnd.TriggerEnded => Text("DinPixieV2_RecordTriggerEnded", length),
                DinPixieRecordEnd.TooLong => Text("DinPixieV2_RecordTooLong", length),
                _ => RunningProgressText(progress)
            }
        };
        // The notice repeats the message only for a kept recording that ended because memory
        // filled, the trigger ended it, or it ran too long.
        EndNotice = keptIt &&
                    progress.End is DinPixieRecordEnd.Full or DinPixieRecordEnd.TriggerEnded or DinPixieRecordEnd.TooLong
            ? ProgressText
            : null;
    }

    private string RunningProgressText(DinPixieRecordProgress progress)
    {
        return Text("DinPixieV2_RecordProgress", HumanTime.Text(progress.DurationMs), progress.Scenes)
               + " · " + Text("DinPixieV2_RecordMemory", Percent(progress).ToString("0", CultureInfo.CurrentCulture));
    }

    private static double Percent(DinPixieRecordProgress progress)
    {
        // 300 of 1200 bytes gives 25; the value is capped at 100, and zero capacity gives 0
        // instead of dividing by zero.
        return progress.CapacityBytes > 0
            ? Math.Min(100d, 100d * progress.Bytes / progress.CapacityBytes)
            : 0d;
    }

    /// <summary>
    /// Rounds, then clamps to 1..MaxChannels: 600.6 gives 601, 0 gives 1 and 5000 gives 2048.
    /// </summary>
    private int EffectiveChannels() => (int)Math.Clamp(Math.Round(Channels), 1, MaxChannels);

    private DinPixieRecordSettings Settings()
    {
        // The start universe is rounded and kept inside the current range before the ushort cast;
        // the trigger is left null here and added by Record.
        return new DinPixieRecordSettings((ushort)Math.Clamp(Math.Round(StartUniverse), StartUniverseMin, StartUniverseMax), EffectiveChannels(), null, FramesPerSecond);
    }

    /// <summary>
    /// Ralbenor universes are numbered 1..32; network sources use 0..MaxUniverse.
    /// </summary>
    private static int Min(DinPixieRecordSource source) => source.IsRalbenor ? 1 : 0;

    private static int Max(DinPixieRecordSource source) => source.IsRalbenor ? 32 : MaxUniverse;

    private void UpdateMaxLength()
    {
        MaxLengthText = Text("DinPixieV2_RecordMaxLength", Duration(Settings().MaxLength), FramesPerSecond);
    }

    /// <summary>
    /// Fractions of a millisecond are dropped by the cast to uint.
    /// </summary>
    private static string Duration(TimeSpan span) => HumanTime.Text((uint)span.TotalMilliseconds);

    private void UpdateChannelsMaximum()
    {
        ChannelsMaximumText = Text("DinPixieV2_RecordChannelsMaximum", MaxChannels, 4);
    }

    private void ApplyChannels()
    {
        // Requires _defaultChannels to be set; ApplyDefaultChannels assigns it before calling
        // this.
        Channels = _defaultChannels!.Value;
    }

    private void UpdateChannelsHint()
    {
        // The hint shows only while the effective channel count equals the count taken from the
        // unit.
        ChannelsHint = _defaultChannels is { } saved && EffectiveChannels() == saved
            ? Text("DinPixieV2_RecordChannelsFromUnit")
            : null;
    }

    private string EnteredName() => HumanTime.CleanName(Name);

    /// <summary>
    /// Uses local time to the minute with invariant formatting, so the name looks the same in every
    /// language.
    /// </summary>
    private string DefaultShowName() => "Recording " + Services.TimingProvider.GetNowUtc()
        .ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// Runs a change the view model makes itself, so it is not taken for the operator's edit.
    /// </summary>
    private void Seed(Action apply)
    {
        // The finally block clears the flag even if apply throws, so later edits are still seen as
        // the operator's.
        _seeding = true;
        try
        {
            apply();
        }
        finally
        {
            _seeding = false;
        }
    }

    private void UpdateMappingPreview()
    {
        var settings = Settings();
        var start = settings.StartUniverse;
        // The suffix selects the Ralbenor variant of each string key.
        var ralbenor = Source.IsRalbenor ? "Ralbenor" : string.Empty;
        // The universe count comes from the channel count; the "Ralbenor" suffix picks the wording for
        // that source.
        MappingPreview = settings.Universes switch
        {
            1   => Text("DinPixieV2_RecordMapOne" + ralbenor, start, settings.Channels),
            2   => Text("DinPixieV2_RecordMapTwo" + ralbenor, start, start + 1, settings.Channels),
            _   => Text("DinPixieV2_RecordMapMany" + ralbenor, start, start + settings.Universes - 1, settings.Channels)
        };
    }

    private void UpdateRecordingFrom()
    {
        RecordingFromText = Text(Source.IsRalbenor ? "DinPixieV2_Steps_RecordingFromRalbenor" : "DinPixieV2_Steps_RecordingFrom");
    }

    private void UpdateOptionsSummary()
    {
        // The casts drop any decimals, so a trigger channel of 3.7 reads as 3.
        var start = TriggerEnabled
            ? Text("DinPixieV2_Steps_StartsOnChannel", (int)TriggerChannel, (int)TriggerMinimum)
            : Text("DinPixieV2_Steps_StartsAtOnce");
        var end = LoopForever
            ? Text("DinPixieV2_Steps_LoopsForever")
            : Text("DinPixieV2_Steps_PlaysTimes", (int)LoopCount);
        OptionsSummary = $"{start} · {end}";
    }

    /// <summary>
    /// Re-reads every line this view model phrased itself, and redraws a recording still
    /// running or the last outcome.
    /// </summary>
    private void RefreshTexts()
    {
        UpdateMappingPreview();
        UpdateRecordingFrom();
        UpdateChannelsMaximum();
        UpdateChannelsHint();
        UpdateMaxLength();
        UpdateOptionsSummary();

        // A running recording takes priority; the last outcome is redrawn only when nothing is
        // being tracked.
        if (_observed is { } observed)
        {
            ShowProgress(observed.Progress, observed.Settings);
            return;
        }

        if (_finished is { } finished) ShowOutcome(finished);
    }

    private string Text(string key)
    {
        // With no strings table, a missing key or an empty entry, the key itself is shown.
        return LocalizationStrings is { } strings && strings.TryGetValue(key, out var text) && !string.IsNullOrEmpty(text)
            ? text
            : key;
    }

    private string Text(string key, params object[] arguments)
    {
        // When the key is not found, the key itself becomes the format string.
        return string.Format(CultureInfo.CurrentCulture, Text(key), arguments);
    }
}
