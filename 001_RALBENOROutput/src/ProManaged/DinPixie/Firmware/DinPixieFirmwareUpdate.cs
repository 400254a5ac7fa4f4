using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Output.ProManaged.DinPixie.Firmware;

/// <summary>
/// A firmware update - from Start until it ends in success, failure or cancellation.
/// Progress is readable as a snapshot and raises ProgressChanged from the updater's thread.
/// </summary>
public sealed class DinPixieFirmwareUpdate
{
    private readonly object _snapshotLock = new();
    private DinPixieFirmwareProgress _progress = new(DinPixieFirmwarePhase.Starting, 0, null);
    /// <summary>
    /// Replaced wholesale rather than mutated, so a set handed out by PhasesEntered never changes
    /// under its reader.
    /// </summary>
    private IReadOnlySet<DinPixieFirmwarePhase> _phasesEntered = new HashSet<DinPixieFirmwarePhase> { DinPixieFirmwarePhase.Starting };

    internal DinPixieFirmwareUpdate(string usbSerial, DinPixieFirmwareImage image)
    {
        UsbSerial = usbSerial;
        Image = image;
        Reporter = new UpdateProgress(this);
        // Until the updater assigns Completion, it holds an already-cancelled task, so IsRunning
        // reads false.
        Completion = Task.FromCanceled<DinPixieFirmwareUpdateResult>(new CancellationToken(true));
    }

    /// <summary>The USB serial of the DinPixie being updated.</summary>
    public string UsbSerial { get; }

    /// <summary>The firmware image in flight.</summary>
    public DinPixieFirmwareImage Image { get; }

    /// <summary>The most recent progress report (a snapshot).</summary>
    public DinPixieFirmwareProgress Progress { get { lock (_snapshotLock) return _progress; } }

    /// <summary>Every distinct phase reported so far.</summary>
    public IReadOnlySet<DinPixieFirmwarePhase> PhasesEntered { get { lock (_snapshotLock) return _phasesEntered; } }

    /// <summary>Raised from the updater's thread each time a new progress report arrives.</summary>
    public event EventHandler ProgressChanged;

    /// <summary>Settles in success, failure or cancellation - never faults.</summary>
    public Task<DinPixieFirmwareUpdateResult> Completion { get; internal set; }

    /// <summary>True until Completion settles.</summary>
    public bool IsRunning => !Completion.IsCompleted;

    internal IProgress<DinPixieFirmwareProgress> Reporter { get; }

    internal void AttachDataCheck(DinPixieDataCheck dataCheck)
    {
        // A failed, cancelled or not-yet-assigned update throws here.
        if (!Completion.IsCompletedSuccessfully)
            throw new InvalidOperationException("Data check results can only be attached to a finished update.");

        var completed = Completion.Result with { DataCheck = dataCheck };
        Completion = Task.FromResult(completed);
    }

    private void ReportSnapshot(DinPixieFirmwareProgress next)
    {
        lock (_snapshotLock)
        {
            // A repeated report equal to the current one changes nothing and raises no event.
            if (_progress == next)
                return;
            _progress = next;
            if (!_phasesEntered.Contains(next.Phase))
                _phasesEntered = new HashSet<DinPixieFirmwarePhase>(_phasesEntered) { next.Phase };
        }
        // Raised outside the lock, so a handler reading Progress or PhasesEntered does not hold up
        // other reporters.
        try
        {
            ProgressChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception)
        {
            // A handler can't be allowed to fault the updater's thread.
        }
    }

    /// <summary>
    /// Reports are applied synchronously on the caller's thread, unlike Progress&lt;T&gt;, which
    /// posts to a captured context. This matches the ProgressChanged contract.
    /// </summary>
    private sealed class UpdateProgress : IProgress<DinPixieFirmwareProgress>
    {
        private readonly DinPixieFirmwareUpdate _update;

        public UpdateProgress(DinPixieFirmwareUpdate update) => _update = update;

        public void Report(DinPixieFirmwareProgress value) => _update.ReportSnapshot(value);
    }
}
