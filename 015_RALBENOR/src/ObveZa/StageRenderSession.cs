using System;
using RALBENOR.Rendering.Abstractions;
using RALBENOR.Rendering.Outputs;
using RALBENOR.Rendering.Rhi;
using RALBENOR.Rendering.Stage;
using RALBENOR.Rendering.Stage.Gpu;

namespace RALBENOR.ObveZa;

/// <summary>
/// Draws a <see cref="StageScene"/> through <see cref="StageRenderer"/> and
/// delivers the frame where the caller asked.
///
/// <para>
/// There are two places the frame goes: a zero-copy preview output
/// (<see cref="IZeroCopyPresentation"/>) for the live preview, or a
/// <see cref="ReadbackImage"/> for still images. They are not alternatives
/// inside the drawing - the scene and renderer are the same - so one object
/// holds them and the caller never has to rework what it hands in when the
/// destination changes.
/// </para>
/// </summary>
public sealed class StageRenderSession : IStageFrameSession, IDisposable
{
    /// <summary>
    /// These are the status codes returned by Render. Callers compare against these values, so they
    /// must not be renumbered.
    /// </summary>
    private const int Presented = 0;
    private const int NotReady = 1;
    private const int Throttled = 2;

    private readonly IRhi _rhi;
    private readonly StageRenderer _renderer;
    private readonly IZeroCopyPresentation? _output;
    private readonly ReadbackImage? _readback;
    private RingPresented? _presented;
    private int _frames;
    private bool _disposed;

    public StageRenderSession(IRhi rhi, IZeroCopyPresentation? output, ReadbackImage? readback)
    {
        ArgumentNullException.ThrowIfNull(rhi);
        if (output is null && readback is null)
            throw new ArgumentException(
                "The stage needs somewhere to show: a preview output or a readback image.");

        _rhi = rhi;
        _output = output;
        // When both destinations are given, the preview output wins and the readback image is
        // dropped, so exactly one destination is ever live.
        _readback = output is null ? readback : null;

        // Four render slots.
        _renderer = new StageRenderer(rhi, 4);
    }

    /// <summary>Frames delivered where they were asked for.</summary>
    public int FramesRendered => System.Threading.Volatile.Read(ref _frames);

    /// <summary>
    /// Raised by the preview output when it can take frames again after
    /// dropping one. Never raised for a readback session.
    /// </summary>
    public event Action? ReadyAfterDrop
    {
        // The handler is attached to the output itself, so with no output a subscription is
        // silently discarded.
        add
        {
            if (_output is not null)
                _output.ReadyAfterDrop += value;
        }
        remove
        {
            if (_output is not null)
                _output.ReadyAfterDrop -= value;
        }
    }

    int IStageFrameSession.Render(StageScene scene, ICamera camera, int width, int height)
        => Render(scene, camera, width, height);

    /// <summary>
    /// Draws one frame.
    ///
    /// Status rather than a boolean, because dropping a frame keeps the last
    /// image on screen. When the output was not ready the stage's caller must
    /// repaint; this type does not reach out to do it.
    /// </summary>
    internal int Render(StageScene scene, ICamera camera, int width, int height)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Decide before the draw rather than attempting and then asking whether
        // the attempt happened, so only the frames that can be shown are drawn.
        if (_output is not null && !_output.CanTakeFrame(out var notReady))
            return notReady ? NotReady : Throttled;

        // Borrowed, not owned: the slot stays with the renderer.
        var handle = _renderer.Render(scene, camera, width, height);

        if (_output is not null)
        {
            // The holder is reused across frames and recreated only when the size changes, because
            // Width and Height are fixed once it is constructed.
            var presented = _presented;
            if (presented is null || presented.Width != width || presented.Height != height)
                presented = _presented = new RingPresented(width, height);
            // The handle is rebound every frame, since the renderer may hand back a different ring
            // slot each time.
            presented.Set(handle);

            // The output may still refuse after the draw. The frame then does not count, and the
            // caller repaints as it would for a refusal before the draw.
            if (!_output.TryConsumeSurface(presented, out var wasNotReady))
                return wasNotReady ? NotReady : Throttled;
        }
        else
        {
            // This is non-null here because the constructor keeps the readback only when there is
            // no output, and rejects the case where both are null.
            _readback!.Capture(_rhi, handle, width, height);
        }

        // The counter is interlocked because FramesRendered reads it with Volatile from other
        // threads.
        System.Threading.Interlocked.Increment(ref _frames);
        return Presented;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        // Only the renderer is disposed. The output and readback were passed in, so they stay with
        // the caller.
        _renderer.Dispose();
    }

    /// <summary>
    /// The stage's renders, handed to an IZeroCopyPresentation as a surface.
    ///
    /// Borrowed rather than owned: the slot stays with the
    /// <see cref="StageRenderer"/> that drew it.
    /// </summary>
    private sealed class RingPresented : ICanvasSurface, IDisposable
    {
        public RingPresented(int width, int height)
        {
            Id = Guid.NewGuid();
            Width = width;
            Height = height;
            Alpha = 1;
        }

        public Guid Id { get; }

        // Captured at construction: a resize recreates this holder at the new
        // size.
        public int Width { get; }
        public int Height { get; }
        public TextureHandle RhiRt { get; private set; }
        public double Alpha { get; set; }

        public void Set(TextureHandle handle) => RhiRt = handle;
        /// <summary>
        /// This is empty because the texture belongs to the renderer's slot, not to this holder.
        /// </summary>
        public void Dispose() { }
    }
}
