using RALBENOR.Rendering.Rhi;

namespace RALBENOR.Rendering.Outputs;

/// <summary>
/// Fixed-size external-preview handoff ring. Slots move through the cycle
/// Free → Producing → Produced. UI atomically claims Produced → Showing before
/// importing and publishing the image, and releases Showing → Free after the
/// final presented frame. Acquisition may reclaim a Produced slot other than the
/// latest pending one, so a producer keeps making forward progress.
/// </summary>
public sealed class SharedPreviewTextureRing : IDisposable
{
    private readonly IRhi _rhi;
    private readonly SlotEntry[] _slots;
    /// <summary>
    /// -1 means no slot is pending.
    /// </summary>
    private int _latestPendingSlot = -1;
    private int _generation;
    private bool _disposed;

    private sealed class SlotEntry
    {
        public SharedPreviewTexture Texture;
        public int State;
    }

    public SharedPreviewTextureRing(IRhi rhi, int slotCount, int width, int height, TextureFormat format)
    {
        ArgumentNullException.ThrowIfNull(rhi);
        if (slotCount < 2)
            throw new ArgumentOutOfRangeException(nameof(slotCount), "External output rings require N >= 3.");

        _rhi = rhi;
        _slots = new SlotEntry[slotCount];
        for (int i = 0; i < slotCount; i++)
        {
            _slots[i] = new SlotEntry
            {
                Texture = rhi.CreateSharedPreviewTexture(width, height, format),
                State = (int)SharedPreviewSlotState.Free,
            };
        }
    }

    public int SlotCount => _slots.Length;
    public int LatestPendingSlotIndex => Volatile.Read(ref _latestPendingSlot);
    public int Generation => Volatile.Read(ref _generation);
    /// <summary>Count of Produced slots reclaimed by producers (diagnostics).</summary>
    internal int ReclaimCount { get; private set; }

    public SharedPreviewTexture GetSlotTexture(int index) => _slots[index].Texture;
    public SharedPreviewSlotState GetSlotState(int index) => (SharedPreviewSlotState)Volatile.Read(ref _slots[index].State);

    public bool HasFreeSlot
    {
        get
        {
            for (int i = 0; i < _slots.Length; i++)
                if (Volatile.Read(ref _slots[i].State) == (int)SharedPreviewSlotState.Free) return true;
            return false;
        }
    }

    /// <summary>
    /// Snapshot only; use TryAcquireProducerSlot for the actual transition.
    /// </summary>
    public bool CanAcquireProducerSlot
    {
        get
        {
            if (_disposed) return false;
            int pending = Volatile.Read(ref _latestPendingSlot);
            for (int i = 0; i < _slots.Length; i++)
            {
                int state = Volatile.Read(ref _slots[i].State);
                if (state == (int)SharedPreviewSlotState.Free) return true;
                if (state == (int)SharedPreviewSlotState.Produced && i != pending) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Atomically claims a slot for producer work. This is the only producer
    /// admission API.
    /// </summary>
    public bool TryAcquireProducerSlot(out int slotIndex)
    {
        slotIndex = -1;
        if (_disposed) return false;

        for (int i = 0; i < _slots.Length; i++)
        {
            // Free slots are tried first; the compare-exchange lets only one producer win each
            // slot.
            if (Interlocked.CompareExchange(ref _slots[i].State, (int)SharedPreviewSlotState.Producing, (int)SharedPreviewSlotState.Free) != (int)SharedPreviewSlotState.Free)
                continue;
            // If the RHI refuses the write, the slot goes back to Free so it does not stay stuck
            // in Producing.
            if (!_rhi.TryBeginSharedWrite(_slots[i].Texture, 0u))
            {
                Interlocked.Exchange(ref _slots[i].State, (int)SharedPreviewSlotState.Free);
                continue;
            }
            slotIndex = i;
            return true;
        }

        int pending = Volatile.Read(ref _latestPendingSlot);
        for (int i = 0; i < _slots.Length; i++)
        {
            // The latest pending slot is never reclaimed, so the UI always has the newest frame to
            // claim.
            if (i == pending) continue;
            if (Interlocked.CompareExchange(ref _slots[i].State, (int)SharedPreviewSlotState.Producing, (int)SharedPreviewSlotState.Produced) != (int)SharedPreviewSlotState.Produced)
                continue;
            // On reclaim failure the slot reverts to Produced, keeping its frame claimable.
            if (!_rhi.TryReclaimSharedSlot(_slots[i].Texture, 0u))
            {
                Interlocked.Exchange(ref _slots[i].State, (int)SharedPreviewSlotState.Produced);
                continue;
            }
            slotIndex = i;
            ReclaimCount++;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Claims the slot as Showing only when it is currently Produced.
    /// </summary>
    internal bool TryClaimReadySlot(int slotIndex) =>
        Interlocked.CompareExchange(ref _slots[slotIndex].State, (int)SharedPreviewSlotState.Showing, (int)SharedPreviewSlotState.Produced) == (int)SharedPreviewSlotState.Produced;

    /// <summary>
    /// UI publish step: only a Produced slot may become Showing. Also reports
    /// the ring generation the claim belongs to.
    /// </summary>
    public bool TryBeginShowing(int slotIndex, out int generation)
    {
        // The generation is captured before the claim; callers pass it back to FinalizeShow.
        generation = Volatile.Read(ref _generation);
        if (_disposed) return false;
        if (slotIndex < 0 || slotIndex >= _slots.Length) return false;
        return Interlocked.CompareExchange(
            ref _slots[slotIndex].State,
            (int)SharedPreviewSlotState.Showing,
            (int)SharedPreviewSlotState.Produced) == (int)SharedPreviewSlotState.Produced;
    }

    /// <summary>
    /// Releases a Showing claim after the final selected frame is no longer
    /// visible. A claim from an older generation (before a Reattach) is ignored,
    /// so it cannot mutate the new generation.
    /// </summary>
    public void FinalizeShow(int slotIndex, int generation)
    {
        if (_disposed) return;
        if (slotIndex < 0 || slotIndex >= _slots.Length)
            return;
        // A stale generation returns without change, so an old show cannot free a slot of the new
        // generation.
        if (generation != Volatile.Read(ref _generation))
            return;
        Interlocked.Exchange(ref _slots[slotIndex].State, (int)SharedPreviewSlotState.Free);
    }

    internal void SetSlotState(int index, SharedPreviewSlotState state) => Interlocked.Exchange(ref _slots[index].State, (int)state);

    /// <summary>
    /// Destroys the current textures, runs the beforeRecreate hook, then rebuilds
    /// all exportable targets at the new size and starts a new generation.
    /// </summary>
    public void Reattach(int width, int height, TextureFormat format, Action beforeRecreate)
    {
        ArgumentNullException.ThrowIfNull(beforeRecreate);
        ThrowIfDisposed();

        // Old textures are destroyed before the hook runs, with failures ignored; handles are
        // cleared so Dispose does not destroy them again.
        for (int i = 0; i < _slots.Length; i++)
        {
            if (_slots[i].Texture.IsValid)
            {
                try { _rhi.DestroySharedPreviewTexture(_slots[i].Texture); } catch { }
                _slots[i].Texture = default;
            }
        }

        try
        {
            beforeRecreate();
        }
        catch
        {
            // Start a new generation even when the hook throws, so pending show
            // callbacks of the old generation cannot release slots.
            Interlocked.Exchange(ref _latestPendingSlot, -1);
            Interlocked.Increment(ref _generation);
            throw;
        }

        // New textures go into a separate array, so a failed creation never leaves the slots
        // partly replaced.
        var newTextures = new SharedPreviewTexture[_slots.Length];
        try
        {
            for (int i = 0; i < newTextures.Length; i++)
                newTextures[i] = _rhi.CreateSharedPreviewTexture(width, height, format);
        }
        catch
        {
            // Textures created before the failure are destroyed before rethrowing.
            for (int i = 0; i < newTextures.Length; i++)
                if (newTextures[i].IsValid) { try { _rhi.DestroySharedPreviewTexture(newTextures[i]); } catch { } }
            throw;
        }

        for (int i = 0; i < _slots.Length; i++)
        {
            _slots[i].Texture = newTextures[i];
            // Every slot resets to Free, discarding Producing or Showing claims from the old
            // generation.
            Volatile.Write(ref _slots[i].State, (int)SharedPreviewSlotState.Free);
        }
        Interlocked.Exchange(ref _latestPendingSlot, -1);
        // Incremented after the slots are reset, so FinalizeShow calls carrying the old value are
        // ignored.
        Interlocked.Increment(ref _generation);
    }

    public int FinalizeProduce(int slotIndex)
    {
        ThrowIfDisposed();
        if (slotIndex < 0 || slotIndex >= _slots.Length)
            throw new ArgumentOutOfRangeException(nameof(slotIndex));

        var slot = _slots[slotIndex];
        if (Volatile.Read(ref slot.State) != (int)SharedPreviewSlotState.Producing)
            throw new InvalidOperationException($"Only a Producing slot may be finalized; slot {slotIndex} is not Producing.");

        // The write ends before the slot is marked Produced, so the UI can only claim a finished
        // texture.
        _rhi.EndSharedWrite(slot.Texture);
        Volatile.Write(ref slot.State, (int)SharedPreviewSlotState.Produced);
        // Returns the previous pending slot, or -1 if none; that slot now becomes eligible for
        // reclaim.
        return Interlocked.Exchange(ref _latestPendingSlot, slotIndex);
    }

    private void ThrowIfDisposed()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(SharedPreviewTextureRing));
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Textures are released only once; afterwards acquisition fails and FinalizeShow does
        // nothing.
        _disposed = true;
        for (int i = 0; i < _slots.Length; i++)
            if (_slots[i].Texture.IsValid)
            {
                try { _rhi.DestroySharedPreviewTexture(_slots[i].Texture); } catch { }
                _slots[i].Texture = default;
            }
    }
}
