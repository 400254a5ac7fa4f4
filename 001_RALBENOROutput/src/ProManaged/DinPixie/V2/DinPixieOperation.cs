namespace RALBENOR.Output.ProManaged.DinPixie.V2;

using System;
using System.Threading.Tasks;

/// <summary>
/// Every settling path goes through TrySetComplete under _lock, so the outcome is set once and
/// later settle attempts return false.
/// </summary>
public sealed class DinPixieOperation : IDinPixieOperation
{
    public const byte NoDeviceStatus = 0xFF;

    private readonly object _lock = new();
    /// <summary>
    /// Continuations run asynchronously, so awaiting code never resumes inside SetResult while
    /// _lock is still held.
    /// </summary>
    private readonly TaskCompletionSource<DinPixieOperationResult> _tcs =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private readonly DinPixieShowWrite? _write;
    private readonly DinPixieShowRead? _read;

    /// <summary>
    /// Set only together with a successful acceptance from a record; it never changes an op id
    /// already bound.
    /// </summary>
    private bool _fromRecord;
    private readonly byte[]? _readBuf;          // exact length: the agreed total
    private uint _written;                      // bytes received contiguously from offset 0
    private bool _mismatch;
    private ReadOnlyMemory<byte> _progress;

    internal DinPixieOperation(byte kind) => Kind = kind;

    internal DinPixieOperation(DinPixieConfigSave op) : this(Ops.ConfigSave)
    {
        ArgumentNullException.ThrowIfNull(op);

        SavedAgainstRevision = op.Revision;
        PredictedRevision = op.PredictedRevision;
    }

    internal DinPixieOperation(DinPixieShowWrite op) : this(Ops.ShowWrite)
    {
        _write = op ?? throw new ArgumentNullException(nameof(op));
    }

    internal DinPixieOperation(DinPixieShowRead op) : this(Ops.ShowRead)
    {
        _read = op ?? throw new ArgumentNullException(nameof(op));

        // The buffer is sized once to the agreed total; ReadReceived counts up to this length and
        // never past it.
        _readBuf = new byte[op.Length];
    }

    // ---- what this operation is ----

    public DinPixieShowWrite? ShowWrite => _write;         // SHOW_WRITE only
    public DinPixieShowRead? ShowRead => _read;         // SHOW_READ only

    // ---- how the acceptance was learned ----

    public bool AcceptedFromRecord { get { lock (_lock) return _fromRecord; } }

    // ---- what ShowRead has received ----

    public uint ReadReceived { get { lock (_lock) return _written; } }

    /// <summary>
    ///     The read's bytes, in order. Empty unless the operation finished with Success.
    /// </summary>
    public ReadOnlyMemory<byte> ReadData
    {
        get
        {
            // The buffer is exposed only after a successful finish, so a partial or mismatched
            // read is never returned as data.
            lock (_lock)
                return IsFinished && _tcs.Task.Result.Outcome == DinPixieOperationOutcome.Success
                     && _readBuf is { } b ? b : ReadOnlyMemory<byte>.Empty;
        }
    }

    /// <summary>
    ///     Kind is one of the value operations: SHOW_WRITE and the four kinds after it.
    /// </summary>
    internal static bool IsValueKind(byte kind) => (uint)(kind - Ops.ShowWrite) <= 4u;

    /// <summary>
    ///     Whether the vector names this accepted operation, either as running or as the
    ///     last one.
    /// </summary>
    internal bool IsBoundBy(DinPixieOpRunning running, DinPixieOpLast last)
    {
        // Both the id and the kind must match: an op id alone could name an operation of another
        // kind.
        lock (_lock)
            return IsAccepted
                && (running.OpId == OpId && running.Kind == Kind || last.OpId == OpId && last.Kind == Kind);
    }

    /// <summary>
    ///     Acceptance learned from a record. An op id of 0 names no operation, so it is
    ///     refused; WorstMs rides along.
    /// </summary>
    internal bool TryAcceptFromRecord(ushort opId, uint worstMs)
    {
        lock (_lock)
        {
            // Acceptance is one-way: a second accept, an id of 0, or an accept after finishing is
            // refused and leaves the first binding intact.
            if (!SetAccepted(opId, worstMs)) return false;

            _fromRecord = true;
            return true;
        }
    }

    /// <summary>
    ///     A received chunk of this ShowRead. True iff it continues the bytes already
    ///     received and fits the buffer; anything else marks the read mismatched.
    /// </summary>
    internal bool TryRecordChunk(uint offset, ReadOnlySpan<byte> bytes)
    {
        lock (_lock)
        {
            // After a mismatch every later chunk is rejected, so the read can only end Refused.
            if (_readBuf is null || ShowRead is not { } read
                || IsFinished || !IsAccepted || _mismatch) return false;

            // Chunks must arrive in order with no gap or overlap: with Offset 100 and 40 bytes
            // held, only a chunk at 140 is taken, and it must fit the remaining space.
            if (offset != read.Offset + _written || bytes.Length > _readBuf.Length - _written)
            {
                _mismatch = true;
                return false;
            }

            bytes.CopyTo(_readBuf.AsSpan((int)_written));
            _written += (uint)bytes.Length;
        }

        // Raised outside the lock so a handler that reads properties back does not run while the
        // lock is held.
        Notify(ProgressChanged);
        return true;
    }

    /// <summary>
    ///     Settles a value operation from the device's reported image. One transition,
    ///     and a finished operation settles nothing a second time.
    /// </summary>
    internal bool SettleFromCertification(DinPixieShowImageState image, bool bare, bool wholeRead = false)
    {
        ArgumentNullException.ThrowIfNull(image);

        lock (_lock)
        {
            // Only value kinds settle here; a finished operation keeps its first result.
            if (IsFinished || !IsValueKind(Kind)) return false;

            // While the device scans, only a bare observation settles.
            if (image.IsScanning && !bare && Kind != Ops.ShowRead) return false;

            // A ShowWrite counts as stored only when the image is valid and both length and CRC
            // match what was written; any other value kind falls to Refused.
            bool stored = Kind switch
            {
                Ops.ShowWrite => _write is { } w && image.IsValid
                    && image.Length == w.TotalLength && image.Crc32 == w.Crc32,

                Ops.ShowLoad => image.Status == 0,
                _ => false,
            };

            // The rule records how the result was reached; it does not change the outcome.
            var rule = wholeRead ? DinPixieSettleRule.Delta : DinPixieSettleRule.Certified;

            var result = stored
                ? new DinPixieOperationResult(DinPixieOperationOutcome.Success, 0, default, null) { SettledBy = rule }
                : new DinPixieOperationResult(DinPixieOperationOutcome.Refused, NoDeviceStatus, default, null) { SettledBy = rule };

            return TrySetComplete(result);
        }
    }

    // ---- fields readable on the instant of issue ----

    public byte Kind { get; }

    // ---- latched as the vector is observed ----

    public ushort OpId { get; private set; }
    public uint WorstMs { get; private set; }

    // ---- CONFIG_SAVE's revisions, immutable for the operation's life ----

    public uint? SavedAgainstRevision { get; }

    public uint? PredictedRevision { get; }

    public bool IsAccepted => OpId > 0;
    public bool IsLinkLost { get; private set; }
    public bool IsFinished { get; private set; }

    public Task<DinPixieOperationResult> Completion => _tcs.Task;

    // ---- live, observable ----

    public ReadOnlyMemory<byte> Progress { get { lock (_lock) return _progress; } }

    public event EventHandler? ProgressChanged;

    /// <summary>
    ///     Raised when an unfinished operation loses its link; not raised again until the
    ///     link is reopened.
    /// </summary>
    public event EventHandler? BecameLinkLost;

    /// <summary>
    ///     The vector has bound this operation id.
    /// </summary>
    internal bool TrySetAccepted(ushort opId, uint worstMs)
    {
        lock (_lock)
            return SetAccepted(opId, worstMs);
    }

    private bool SetAccepted(ushort opId, uint worstMs)
    {
        if (IsFinished || IsAccepted || opId == 0) return false;

        OpId = opId;
        WorstMs = worstMs;
        return true;
    }

    /// <summary>
    /// A ShowRead succeeds only with status 0, a full buffer with no mismatch, and a
    /// device-reported byte count equal to the buffer length.
    /// </summary>
    private DinPixieOperationOutcome ClassifyComplete(byte status, ReadOnlyMemory<byte> error)
        => Kind switch
        {
            Ops.ShowRead when status is 0
                             && _readBuf is { } buf && !_mismatch
                             && _written == buf.Length
                             && DinPixieShowOutcome.Read(error).ReadBytes == buf.Length
                             => DinPixieOperationOutcome.Success,

            Ops.ShowRead => DinPixieOperationOutcome.Refused,

            _ => Classify(status)
        };

    internal void SetProgress(ReadOnlyMemory<byte> p)
    {
        lock (_lock)
        {
            // Progress is frozen once finished, so a late report cannot overwrite the final state.
            if (IsFinished) return;
            _progress = p;
        }

        Notify(ProgressChanged);
    }

    internal void MarkLinkLost()
    {
        bool raise;
        lock (_lock)
        {
            // Reports only the first loss; repeats are quiet until TryReopen clears the flag.
            raise = !IsFinished && IsLinkLost != true;
            if (raise) IsLinkLost = true;
        }

        // Raised outside the lock, as with progress.
        if (raise) Notify(BecameLinkLost);
    }

    /// <summary>
    ///     The link came back: IsLinkLost is cleared on an unfinished operation, which
    ///     stays accepted.
    /// </summary>
    internal bool TryReopen()
    {
        lock (_lock)
        {
            if (IsFinished || !IsLinkLost) return false;

            IsLinkLost = false;
            return true;
        }
    }

    /// <summary>
    ///     Settlement by observation: the op's own last frame settles it from that frame's
    ///     status (a ShowRead is refused); the op still running clears IsLinkLost and
    ///     settles nothing; any other vector leaves the outcome unknown.
    /// </summary>
    internal bool ObserveSettled(DinPixieOpRunning running, DinPixieOpLast last)
    {
        lock (_lock)
        {
            if (IsFinished) return false;

            bool carried = IsAccepted && last.OpId == OpId && last.Kind == Kind;

            if (carried)
            {
                // A ShowRead settled this way has not delivered its bytes through this path, so it
                // is refused rather than judged by status.
                var r = Kind == Ops.ShowRead
                    ? new DinPixieOperationResult(DinPixieOperationOutcome.Refused, NoDeviceStatus, default, null)
                    : new DinPixieOperationResult(Classify(last.Status), last.Status, default, null);

                return TrySetComplete(r);
            }

            if (IsAccepted && running.OpId == OpId && running.Kind == Kind)
            {
                // The operation is still running on the device, so the link is live again;
                // settlement waits for a later vector.
                IsLinkLost = false;

                return false;
            }

            // The vector names neither the running nor the last operation as this one, so its
            // outcome can no longer be learned.
            return TrySetComplete(new DinPixieOperationResult(DinPixieOperationOutcome.Unknown, NoDeviceStatus, default, null));
        }
    }

    /// <summary>
    ///     The operation is dropped before an outcome arrived. A CONFIG_SAVE is judged by
    ///     the device's revision: the predicted one means saved, the one it was saved
    ///     against means refused; anything else leaves the outcome unknown.
    /// </summary>
    internal bool PreemptBurn(uint revision)
    {
        lock (_lock)
        {
            if (IsFinished) return false;

            // Only a CONFIG_SAVE with a known revision can be judged; everything else ends
            // Unknown.
            if (Kind != Ops.ConfigSave || SavedAgainstRevision is not { } savedAgainst)
                return TrySetComplete(new DinPixieOperationResult(DinPixieOperationOutcome.Unknown, NoDeviceStatus, default, null));

            // The predicted revision is checked first, so if it equals the saved-against revision
            // the result is Success.
            if (revision == PredictedRevision)
                return TrySetComplete(new DinPixieOperationResult(DinPixieOperationOutcome.Success, 0, default, null));

            return TrySetComplete(revision == savedAgainst
                ? new DinPixieOperationResult(DinPixieOperationOutcome.Refused, NoDeviceStatus, default, null)
                : new DinPixieOperationResult(DinPixieOperationOutcome.Unknown, NoDeviceStatus, default, null));
        }
    }

    /// <summary>
    ///     Settles the operation from an observed success, or as unknown otherwise.
    /// </summary>
    internal bool TrySettleObserved(bool succeeded)
    {
        lock (_lock)
        {
            if (IsFinished) return false;

            return TrySetComplete(succeeded
                ? new DinPixieOperationResult(DinPixieOperationOutcome.Success, 0, default, null)
                : new DinPixieOperationResult(DinPixieOperationOutcome.Unknown, NoDeviceStatus, default, null));
        }
    }

    /// <summary>
    ///     The engine could not be reached: the outcome is unknown.
    /// </summary>
    internal bool TrySetEngineUnreachable()
    {
        lock (_lock)
            return TrySetComplete(new DinPixieOperationResult(DinPixieOperationOutcome.Unknown, NoDeviceStatus, default, null));
    }

    private static DinPixieOperationOutcome Classify(byte status) => status == 0
        ? DinPixieOperationOutcome.Success
        : DinPixieOperationOutcome.Refused;

    /// <summary>
    /// Handlers run synchronously on the caller's thread.
    /// </summary>
    private void Notify(EventHandler? h)
    {
        try
        {
            h?.Invoke(this, EventArgs.Empty);
        }

        // A throwing user handler must not break the operation's state.
        catch (Exception)
        {
        }
    }

    private bool TrySetComplete(DinPixieOperationResult r)
    {
        // Callers hold _lock; this check is what makes every settlement one-shot.
        if (IsFinished) return false;

        IsFinished = true;
        // A finished operation is never reported as link-lost.
        IsLinkLost = false;
        _tcs.SetResult(r);

        return true;
    }
}
