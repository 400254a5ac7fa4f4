using Avalonia.Rendering.Composition;
using Avalonia.Threading;
using RALBENOR.Rendering.Abstractions;
using RALBENOR.Rendering.Rhi;

namespace RALBENOR.Rendering.Outputs;

public sealed partial class AvaloniaPreviewOutput
{
    /// <summary>
    /// Offers a frame like <see cref="TryConsumeSurface(ICanvasSurface)"/>; the out flag reports
    /// that the frame was deferred and <see cref="ReadyAfterDrop"/> will follow.
    /// </summary>
    public bool TryConsumeSurface(ICanvasSurface surface, out bool readyAfterDropFollows)
    {
        bool taken = TryConsumeSurface(surface);
        readyAfterDropFollows = _lastFrameDeferred;
        return taken;
    }

    /// <summary>
    /// Keyed-mutex ring: draws the frame into a free producer slot, marks it produced and queues
    /// a commit job on the UI thread that shows the newest produced slot.
    /// </summary>
    private bool TryPresentToRing(ICanvasSurface surface)
    {
        SharedPreviewTextureRing? ring = _ring;
        IRhi? rhi = _rhi;
        CompositionDrawingSurface? drawingSurface = _drawingSurface;
        if (ring == null || rhi == null || drawingSurface == null)
            return false;

        if (!CanTakeRingFrame(ring, out _) || !ring.TryAcquireProducerSlot(out int slot))
        {
            MarkFrameDeferred();
            return false;
        }

        // A paced preview spends its vsync on this frame.
        if (_pacer != null)
            Interlocked.Exchange(ref _displayTickCounter, 0);

        TextureHandle target = ring.GetSlotTexture(slot).Handle;
        BlitToPreview(rhi, surface.RhiRt, target);
        ring.FinalizeProduce(slot);
        CompleteCaptureFromTexture(target);

        Interlocked.Increment(ref _pendingShows);
        FrameJob job = RentFrameJob();
        job.Owner = this;
        job.Surface = drawingSurface;
        job.Ring = ring;
        job.StartTicks = Environment.TickCount64;
        Dispatcher.UIThread.Post(job.Callback, DispatcherPriority.Render);
        return true;
    }

    /// <summary>
    /// Imported image with semaphores: draws the frame into the shared texture and has the
    /// compositor show it once the render-finished semaphore is signalled. One update is in
    /// flight at a time; the stall watchdog reads its start time.
    /// </summary>
    private bool TryPresentWithSemaphores(ICanvasSurface surface)
    {
        IRhi? rhi = _rhi;
        CompositionDrawingSurface? drawingSurface = _drawingSurface;
        ICompositionImportedGpuImage? image = _importedPreviewImage;
        ICompositionImportedGpuSemaphore? renderFinished = _renderFinishedSemaphore;
        ICompositionImportedGpuSemaphore? compositorDone = _compositorDoneSemaphore;
        if (rhi == null || drawingSurface == null || !CanTakeSemaphoreFrame(out _))
        {
            MarkFrameDeferred();
            return false;
        }

        if (Interlocked.CompareExchange(ref _semaphoreUpdateInFlight, 1, 0) != 0)
        {
            MarkFrameDeferred();
            return false;
        }

        TextureHandle target = _currentSharedTexture.Handle;
        BlitToPreview(rhi, surface.RhiRt, target);
        rhi.FlushCommandQueue();
        CompleteCaptureFromTexture(target);
        Volatile.Write(ref _importedSyncRecoveryStartedMs, Environment.TickCount64);

        Dispatcher.UIThread.Post(() =>
        {
            Task update;
            try
            {
                update = drawingSurface.UpdateWithSemaphoresAsync(image!, renderFinished!, compositorDone!);
            }
            catch (Exception ex)
            {
                update = Task.FromException(ex);
            }

            update.ContinueWith(_ =>
            {
                Volatile.Write(ref _importedSyncRecoveryStartedMs, 0L);
                Volatile.Write(ref _semaphoreUpdateInFlight, 0);
                TryNotifyPacedConsumer();
            }, TaskScheduler.Default);
        }, DispatcherPriority.Render);
        return true;
    }

    /// <summary>
    /// Texture pool: draws the latest canvas surface into a free pool slot and commits that
    /// slot's imported image; the commit outcome moves the slot to Showing or back to Free.
    /// </summary>
    private bool TryCommitLatestPoolSlot()
    {
        IRhi? rhi = _rhi;
        SharedPreviewTexture[]? pool = _sharedPool;
        CompositionDrawingSurface? drawingSurface = _drawingSurface;
        ICanvasSurface? surface = Volatile.Read(ref _currentCanvasSurface);
        if (rhi == null || pool == null || drawingSurface == null || surface == null || !surface.RhiRt.IsValid)
            return false;

        if (!TryClaimFreeSlot(out int slot))
            return false;

        ICompositionImportedGpuImage? image = slot < _importedPreviewImages.Length ? _importedPreviewImages[slot] : null;
        if (slot >= pool.Length || image == null)
        {
            Volatile.Write(ref _slotState[slot], SlotFree);
            return false;
        }

        TextureHandle target = pool[slot].Handle;
        BlitToPreview(rhi, surface.RhiRt, target);
        rhi.FlushCommandQueue();
        CompleteCaptureFromTexture(target);
        _currentPoolSlot = (slot + 1) % SlotCount;

        int epoch = Volatile.Read(ref _slotEpoch);
        Dispatcher.UIThread.Post(() =>
        {
            Task update;
            try
            {
                update = drawingSurface.UpdateAsync(image);
            }
            catch (Exception ex)
            {
                update = Task.FromException(ex);
            }

            update.ContinueWith(t => OnSlotCommitted(slot, epoch, t.Status == TaskStatus.RanToCompletion),
                TaskScheduler.Default);
        }, DispatcherPriority.Render);
        return true;
    }

    /// <summary>
    /// Single shared texture, presented once per display tick: draws the frame under the
    /// texture's shared-write guard and commits it with its keyed mutex or plain update.
    /// </summary>
    private bool TryPresentOnDisplayTick(ICanvasSurface surface)
    {
        IRhi? rhi = _rhi;
        CompositionDrawingSurface? drawingSurface = _drawingSurface;
        ICompositionImportedGpuImage? image = _importedPreviewImage;
        SharedPreviewTexture texture = _currentSharedTexture;
        if (rhi == null || drawingSurface == null || image == null || !texture.IsValid)
            return false;

        if (Interlocked.CompareExchange(ref _surfaceUpdateInFlight, 1, 0) != 0)
        {
            MarkFrameDeferred();
            return false;
        }

        if (!rhi.TryBeginSharedWrite(texture, 0u))
        {
            Volatile.Write(ref _surfaceUpdateInFlight, 0);
            MarkFrameDeferred();
            return false;
        }

        BlitToPreview(rhi, surface.RhiRt, texture.Handle);
        rhi.EndSharedWrite(texture);
        CompleteCaptureFromTexture(texture.Handle);

        Dispatcher.UIThread.Post(() =>
        {
            Task update;
            try
            {
                update = texture.SyncKind == SharedPreviewSyncKind.KeyedMutex
                    ? drawingSurface.UpdateWithKeyedMutexAsync(image, 1, 0)
                    : drawingSurface.UpdateAsync(image);
            }
            catch (Exception ex)
            {
                update = Task.FromException(ex);
            }

            update.ContinueWith(_ =>
            {
                Volatile.Write(ref _surfaceUpdateInFlight, 0);
                TryNotifyPacedConsumer();
            }, TaskScheduler.Default);
        }, DispatcherPriority.Render);
        return true;
    }

    /// <summary>Draws the canvas texture, scaled, over the whole preview texture.</summary>
    private void BlitToPreview(IRhi rhi, TextureHandle source, TextureHandle target)
    {
        var (pipeline, sampler) = rhi.GetBuiltInScaledBlitPipeline(_sharedFormat);
        using ICommandEncoder encoder = rhi.BeginRenderPass(new RenderPassDesc(
            new RenderPassColorAttachment(target, LoadAction.Clear, StoreAction.Store)));
        encoder.SetPipeline(pipeline);
        encoder.SetFragmentTexture(0, source, sampler);
        encoder.Draw(3, 1, 0);
        encoder.End();
    }
}
