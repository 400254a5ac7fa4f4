using System;
using RALBENOR.Data.Services;
using RALBENOR.Merge.AudioClock;
using RALBENOR.Mutations;
using RALBENOR.Mutations.Show;
using ReactiveUI;

namespace RALBENOR.ViewModels;

/// <summary>
/// Per-frame display state for the show-master BPM.
/// </summary>
/// <remarks>
/// <para>
/// Exposes three values to view bindings:
/// </para>
/// <list type="bullet">
/// <item><description><see cref="DisplayBpm"/> — display BPM. Reads the
/// running clock BPM when audio is engaged, otherwise the DAW BPM when one is
/// supplied, and falls back to <c>ConfigurationStore.Current.MasterSpeed</c>
/// (the configured TAP/locked BPM).</description></item>
/// <item><description><see cref="IsAudioEngaged"/> — true iff the clock is
/// enabled in settings AND the clock's lock state is <c>Locked</c> or
/// <c>Slewing</c>. Drives the LED, lock-status text, and <c>IsReadOnly</c>
/// bindings on the BPM textbox.</description></item>
/// <item><description>Setter — writes to
/// <c>ConfigurationStore.Current.MasterSpeed</c> (the configured BPM) through
/// the mutation system only when neither audio nor the DAW overrides it.</description></item>
/// </list>
/// </remarks>
public sealed class AudioClockTempoDisplay : ReactiveObject
{
    private readonly IConfigurationStore _configStore;

    private readonly IMutationDispatcher _dispatcher;
    private readonly Func<bool> _isClockEnabled;
    private readonly Func<double> _runningBpm;
    private readonly Func<double?> _dawBpm;
    /// <summary>
    /// Holds only the lock-state half of engagement. The settings flag is read fresh in
    /// ComputeAudioEngaged, so disabling and re-enabling the clock keeps the last lock state.
    /// </summary>
    private bool _manualModeEngaged;
    private bool _isAudioEngaged;

    public AudioClockTempoDisplay(
        IConfigurationStore configStore,
        IMutationDispatcher dispatcher,
        IAudioTempoClock clock,
        Func<bool> isClockEnabled,
        Func<double> runningBpm,
        Func<double?>? dawBpm = null)
    {
        _configStore = configStore ?? throw new ArgumentNullException(nameof(configStore));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _isClockEnabled = isClockEnabled ?? throw new ArgumentNullException(nameof(isClockEnabled));
        _runningBpm = runningBpm ?? throw new ArgumentNullException(nameof(runningBpm));
        // With no DAW source this always yields null, so the getter and setter fall through to
        // MasterSpeed.
        _dawBpm = dawBpm ?? (() => null);

        // Seed initial engagement from the clock's current lock state so
        // the UI is correct on first render. Subsequent changes arrive
        // via OnLockStateChanged.
        if (clock is not null)
            OnLockStateChanged(clock.LockState);
    }

    /// <summary>
    /// Called when the clock's lock state changes. Updates engagement and
    /// notifies the UI so the BPM textbox swaps between read-only clock
    /// value and the editable <c>MasterSpeed</c> value.
    /// </summary>
    public void OnLockStateChanged(AudioClockLockState state)
    {
        // Slewing counts as engaged alongside Locked, so the display keeps following the clock
        // while it converges. Every other state hands control back to the stored or DAW tempo.
        _manualModeEngaged = state is AudioClockLockState.Locked or AudioClockLockState.Slewing;
        // IsAudioEngaged must be updated before DisplayBpm is raised, because the getter branches
        // on it.
        IsAudioEngaged = ComputeAudioEngaged();
        this.RaisePropertyChanged(nameof(DisplayBpm));
    }

    /// <summary>
    /// Called when the clock is enabled or disabled in settings. When
    /// disabled, the display falls back to MasterSpeed and the BPM textbox
    /// becomes editable again even if the clock was previously engaged.
    /// </summary>
    public void OnClockEnabledChanged()
    {
        // Reuses the remembered lock state, so re-enabling restores engagement without waiting for
        // a new lock event.
        IsAudioEngaged = ComputeAudioEngaged();
        this.RaisePropertyChanged(nameof(DisplayBpm));
    }

    private bool ComputeAudioEngaged() => _isClockEnabled() && _manualModeEngaged;

    /// <summary>
    /// True when the audio clock is enabled AND in a Locked or Slewing
    /// state. Bound by the LED indicator and the BPM textbox's IsReadOnly.
    /// </summary>
    public bool IsAudioEngaged
    {
        get => _isAudioEngaged;
        // This raises only when the value actually flips. Callers raise DisplayBpm themselves,
        // because the value can change while engagement stays the same.
        private set => this.RaiseAndSetIfChanged(ref _isAudioEngaged, value);
    }

    /// <summary>
    /// Refreshes <see cref="DisplayBpm"/> bindings. Called on each tick of
    /// the master-BPM timer so the display follows the running clock value.
    /// </summary>
    public void Refresh() => this.RaisePropertyChanged(nameof(DisplayBpm));
    public double DisplayBpm
    {
        get
        {
            // Engaged → running clock BPM; disengaged → DAW BPM if present,
            // otherwise ConfigurationStore.Current.MasterSpeed.
            if (IsAudioEngaged) return _runningBpm();
            // The DAW tempo is read on every get and never cached, so Refresh is what makes a
            // changing DAW value show up.
            double? daw = _dawBpm();
            return daw ?? _configStore.Current.MasterSpeed;
        }
        set
        {
            // Only writes when NOT engaged.
            // Engaged: the audio clock owns the BPM; user input is a no-op
            // (the readonly textbox can't accept input anyway, but defence
            // in depth in case anyone calls the setter from elsewhere).
            if (IsAudioEngaged) return;
            // DAW clock also overrides; leave the stored fixed/TAP value intact
            // so disabling DAW reveals it again.
            if (_dawBpm() is not null) return;
            // The write goes through the mutation dispatcher, not the store. The getter shows the
            // new value only once the store's Current reflects the mutation.
            _dispatcher.Dispatch(new SetMasterSpeed(value));
        }
    }
}
