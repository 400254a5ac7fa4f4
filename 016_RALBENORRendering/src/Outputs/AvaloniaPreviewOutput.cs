/*
 * Shows rendered canvas frames inside an Avalonia window by sharing GPU textures with the Avalonia
 * compositor instead of copying pixels through the CPU. AttachToCompositor creates a probe texture
 * and picks one of three presentation paths from its sync kind, then builds the drawing surface
 * and visual that display it. Producers first ask CanTakeFrame and then hand a surface to
 * TryConsumeSurface, which routes it to the semaphore, pool, ring or display-tick path. Every
 * refusal arms the ReadyAfterDrop signal, and a vsync, a released slot, a resume or a finished
 * rebuild fires it once. SetPreviewResolution and the sync watchdog rebuild resources on the UI
 * thread, while frame capture and rate-limited diagnostics run beside the present path.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Rendering.Composition;
using Avalonia.Threading;
using RALBENOR.Rendering.Abstractions;
using RALBENOR.Rendering.Interop;
using RALBENOR.Rendering.Models;
using RALBENOR.Rendering.Presentation;
using RALBENOR.Rendering.Rhi;
using RALBENOR.Utils;
using RALBENOR.Utils.Analytics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace RALBENOR.Rendering.Outputs;

/// <summary>
/// Output target for Avalonia UI window embedding.
/// Rendered frames reach a <see cref="CompositionSurfaceVisual"/> through shared GPU textures that are
/// imported into the compositor. Three presentation paths are chosen from the sync kind of the shared texture:
/// - keyed mutex: a ring of shared textures committed with <see cref="CompositionDrawingSurface.UpdateWithKeyedMutexAsync"/>;
/// - semaphores: a single shared texture with imported render-finished / compositor-done semaphores;
/// - otherwise: a three-slot pool of shared textures committed with <c>UpdateAsync</c>.
/// On macOS a display link can drive the commits.
/// </summary>
public sealed partial class AvaloniaPreviewOutput : IOutputTarget, IDisposable, IZeroCopyPresentation
{
    private readonly ILogger<AvaloniaPreviewOutput> _logger;
    /// <summary>
    /// Supplied through SetRhi; attach, present, rebuild and capture all give up while it is null.
    /// </summary>
    private IRhi? _rhi;
    private readonly string _id;
    private bool _isActive = true;
    // Runtime preview pause chosen by the app while suspended/minimized.
    private volatile bool _previewPaused;
    /// <summary>
    /// Registered through SetPacer; while set, the ring path waits for one of its vsyncs before
    /// taking a frame.
    /// </summary>
    private IPresentationPacer? _pacer;
    /// <summary>
    /// Set to 1 by HandleVsync. CanTakeRingFrame refuses frames while a pacer is set and this is
    /// still 0.
    /// </summary>
    private int _displayTickCounter;
    /// <summary>
    /// Backs MergeAllCanvases and decides whether MergedCanvasRenderFloor reports the 1920x1080
    /// floor.
    /// </summary>
    private volatile bool _paceAll;

    private const int DefaultWidth = 1280;
    private const int DefaultHeight = 720;
    /// <summary>
    /// Size asked for by the frontend, used by the next attach or rebuild; it can differ from the
    /// live texture size until a rebuild finishes.
    /// </summary>
    private int _requestedWidth = DefaultWidth;
    private int _requestedHeight = DefaultHeight;

    /// <summary>
    /// Inclusive bounds checked by SetPreviewResolution; the 1280x720 defaults fall inside them.
    /// </summary>
    private const int MinPreviewWidth = 320;
    private const int MaxPreviewWidth = 7680;
    private const int MinPreviewHeight = 180;
    private const int MaxPreviewHeight = 4320;
    private const int MergedFloorWidth = 1920;
    private const int MergedFloorHeight = 1080;

    private Compositor? _compositor;
    private ICompositionGpuInterop? _compositionGpuInterop;
    private ICompositionImportedGpuImage? _importedPreviewImage;
    private CompositionDrawingSurface? _drawingSurface;
    private CompositionSurfaceVisual? _surfaceVisual;
    /// <summary>
    /// Valid in the semaphore path and in the single-texture rebuild branch; default otherwise, and
    /// ReleaseResources resets it to default.
    /// </summary>
    private SharedPreviewTexture _currentSharedTexture;
    /// <summary>
    /// Non-null only in the three-slot pool path, and CanTakeFrame and ConsumeSurfaceCore use that
    /// to pick the path.
    /// </summary>
    private SharedPreviewTexture[]? _sharedPool;
    private ICompositionImportedGpuImage?[] _importedPreviewImages = [];
    /// <summary>
    /// Index where TryClaimFreeSlot starts its round-robin scan; reset to 0 whenever the pool is
    /// created.
    /// </summary>
    private int _currentPoolSlot;
    private ICanvasSurface? _currentCanvasSurface;
    /// <summary>
    /// Set only at the end of a successful attach and cleared first in ReleaseResources, so
    /// presents and rebuilds never see a half-built surface as attached.
    /// </summary>
    private volatile bool _isAttached;

    // Slot lifecycle: 0=Free, 1=Dropped(claimed for a commit), 2=Showing(committed to Avalonia).
    private const int SlotCount = 3;
    private const int SlotFree = 0;
    private const int SlotDropped = 1;
    private const int SlotShowing = 2;
    /// <summary>
    /// One entry per pool slot, changed only through Interlocked or Volatile calls because claims
    /// and commit callbacks can run on different threads.
    /// </summary>
    private readonly int[] _slotState = new int[SlotCount];
    /// <summary>
    /// Slot last committed and marked Showing, or -1 when none is showing; OnSlotCommitted frees it
    /// when a newer slot commits.
    /// </summary>
    private int _latestDroppedSlot = -1;
    /// <summary>
    /// Bumped by ResetSlotStates so commit callbacks that started before a reset are ignored by
    /// OnSlotCommitted.
    /// </summary>
    private int _slotEpoch;
    private volatile bool _displayLinkAttached;
    /// <summary>
    /// Kept true from scheduling until the posted rebuild's finally block; present and CanTakeFrame
    /// defer frames while it is set.
    /// </summary>
    private volatile bool _rebuildInProgress;

    /// <summary>
    /// 1 when a display-link tick is waiting to be used; TryTakeDisplayTick swaps it back to 0 so
    /// each tick is taken once.
    /// </summary>
    private int _displayTickReady;
    /// <summary>
    /// Target time of the latest display-link tick in nanoseconds, as reported by the native
    /// display link.
    /// </summary>
    private long _displayTargetNs;
    /// <summary>
    /// Native tick count seen by the last PollDisplayLink; a different count means a new tick.
    /// </summary>
    private ulong _lastDisplayLinkTick;
    /// <summary>
    /// Non-null only in the keyed mutex path; holds RingSlotCount shared textures, with one
    /// imported image each in _ringImages.
    /// </summary>
    private SharedPreviewTextureRing? _ring;
    private ICompositionImportedGpuImage?[] _ringImages = [];
    private const int RingSlotCount = 4;
    /// <summary>
    /// Pixel size of the live shared textures; 0 when none exist, which makes SharedPixelWidth and
    /// SharedPixelHeight fall back to the defaults.
    /// </summary>
    private int _texturePixelWidth;
    private int _texturePixelHeight;
    private int _surfaceUpdateInFlight;
    private ICompositionImportedGpuSemaphore? _renderFinishedSemaphore;
    private ICompositionImportedGpuSemaphore? _compositorDoneSemaphore;
    /// <summary>
    /// Non-zero while a semaphore-path commit is outstanding; CanTakeSemaphoreFrame refuses frames
    /// until it returns to 0.
    /// </summary>
    private int _semaphoreUpdateInFlight;
    /// <summary>
    /// Millisecond tick at which a semaphore commit began waiting; 0 turns the stall timeout in
    /// IsSemaphoreUpdatePending off.
    /// </summary>
    private long _importedSyncRecoveryStartedMs;
    /// <summary>
    /// Once set, the semaphore path refuses all frames until a rebuild imports new resources or the
    /// output is released.
    /// </summary>
    private volatile bool _importedSyncWatchdogTripped;
    private const int DropDiagLogIntervalMs = 2000;
    private const int SemaphoreStallTimeoutMs = 1000;
    private const int SlowCommitThresholdMs = 35;
    private const int LongGapThresholdMs = 50;
    /// <summary>
    /// Format of the semaphore-path texture, read by capture to choose RGBA or BGRA bitmap layout.
    /// </summary>
    private TextureFormat _sharedFormat = TextureFormat.Bgra8;

    // Diagnostic counters, logged and reset by LogDropDiagnostics.
    private int _dropSpinSleeps;
    private int _dropSpinYields;
    private int _dropFailedCommits;
    private int _pausedSkips;
    private long _dropDiagLastLogMs;
    /// <summary>
    /// 1 when a refused caller is waiting for ReadyAfterDrop; TryNotifyPacedConsumer clears it
    /// while raising the event.
    /// </summary>
    private int _readyAfterDropArmed;
    private bool _lastFrameDeferred;
    private bool _pendingPresent;
    private int _dropSlotsScanned;
    private int _dropStaleHits;
    private int _commitCount;
    private int _commitLatencyMsMax;
    private long _commitLatencyMsSum;
    private long _diagWindowStartMs;
    private int _dropPendingCommit;
    private int _dropCommittedCommits;
    private int _displayLinkPresents;
    private int _displayLinkMisses;
    private long _displayTicks;
    private long _displayDriftMsMax;
    private long _lastDisplayTickMs;
    private long _displayIntervalMsSum;
    private int _displayIntervalCount;
    private int _displayIntervalMsMin = int.MaxValue;
    private int _displayIntervalMsMax;
    private long _lastCommitMs;
    private long _commitIntervalMsSum;
    private int _commitIntervalCount;
    private int _commitIntervalMsMin = int.MaxValue;
    private int _commitIntervalMsMax;
    private int _lastReclaimCount;
    /// <summary>
    /// Ring commits queued or running; CanTakeRingFrame refuses at MaxPendingShows, so at most two
    /// ring commits overlap.
    /// </summary>
    private int _pendingShows;
    private const int MaxPendingShows = 2;

    /// <summary>
    /// Guards only the swap of _pendingCapture, so a capture request, its timeout and the
    /// present-side completion each take or replace it atomically.
    /// </summary>
    private readonly object _captureLock = new();
    private TaskCompletionSource<WriteableBitmap?>? _pendingCapture;

    public AvaloniaPreviewOutput(ILogger<AvaloniaPreviewOutput>? logger = null)
    {
        // With no logger given, a no-op logger keeps every log call valid.
        _logger = logger ?? NullLogger<AvaloniaPreviewOutput>.Instance;
    }

    public void SetRhi(IRhi rhi) => _rhi = rhi;

    /// <summary>
    /// Required at construction and used as the label in every log line and diagnostic line.
    /// </summary>
    public required string Id { get => _id; init => _id = value; }
    public OutputType Type => OutputType.Internal;
    public bool IsActive { get => _isActive; set => _isActive = value; }
    public bool IsVisible => true;
    public int Priority => 70;

    /// <summary>
    /// Pauses or resumes preview presentation. While paused, offered frames are skipped.
    /// </summary>
    public void SetPreviewPaused(bool paused)
    {
        _previewPaused = paused;
        // Resuming wakes a producer that was waiting for the preview.
        if (!paused) TryNotifyPacedConsumer();
        Breadcrumbs.Drop("Preview", paused ? "Preview paused" : "Preview resumed", null);

        // On macOS the native preview display link is paused and resumed with the preview, taking
        // 1 or 0.
        if (OperatingSystem.IsMacOS())
            RalbenorRendererInterop.SetPreviewDisplayLinkPaused(paused ? 1 : 0);
    }

    /// <summary>Registers this output with a display pacer; every vsync re-arms a waiting producer.</summary>
    public void SetPacer(IPresentationPacer? pacer)
    {
        // The old pacer is unhooked first so a switch never leaves two pacers driving HandleVsync.
        if (_pacer != null)
            _pacer.OnVsync -= HandleVsync;
        _pacer = pacer;
        if (pacer != null)
            pacer.OnVsync += HandleVsync;
        Breadcrumbs.Drop("Preview", pacer != null ? "Pacer registered" : "Pacer cleared", pacer?.Kind.ToString());
    }

    private void HandleVsync(PacerVsyncEventArgs _)
    {
        // Writing 1 rather than incrementing collapses any number of vsyncs into one ready signal.
        Interlocked.Exchange(ref _displayTickCounter, 1);
        TryNotifyPacedConsumer();
    }

    public bool MergeAllCanvases
    {
        get => _paceAll;
        set => _paceAll = value;
    }

    public (int Width, int Height) MergedCanvasRenderFloor => _paceAll
        ? (MergedFloorWidth, MergedFloorHeight)
        : (0, 0);

    public int RequestedWidth => _requestedWidth;
    public int RequestedHeight => _requestedHeight;

    public void Initialize()
    {
    }

    /// <summary>
    /// Updates the requested shared preview size from the frontend.
    /// A same-size call is a no-op; while attached, the preview resources are rebuilt at the new size.
    /// </summary>
    public void SetPreviewResolution(int width, int height)
    {
        // The equality check runs before the range check, so repeating the current size never
        // throws even if it was set some other way.
        if (width == _requestedWidth && height == _requestedHeight)
        {
            return;
        }

        // Bounds are inclusive: 320x180 and 7680x4320 pass, while 319x720 or 1280x4321 throw
        // ArgumentOutOfRangeException.
        if (width < MinPreviewWidth ||
            width > MaxPreviewWidth ||
            height < MinPreviewHeight ||
            height > MaxPreviewHeight)
        {
            throw new ArgumentOutOfRangeException($"Requested preview size {width}x{height} is outside the supported range.");
        }

        _logger.LogInformation(
            "Avalonia output requested preview resolution change from {OldWidth}x{OldHeight} to {NewWidth}x{NewHeight}",
            _requestedWidth,
            _requestedHeight,
            width,
            height);

        _requestedWidth = width;
        _requestedHeight = height;

        // While detached the new size is only stored and is used by the next AttachToCompositor.
        if (_isAttached)
        {
            ScheduleRebuild(width, height);
        }
    }

    /// <summary>
    /// Active shared preview texture width, or the default width while no texture exists.
    /// </summary>
    public int SharedPixelWidth => _texturePixelWidth <= 0 ? DefaultWidth : _texturePixelWidth;

    /// <summary>
    /// Active shared preview texture height, or the default height while no texture exists.
    /// </summary>
    public int SharedPixelHeight => _texturePixelHeight <= 0 ? DefaultHeight : _texturePixelHeight;

    /// <summary>
    /// Raised once the shared preview resources have been rebuilt at a new size.
    /// </summary>
    public event Action? SharedSizeChanged;

    private void CaptureCanvasSize()
    {
        // Copies the single shared texture's size into the fields that size the visual, imports
        // and capture.
        _texturePixelWidth = _currentSharedTexture.Width;
        _texturePixelHeight = _currentSharedTexture.Height;
    }

    private void CaptureCanvasSizeFromResult()
    {
        // Takes the size from pool slot 0 and leaves the fields unchanged when no pool exists.
        if (_sharedPool == null || _sharedPool.Length == 0)
        {
            return;
        }

        _texturePixelWidth = _sharedPool[0].Width;
        _texturePixelHeight = _sharedPool[0].Height;
    }

    /// <summary>
    /// Called when the Avalonia native control host attaches. Obtains the compositor's GPU interop,
    /// creates the shared preview resources that match the texture sync kind, and returns the visual
    /// that shows them.
    /// </summary>
    public async Task<CompositionSurfaceVisual?> AttachToCompositor(Compositor compositor)
    {
        ArgumentNullException.ThrowIfNull(compositor);

        // A second attach returns the existing visual without rebuilding anything.
        if (_isAttached)
            return _surfaceVisual;

        if (_rhi == null)
        {
            _logger.LogWarning("Output {Id}: Cannot attach - RHI not set", Id);
            return null;
        }

        // ConfigureAwait(true) resumes on the captured context, so the rest of attach runs where
        // it was called.
        var gpuInterop = await compositor.TryGetCompositionGpuInterop().ConfigureAwait(true);
        if (gpuInterop == null)
        {
            _logger.LogWarning("Output {Id}: Compositor does not expose CompositionGpuInterop", Id);
            return null;
        }

        _compositor = compositor;
        _compositionGpuInterop = gpuInterop;

        try
        {
            // The probe is created at the requested size in BGRA, and its SyncKind picks the
            // presentation path below.
            var probe = _rhi.CreateSharedPreviewTexture(_requestedWidth, _requestedHeight, TextureFormat.Bgra8);
            if (!probe.IsValid)
            {
                _logger.LogWarning("Output {Id}: Failed to create shared preview texture", Id);
                return null;
            }

            // An image handle type the compositor cannot import rules out every path, so the probe
            // is destroyed and attach fails.
            if (!gpuInterop.SupportedImageHandleTypes.Contains(probe.ImageHandleType))
            {
                _logger.LogWarning(
                    "Output {Id}: Composition GPU interop does not support image handle type {HandleType}",
                    Id, probe.ImageHandleType);
                _rhi.DestroySharedPreviewTexture(probe);
                return null;
            }

            // Keyed mutex path: the probe is dropped and a ring of RingSlotCount textures at the
            // requested size replaces it.
            if (probe.SyncKind == SharedPreviewSyncKind.KeyedMutex)
            {
                _rhi.DestroySharedPreviewTexture(probe);
                _ring = new SharedPreviewTextureRing(_rhi, RingSlotCount, _requestedWidth, _requestedHeight, TextureFormat.Bgra8);
                _texturePixelWidth = _requestedWidth;
                _texturePixelHeight = _requestedHeight;
                _ringImages = new ICompositionImportedGpuImage?[RingSlotCount];
                // Each ring slot is imported once here; FrameJob later commits these images by
                // slot index.
                for (int i = 0; i < RingSlotCount; i++)
                {
                    var slot = _ring.GetSlotTexture(i);
                    _ringImages[i] = gpuInterop.ImportImage(
                        new PlatformHandle(slot.NativeImageHandle, slot.ImageHandleType),
                        new PlatformGraphicsExternalImageProperties
                        {
                            Width = _texturePixelWidth,
                            Height = _texturePixelHeight,
                            Format = PlatformGraphicsExternalImageFormat.B8G8R8A8UNorm,
                            TopLeftOrigin = true
                        });
                }
            }
            else if (probe.SyncKind == SharedPreviewSyncKind.Semaphores)
            {
                // The probe itself becomes the presented texture; TryCreateGpuImportedSurface
                // destroys it if any import step fails.
                if (!TryCreateGpuImportedSurface(gpuInterop, probe))
                {
                    return null;
                }
            }
            else
            {
                // Fallback path: the probe is dropped and a three-slot pool is created and
                // imported, one image per slot.
                _rhi.DestroySharedPreviewTexture(probe);
                _sharedPool = _rhi.CreateSharedPreviewPool(_requestedWidth, _requestedHeight, TextureFormat.Bgra8);
                CaptureCanvasSizeFromResult();
                _importedPreviewImages = new ICompositionImportedGpuImage?[SlotCount];
                for (int i = 0; i < SlotCount; i++)
                {
                    var texture = _sharedPool[i];
                    _importedPreviewImages[i] = gpuInterop.ImportImage(
                        new PlatformHandle(texture.NativeImageHandle, texture.ImageHandleType),
                        new PlatformGraphicsExternalImageProperties
                        {
                            Width = _texturePixelWidth,
                            Height = _texturePixelHeight,
                            Format = PlatformGraphicsExternalImageFormat.B8G8R8A8UNorm,
                            TopLeftOrigin = true
                        });
                }
                _currentPoolSlot = 0;
                // Marks every slot Free and bumps the epoch so the new pool starts with nothing
                // showing.
                ResetSlotStates();
            }

            // The visual is sized in texture pixels, so a 1280x720 texture gives a 1280x720
            // visual.
            _drawingSurface = _compositor.CreateDrawingSurface();
            _surfaceVisual = _compositor.CreateSurfaceVisual();
            _surfaceVisual.Surface = _drawingSurface;
            _surfaceVisual.Size = new Vector(_texturePixelWidth, _texturePixelHeight);
            _isAttached = true;
            return _surfaceVisual;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Output {Id}: Failed to attach to compositor", Id);
            // DetachFromCompositor releases whatever this attach had created before the exception.
            DetachFromCompositor();
            return null;
        }
    }

    /// <summary>
    /// Sets up the semaphore path for one texture: checks that the compositor supports the
    /// semaphore handle type and semaphore sync, then imports the image and both semaphores. It
    /// owns the texture: every failure destroys it and returns false, and only full success stores
    /// the texture and imports in the fields.
    /// </summary>
    private bool TryCreateGpuImportedSurface(
        ICompositionGpuInterop gpuInterop,
        in SharedPreviewTexture texture)
    {
        if (_rhi == null)
        {
            return false;
        }

        string handleType = texture.SemaphoreHandleType;
        // A null or empty handle type, or one the compositor does not list, rules this path out.
        if (string.IsNullOrEmpty(handleType)
            || !gpuInterop.SupportedSemaphoreTypes.Contains(handleType))
        {
            _logger.LogWarning(
                "Output {Id}: Composition GPU interop does not support shared preview semaphore type {HandleType}",
                Id, handleType ?? "<unknown>");
            _rhi.DestroySharedPreviewTexture(texture);
            return false;
        }

        // The compositor must be able to synchronize this image handle type with semaphores, or
        // commits could not wait on render completion.
        var capabilities = gpuInterop.GetSynchronizationCapabilities(texture.ImageHandleType);
        if (!capabilities.HasFlag(CompositionGpuImportedImageSynchronizationCapabilities.Semaphores))
        {
            _logger.LogWarning(
                "Output {Id}: Composition GPU interop cannot wait on preview semaphores ({Capabilities}) for {ImageHandleType}",
                Id,
                capabilities,
                texture.ImageHandleType);
            _rhi.DestroySharedPreviewTexture(texture);
            return false;
        }

        ICompositionImportedGpuImage? importedImage = null;
        ICompositionImportedGpuSemaphore? renderFinishedSemaphore = null;
        ICompositionImportedGpuSemaphore? compositorDoneSemaphore = null;
        try
        {
            // Unlike the other paths, this import uses the texture's own format and memory size
            // instead of fixed BGRA.
            importedImage = gpuInterop.ImportImage(
                new PlatformHandle(texture.NativeImageHandle, texture.ImageHandleType),
                new PlatformGraphicsExternalImageProperties
                {
                    Width = texture.Width,
                    Height = texture.Height,
                    Format = ToExternalImageFormat(texture.Format),
                    MemorySize = texture.MemorySize,
                    MemoryOffset = 0,
                    TopLeftOrigin = true
                });
            // Each native handle is handed back to the RHI right after its import succeeds.
            _rhi.ReleaseSharedPreviewHandle(texture, texture.NativeImageHandle);

            renderFinishedSemaphore = gpuInterop.ImportSemaphore(
                new PlatformHandle(texture.RenderFinishedSemaphoreHandle, handleType));
            _rhi.ReleaseSharedPreviewHandle(texture, texture.RenderFinishedSemaphoreHandle);

            compositorDoneSemaphore = gpuInterop.ImportSemaphore(
                new PlatformHandle(texture.CompositorDoneSemaphoreHandle, handleType));
            _rhi.ReleaseSharedPreviewHandle(texture, texture.CompositorDoneSemaphoreHandle);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Output {Id}: Failed to import shared preview semaphores", Id);

            // Cleanup disposes whatever was imported, last import first, before the texture is
            // destroyed.
            if (compositorDoneSemaphore != null)
            {
                try { _ = compositorDoneSemaphore.DisposeAsync(); } catch { }
            }
            if (renderFinishedSemaphore != null)
            {
                try { _ = renderFinishedSemaphore.DisposeAsync(); } catch { }
            }
            if (importedImage != null)
            {
                try { _ = importedImage.DisposeAsync(); } catch { }
            }

            _rhi.DestroySharedPreviewTexture(texture);
            return false;
        }

        // Fields change only after all three imports succeeded, so a failed attempt leaves no
        // partial state behind.
        _currentSharedTexture = texture;
        _importedPreviewImage = importedImage;
        _renderFinishedSemaphore = renderFinishedSemaphore;
        _compositorDoneSemaphore = compositorDoneSemaphore;
        _sharedFormat = texture.Format;
        CaptureCanvasSize();
        // A new surface starts with no commit in flight and the watchdog clear, so the semaphore
        // path can take frames again.
        Volatile.Write(ref _semaphoreUpdateInFlight, 0);
        _importedSyncRecoveryStartedMs = 0;
        _importedSyncWatchdogTripped = false;
        Breadcrumbs.Drop(
            "Preview",
            "GpuImportImageTyped",
            $"{texture.Width}x{texture.Height} {texture.Format}");
        return true;
    }

    /// <summary>
    /// Awaits disposal of both semaphores and the image in turn, so a rebuild can destroy the
    /// texture afterwards; disposal errors are ignored.
    /// </summary>
    private async Task ReleaseSemaphoreSurfaceAsync()
    {
        if (_compositorDoneSemaphore != null)
        {
            try { await _compositorDoneSemaphore.DisposeAsync().ConfigureAwait(true); } catch { }
            _compositorDoneSemaphore = null;
        }

        if (_renderFinishedSemaphore != null)
        {
            try { await _renderFinishedSemaphore.DisposeAsync().ConfigureAwait(true); } catch { }
            _renderFinishedSemaphore = null;
        }

        if (_importedPreviewImage != null)
        {
            try { await _importedPreviewImage.DisposeAsync().ConfigureAwait(true); } catch { }
            _importedPreviewImage = null;
        }
    }

    /// <summary>
    /// Only Rgba8 maps to the RGBA external format; every other texture format is imported as BGRA.
    /// </summary>
    private static PlatformGraphicsExternalImageFormat ToExternalImageFormat(TextureFormat format)
    {
        return format == TextureFormat.Rgba8
            ? PlatformGraphicsExternalImageFormat.R8G8B8A8UNorm
            : PlatformGraphicsExternalImageFormat.B8G8R8A8UNorm;
    }

    public void DetachFromCompositor()
    {
        ReleaseResources();
    }

    /// <summary>
    /// Tears down the resources of all three paths whatever path is active, so it is safe after a
    /// partial attach. Image and semaphore disposals are started without waiting for them.
    /// </summary>
    private void ReleaseResources()
    {
        // The display link is stopped first so no tick tries to commit into resources being freed.
        DetachDisplayLink();
        _isAttached = false;
        _surfaceVisual = null;

        if (_drawingSurface != null)
        {
            try { _drawingSurface.Dispose(); } catch { }
            _drawingSurface = null;
        }

        for (int i = 0; i < _ringImages.Length; i++)
        {
            var image = _ringImages[i];
            if (image != null)
            {
                try { _ = image.DisposeAsync(); } catch { }
            }

            _ringImages[i] = null;
        }

        _ringImages = [];

        if (_ring != null)
        {
            try { _ring.Dispose(); } catch { }
            _ring = null;
            // Reclaim and pending-show counters belong to the ring and restart with it.
            _lastReclaimCount = 0;
            _pendingShows = 0;
        }

        if (_renderFinishedSemaphore != null)
        {
            try { _ = _renderFinishedSemaphore.DisposeAsync(); } catch { }
            _renderFinishedSemaphore = null;
        }

        if (_compositorDoneSemaphore != null)
        {
            try { _ = _compositorDoneSemaphore.DisposeAsync(); } catch { }
            _compositorDoneSemaphore = null;
        }

        Volatile.Write(ref _semaphoreUpdateInFlight, 0);
        _importedSyncRecoveryStartedMs = 0;
        _importedSyncWatchdogTripped = false;
        _sharedFormat = TextureFormat.Bgra8;

        if (_importedPreviewImage != null)
        {
            try { _ = _importedPreviewImage.DisposeAsync(); } catch { }
            _importedPreviewImage = null;
        }

        // Only the semaphore path or a rebuilt single texture leaves a valid texture here.
        if (_currentSharedTexture.IsValid && _rhi != null)
        {
            try { _rhi.DestroySharedPreviewTexture(_currentSharedTexture); } catch { }
            _currentSharedTexture = default;
        }

        if (_importedPreviewImages != null && _importedPreviewImages.Length > 0)
        {
            for (int i = 0; i < _importedPreviewImages.Length; i++)
            {
                var image = _importedPreviewImages[i];
                if (image != null)
                {
                    try { _ = image.DisposeAsync(); } catch { }
                }

                _importedPreviewImages[i] = null;
            }

            _importedPreviewImages = [];
        }

        if (_sharedPool != null && _rhi != null)
        {
            try { _rhi.DestroySharedPreviewPool(_sharedPool); } catch { }
            _sharedPool = null;
        }

        // Bumping the epoch makes any pool commit callback still running ignore its result.
        ResetSlotStates();
        Volatile.Write<ICanvasSurface?>(ref _currentCanvasSurface, null);
        _compositionGpuInterop = null;
        _compositor = null;
        // Zero sizes make SharedPixelWidth and SharedPixelHeight report the defaults until the
        // next attach.
        _texturePixelWidth = 0;
        _texturePixelHeight = 0;
    }

    /// <summary>
    /// Rebuilds the shared preview resources at the given size on the UI thread. A request made while a
    /// rebuild is running is picked up when that rebuild finishes.
    /// </summary>
    private void ScheduleRebuild(int width, int height)
    {
        // Only one rebuild runs at a time; a request made meanwhile is handled by the finally
        // block, which compares the requested size with the size just built.
        if (_rebuildInProgress)
        {
            return;
        }

        _rebuildInProgress = true;
        // Compositor and interop are captured now; without both there is nothing to rebuild into,
        // so the flag is cleared again.
        var compositor = _compositor;
        var interop = _compositionGpuInterop;
        if (compositor == null || interop == null)
        {
            _rebuildInProgress = false;
            return;
        }

        // The path is chosen from the state at scheduling time, because the posted work changes
        // these fields.
        bool hasRing = _ring != null;
        bool hasPool = _sharedPool != null;
        bool hasSemaphoreTexture = _currentSharedTexture.IsValid && _currentSharedTexture.SyncKind == SharedPreviewSyncKind.Semaphores;

        // The rebuild runs on the UI thread at background priority; every early return still goes
        // through the finally block.
        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                // Ring path: old images are disposed before the ring reattaches its textures at
                // the new size, then each slot is imported again.
                if (hasRing)
                {
                    var ring = _ring!;
                    for (int i = 0; i < _ringImages.Length; i++)
                    {
                        var image = _ringImages[i];
                        if (image != null)
                        {
                            try { await image.DisposeAsync().ConfigureAwait(true); } catch { }
                        }

                        _ringImages[i] = null;
                    }

                    // The ring keeps its slots and re-creates their textures at the new size; the
                    // callback passed does nothing.
                    ring.Reattach(width, height, TextureFormat.Bgra8, static () => { });
                    _texturePixelWidth = width;
                    _texturePixelHeight = height;
                    for (int i = 0; i < RingSlotCount; i++)
                    {
                        var slot = ring.GetSlotTexture(i);
                        _ringImages[i] = interop.ImportImage(
                            new PlatformHandle(slot.NativeImageHandle, slot.ImageHandleType),
                            new PlatformGraphicsExternalImageProperties
                            {
                                Width = _texturePixelWidth,
                                Height = _texturePixelHeight,
                                Format = PlatformGraphicsExternalImageFormat.B8G8R8A8UNorm,
                                TopLeftOrigin = true
                            });
                    }
                }
                else if (hasPool)
                {
                    // Pool path: the old imports are disposed and the pool destroyed before a new
                    // three-slot pool is created at the new size.
                    var oldImages = _importedPreviewImages;
                    if (oldImages != null && oldImages.Length > 0)
                    {
                        for (int i = 0; i < _importedPreviewImages.Length; i++)
                        {
                            var image = _importedPreviewImages[i];
                            if (image != null)
                            {
                                try { await image.DisposeAsync().ConfigureAwait(true); } catch { }
                            }

                            _importedPreviewImages[i] = null;
                        }
                    }

                    if (_sharedPool != null && _rhi != null)
                    {
                        try { _rhi.DestroySharedPreviewPool(_sharedPool); } catch { }
                    }
                    // The field is cleared even when destroy failed or no RHI exists, so the old
                    // pool is never imported again.
                    _sharedPool = null;

                    if (_rhi == null)
                    {
                        return;
                    }

                    _sharedPool = _rhi.CreateSharedPreviewPool(width, height, TextureFormat.Bgra8);
                    CaptureCanvasSizeFromResult();
                    _importedPreviewImages = new ICompositionImportedGpuImage?[SlotCount];
                    for (int i = 0; i < SlotCount; i++)
                    {
                        var texture = _sharedPool[i];
                        _importedPreviewImages[i] = interop.ImportImage(
                            new PlatformHandle(texture.NativeImageHandle, texture.ImageHandleType),
                            new PlatformGraphicsExternalImageProperties
                            {
                                Width = _texturePixelWidth,
                                Height = _texturePixelHeight,
                                Format = PlatformGraphicsExternalImageFormat.B8G8R8A8UNorm,
                                TopLeftOrigin = true
                            });
                    }
                    _currentPoolSlot = 0;
                    // New pool slots start Free with a new epoch, so commits from the old pool
                    // cannot mark them Showing.
                    ResetSlotStates();
                }
                else if (hasSemaphoreTexture)
                {
                    // Semaphore path: imports are released, the old texture destroyed, and a new
                    // texture built and imported through TryCreateGpuImportedSurface.
                    await ReleaseSemaphoreSurfaceAsync().ConfigureAwait(true);
                    if (_rhi == null)
                    {
                        return;
                    }

                    if (_currentSharedTexture.IsValid)
                    {
                        try { _rhi.DestroySharedPreviewTexture(_currentSharedTexture); } catch { }
                        _currentSharedTexture = default;
                    }

                    SharedPreviewTexture texture;
                    try
                    {
                        texture = _rhi.CreateSharedPreviewTexture(width, height, TextureFormat.Bgra8);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Output {Id}: Failed to recreate shared preview texture at {Width}x{Height}", Id, width, height);
                        return;
                    }

                    if (!texture.IsValid)
                    {
                        // An invalid texture ends the rebuild with no surface; the semaphore frame
                        // checks then refuse frames because the imports are null.
                        return;
                    }

                    if (!TryCreateGpuImportedSurface(interop, texture))
                    {
                        return;
                    }
                }
                else
                {
                    // Single-texture branch: the old import is dropped and the texture re-created
                    // unless it already has the target size.
                    if (_importedPreviewImage != null)
                    {
                        try { await _importedPreviewImage.DisposeAsync().ConfigureAwait(true); } catch { }
                        _importedPreviewImage = null;
                    }

                    if (!TryRecreateSharedTexture(width, height))
                    {
                        return;
                    }

                    CaptureCanvasSize();
                    _importedPreviewImage = interop.ImportImage(
                        new PlatformHandle(_currentSharedTexture.NativeImageHandle, _currentSharedTexture.ImageHandleType),
                        new PlatformGraphicsExternalImageProperties
                        {
                            Width = _texturePixelWidth,
                            Height = _texturePixelHeight,
                            Format = PlatformGraphicsExternalImageFormat.B8G8R8A8UNorm,
                            TopLeftOrigin = true
                        });
                }

                // The visual follows the texture size, so a rebuild to 1920x1080 resizes it to
                // 1920x1080.
                if (_surfaceVisual != null)
                {
                    _surfaceVisual.Size = new Vector(_texturePixelWidth, _texturePixelHeight);
                }

                // Raised only when the rebuild reached this point; each early return skips it.
                SharedSizeChanged?.Invoke();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Output {Id}: Failed to rebuild preview resources", Id);
            }
            finally
            {
                _rebuildInProgress = false;
                // If the request changed while this rebuild ran, another rebuild at the latest
                // size follows; otherwise a waiting producer is woken now that frames can flow.
                if (_isAttached && (_requestedWidth != width || _requestedHeight != height))
                {
                    ScheduleRebuild(_requestedWidth, _requestedHeight);
                }
                else
                {
                    TryNotifyPacedConsumer();
                }
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Returns true without doing anything when the texture already exists at this size; otherwise
    /// replaces it and reports whether the new one is valid.
    /// </summary>
    private bool TryRecreateSharedTexture(int width, int height)
    {
        if (_rhi == null)
        {
            return false;
        }

        if (_currentSharedTexture.IsValid && _texturePixelWidth == width && _texturePixelHeight == height)
        {
            return true;
        }

        if (_currentSharedTexture.IsValid)
        {
            try { _rhi.DestroySharedPreviewTexture(_currentSharedTexture); } catch { }
            _currentSharedTexture = default;
        }

        try
        {
            // A throw leaves the field at default, and the method returns false.
            _currentSharedTexture = _rhi.CreateSharedPreviewTexture(width, height, TextureFormat.Bgra8);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Output {Id}: Failed to create shared texture at {Width}x{Height}", Id, width, height);
            _currentSharedTexture = default;
            return false;
        }

        if (_currentSharedTexture.IsValid)
        {
            CaptureCanvasSize();
        }

        return _currentSharedTexture.IsValid;
    }

    public void ConsumeSurface(ICanvasSurface surface) => TryConsumeSurface(surface);

    /// <summary>
    /// Entry point for producers: returns true when the frame was handed to the active path. It
    /// returns false when inactive, paused, detached, missing an RHI or given an invalid render
    /// target.
    /// </summary>
    public bool TryConsumeSurface(ICanvasSurface surface)
    {
        // Cleared on every call so it only reflects this frame.
        _lastFrameDeferred = false;
        if (!IsActive || !IsVisible)
            return false;

        // A paused frame is counted and marked deferred so ReadyAfterDrop fires on resume.
        if (_previewPaused)
        {
            _pausedSkips++;
            MarkFrameDeferred();
            // Re-checking after arming covers a resume that happened between the first check and
            // the arm, which would otherwise leave the signal pending.
            if (!_previewPaused)
                TryNotifyPacedConsumer();
            return false;
        }

        if (surface == null || _rhi == null)
            return false;
        if (!_isAttached)
            return false;
        if (!surface.RhiRt.IsValid)
            return false;

        return ConsumeSurfaceCore(surface);
    }

    /// <summary>
    /// True when a new frame can be presented now. When false, <paramref name="readyAfterDropFollows"/>
    /// tells whether <see cref="ReadyAfterDrop"/> will be raised once presentation can continue.
    /// </summary>
    public bool CanTakeFrame(out bool readyAfterDropFollows)
    {
        readyAfterDropFollows = false;
        if (!IsActive || !IsVisible)
            return false;

        if (_previewPaused)
        {
            readyAfterDropFollows = true;
            ArmReadyAfterDrop();
            if (!_previewPaused)
                TryNotifyPacedConsumer();
            return false;
        }

        if (_rhi == null || !_isAttached || _drawingSurface == null)
            return false;

        // The same arm-then-recheck pattern as pause: a rebuild that finished in between triggers
        // the notification at once.
        if (_rebuildInProgress)
        {
            readyAfterDropFollows = true;
            ArmReadyAfterDrop();
            if (!_rebuildInProgress)
                TryNotifyPacedConsumer();
            return false;
        }

        // A valid texture with semaphore sync means the semaphore path is active.
        if (_currentSharedTexture.IsValid && _currentSharedTexture.SyncKind == SharedPreviewSyncKind.Semaphores)
            return CanTakeSemaphoreFrame(out readyAfterDropFollows);

        if (_sharedPool != null)
        {
            // With the display link attached, ticks drive pool commits, so frames are always
            // accepted here.
            if (_displayLinkAttached || HasFreeSlot)
                return true;

            readyAfterDropFollows = true;
            ArmReadyAfterDrop();
            if (HasFreeSlot)
                TryNotifyPacedConsumer();
            return false;
        }

        // A local copy guards against the ring field being cleared while this runs.
        var ring = _ring;
        if (ring != null)
            return CanTakeRingFrame(ring, out readyAfterDropFollows);

        // Without a pool, ring or semaphore texture, a frame is accepted only when a display-link
        // tick is waiting.
        return Volatile.Read(ref _displayTickReady) == 1;
    }

    /// <summary>Raised when presentation can continue after a frame was refused.</summary>
    public event Action? ReadyAfterDrop;

    /// <summary>
    /// Records that the current frame was held back and asks for ReadyAfterDrop when presentation
    /// can continue.
    /// </summary>
    private void MarkFrameDeferred()
    {
        _lastFrameDeferred = true;
        ArmReadyAfterDrop();
    }

    private void ArmReadyAfterDrop()
    {
        Interlocked.Exchange(ref _readyAfterDropArmed, 1);
    }

    /// <summary>
    /// The plain read skips the interlocked write in the common unarmed case; the exchange then
    /// lets only one caller raise the event per arm.
    /// </summary>
    private void TryNotifyPacedConsumer()
    {
        if (Volatile.Read(ref _readyAfterDropArmed) != 0 &&
            Interlocked.Exchange(ref _readyAfterDropArmed, 0) != 0)
        {
            ReadyAfterDrop?.Invoke();
        }
    }

    /// <summary>
    /// Routes an accepted surface to the active path in the same order as CanTakeFrame and records
    /// it as the current surface first.
    /// </summary>
    private bool ConsumeSurfaceCore(ICanvasSurface surface)
    {
        Volatile.Write<ICanvasSurface?>(ref _currentCanvasSurface, surface);
        // Polling first lets a new display-link tick commit the latest pool slot before this frame
        // is handled.
        PollDisplayLink();

        if (_rhi == null)
            return false;
        if (!surface.RhiRt.IsValid)
            return false;
        if (_drawingSurface == null)
            return false;

        if (_rebuildInProgress)
        {
            MarkFrameDeferred();
            if (!_rebuildInProgress)
                TryNotifyPacedConsumer();
            return false;
        }

        if (_currentSharedTexture.IsValid && _currentSharedTexture.SyncKind == SharedPreviewSyncKind.Semaphores)
            return TryPresentWithSemaphores(surface);

        if (_sharedPool != null)
        {
            // With the display link attached, commits happen on ticks, so the frame counts as
            // taken.
            if (_displayLinkAttached)
                return true;
            if (TryCommitLatestPoolSlot())
                return true;

            // No pool slot could be committed: the frame is deferred, and a slot that became free
            // meanwhile triggers the notification at once.
            MarkFrameDeferred();
            if (HasFreeSlot)
                TryNotifyPacedConsumer();
            return false;
        }

        if (_ring != null)
            return TryPresentToRing(surface);

        // Display-tick path: the frame is presented only if a tick is waiting; a missing tick is
        // counted as a miss.
        if (!TryTakeDisplayTick().Ready)
        {
            Interlocked.Increment(ref _displayLinkMisses);
            return false;
        }

        Interlocked.Increment(ref _displayLinkPresents);
        return TryPresentOnDisplayTick(surface);
    }

    /// <summary>
    /// Semaphore path gate: refuses outright while the watchdog is tripped or imports are missing,
    /// and defers while a commit is still pending.
    /// </summary>
    private bool CanTakeSemaphoreFrame(out bool readyAfterDropFollows)
    {
        readyAfterDropFollows = false;
        if (_importedSyncWatchdogTripped)
            return false;

        if (_importedPreviewImage == null || _renderFinishedSemaphore == null || _compositorDoneSemaphore == null)
            return false;

        if (!IsSemaphoreUpdatePending())
            return true;

        readyAfterDropFollows = true;
        ArmReadyAfterDrop();
        // A commit that finished between the pending check and the arm would otherwise leave the
        // waiter stranded.
        if (Volatile.Read(ref _semaphoreUpdateInFlight) == 0)
            TryNotifyPacedConsumer();
        return false;
    }

    /// <summary>
    /// Reports whether a semaphore commit is outstanding and trips the watchdog when one has waited
    /// over SemaphoreStallTimeoutMs, for example started at 10000 ms and checked at 11001 ms.
    /// </summary>
    private bool IsSemaphoreUpdatePending()
    {
        if (Volatile.Read(ref _semaphoreUpdateInFlight) == 0)
            return false;

        long startedMs = Volatile.Read(ref _importedSyncRecoveryStartedMs);
        if (startedMs != 0L && Environment.TickCount64 - startedMs > SemaphoreStallTimeoutMs)
            TripSyncWatchdog("Semaphore update timed out");

        return true;
    }

    /// <summary>
    /// Trips only once; the rebuild it schedules re-imports the semaphore surface, and that clears
    /// the flag on success.
    /// </summary>
    private void TripSyncWatchdog(string reason)
    {
        if (_importedSyncWatchdogTripped)
            return;

        _importedSyncWatchdogTripped = true;
        Breadcrumbs.Drop("Preview", "Sync watchdog tripped", reason);
        _logger.LogWarning("Output {Id}: Shared preview synchronization stalled ({Reason}); rebuilding", Id, reason);
        // The rebuild keeps the current texture size, so only the imports and texture are renewed.
        ScheduleRebuild(_texturePixelWidth, _texturePixelHeight);
    }

    /// <summary>
    /// Ring path gate with three checks in order: a vsync seen when paced, a free producer slot,
    /// and fewer than MaxPendingShows commits in flight. Every refusal arms ReadyAfterDrop and
    /// re-checks its condition so a change in between still wakes the caller.
    /// </summary>
    private bool CanTakeRingFrame(SharedPreviewTextureRing ring, out bool readyAfterDropFollows)
    {
        readyAfterDropFollows = true;
        if (_pacer != null && Volatile.Read(ref _displayTickCounter) == 0)
        {
            ArmReadyAfterDrop();
            if (Volatile.Read(ref _displayTickCounter) != 0)
                TryNotifyPacedConsumer();
            return false;
        }

        if (!ring.CanAcquireProducerSlot)
        {
            ArmReadyAfterDrop();
            if (ring.CanAcquireProducerSlot)
                TryNotifyPacedConsumer();
            return false;
        }

        if (Volatile.Read(ref _pendingShows) >= MaxPendingShows)
        {
            ArmReadyAfterDrop();
            if (Volatile.Read(ref _pendingShows) < MaxPendingShows)
                TryNotifyPacedConsumer();
            return false;
        }

        // All gates passed, so nothing needs to be signalled later.
        readyAfterDropFollows = false;
        return true;
    }

    /// <summary>
    /// Completes one ring commit: finalizes the shown slot, counts successful commits, and always
    /// releases the pending-show count, even if FinalizeShow throws, so CanTakeRingFrame cannot
    /// stay blocked.
    /// </summary>
    private void FinishShow(SharedPreviewTextureRing ring, int slot, int showToken, bool committed)
    {
        try
        {
            ring.FinalizeShow(slot, showToken);
            if (committed)
                Interlocked.Increment(ref _dropCommittedCommits);
        }
        catch
        {
        }
        finally
        {
            ReleasePendingShow();
        }
    }

    /// <summary>
    /// Reuses a pooled job when one is queued, otherwise allocates a new one.
    /// </summary>
    private static FrameJob RentFrameJob()
    {
        return _frameJobPool.TryDequeue(out var job) ? job : new FrameJob();
    }

    /// <summary>
    /// Lowers the in-flight ring commit count and wakes a producer refused for hitting
    /// MaxPendingShows.
    /// </summary>
    private void ReleasePendingShow()
    {
        Interlocked.Decrement(ref _pendingShows);
        TryNotifyPacedConsumer();
    }

    /// <summary>
    /// Runs at most once per DropDiagLogIntervalMs and writes a line only when something notable
    /// happened in the window. Interlocked counters are read and zeroed together; the plain
    /// counters are zeroed at the end.
    /// </summary>
    private void LogDropDiagnostics()
    {
        long now = Environment.TickCount64;
        if (now - _dropDiagLastLogMs < DropDiagLogIntervalMs)
            return;

        int slotsScanned = Interlocked.Exchange(ref _dropSlotsScanned, 0);
        int staleHits = Interlocked.Exchange(ref _dropStaleHits, 0);
        int commits = Interlocked.Exchange(ref _commitCount, 0);
        int latencyMax = Interlocked.Exchange(ref _commitLatencyMsMax, 0);
        long latencySum = Interlocked.Exchange(ref _commitLatencyMsSum, 0L);
        int pendingCommit = Interlocked.Exchange(ref _dropPendingCommit, 0);
        int committed = Interlocked.Exchange(ref _dropCommittedCommits, 0);
        long displayTicks = Interlocked.Exchange(ref _displayTicks, 0L);
        int linkedPresents = Interlocked.Exchange(ref _displayLinkPresents, 0);
        int linkMisses = Interlocked.Exchange(ref _displayLinkMisses, 0);
        long driftMax = Interlocked.Exchange(ref _displayDriftMsMax, 0L);
        long displaySum = Interlocked.Exchange(ref _displayIntervalMsSum, 0L);
        int displayCount = Interlocked.Exchange(ref _displayIntervalCount, 0);
        int displayMin = Interlocked.Exchange(ref _displayIntervalMsMin, int.MaxValue);
        int displayMax = Interlocked.Exchange(ref _displayIntervalMsMax, 0);
        // Averages use integer division, so a sum of 100 ms over 6 intervals reports 16 ms.
        int displayAvg = displayCount > 0 ? (int)(displaySum / displayCount) : 0;
        // The min fields start at int.MaxValue, so a window with no samples reports 0 instead.
        if (displayCount == 0)
            displayMin = 0;

        long commitSum = Interlocked.Exchange(ref _commitIntervalMsSum, 0L);
        int commitCount = Interlocked.Exchange(ref _commitIntervalCount, 0);
        int commitMin = Interlocked.Exchange(ref _commitIntervalMsMin, int.MaxValue);
        int commitMax = Interlocked.Exchange(ref _commitIntervalMsMax, 0);
        int commitAvg = commitCount > 0 ? (int)(commitSum / commitCount) : 0;
        if (commitCount == 0)
            commitMin = 0;

        // The ring's reclaim count is cumulative, so the delta since the last log gives this
        // window's reclaims.
        int reclaimCount = _ring?.ReclaimCount ?? 0;
        int reclaimed = reclaimCount - _lastReclaimCount;
        _lastReclaimCount = reclaimCount;

        bool longGap = commitMax >= LongGapThresholdMs || displayMax >= LongGapThresholdMs;
        // A line is written for stale hits, commits slower than 35 ms, more than five yields,
        // failed commits, paused skips, pending commits, display-link misses, or any gap of 50 ms
        // or more.
        if (staleHits > 0 || latencyMax > SlowCommitThresholdMs || _dropSpinYields > 5 || _dropFailedCommits > 0 ||
            _pausedSkips > 0 || pendingCommit > 0 || linkMisses > 0 || longGap)
        {
            ClaudeDebugLog.Write(
                $"AvaloniaPreview {Id}: scanned={slotsScanned} stale={staleHits} commits={commits} | " +
                $"latencyMax={latencyMax}ms latencySum={latencySum}ms | " +
                $"yields={_dropSpinYields} pending={pendingCommit} | " +
                $"reclaimed={reclaimed} committed={committed} | " +
                $"failed={_dropFailedCommits} sleeps={_dropSpinSleeps} | " +
                $"paused={_pausedSkips} | " +
                $"ticks={displayTicks} linked={linkedPresents} missed={linkMisses} driftMax={driftMax}ms | " +
                $"display={displayMin}/{displayAvg}/{displayMax}ms | " +
                $"commit={commitMin}/{commitAvg}/{commitMax}ms");
        }

        _dropSpinSleeps = 0;
        _dropSpinYields = 0;
        _dropFailedCommits = 0;
        _pausedSkips = 0;
        _dropDiagLastLogMs = now;
        _diagWindowStartMs = now;
    }

    /// <summary>
    /// Reads back the next presented frame into a bitmap. Completes with null when nothing is presented
    /// within <paramref name="timeoutMs"/> or when a newer capture replaces this one.
    /// </summary>
    public Task<WriteableBitmap?> CaptureCurrentFrameAsync(int timeoutMs = 500)
    {
        // Nothing can be read back while detached, without an RHI, or without a ring or valid
        // shared texture.
        if (!_isAttached || _rhi == null)
            return Task.FromResult<WriteableBitmap?>(null);

        if (_ring == null && !_currentSharedTexture.IsValid)
            return Task.FromResult<WriteableBitmap?>(null);

        // Continuations run asynchronously, so completing the task on the present path never runs
        // caller code inline.
        var completion = new TaskCompletionSource<WriteableBitmap?>(TaskCreationOptions.RunContinuationsAsynchronously);
        TaskCompletionSource<WriteableBitmap?>? previous;
        // Only one capture waits at a time; a newer request replaces the older one.
        lock (_captureLock)
        {
            previous = _pendingCapture;
            _pendingCapture = completion;
        }

        // The replaced request completes with null outside the lock.
        previous?.TrySetResult(null);

        if (timeoutMs > 0)
        {
            Task.Delay(timeoutMs).ContinueWith(_ =>
            {
                // Only the timeout that actually completed the request clears the field, and only
                // if no newer request has replaced it.
                if (completion.TrySetResult(null))
                {
                    lock (_captureLock)
                    {
                        if (ReferenceEquals(_pendingCapture, completion))
                            _pendingCapture = null;
                    }
                }
            }, TaskScheduler.Default);
        }

        return completion.Task;
    }

    /// <summary>
    /// Fulfils the waiting capture, if any, by reading the given texture back on the calling thread
    /// and building the bitmap on the UI thread.
    /// </summary>
    private void CompleteCaptureFromTexture(TextureHandle texture)
    {
        if (_rhi == null)
            return;
        if (!texture.IsValid)
            return;

        TaskCompletionSource<WriteableBitmap?>? completion;
        lock (_captureLock)
        {
            // Taking and clearing under the lock makes each request complete once, either here, by
            // replacement or by timeout.
            completion = _pendingCapture;
            _pendingCapture = null;
        }

        if (completion == null)
            return;

        int width = _texturePixelWidth;
        int height = _texturePixelHeight;
        // Four bytes per pixel: 1280x720 gives 3,686,400 bytes, and a zero size completes the
        // capture with null.
        int byteCount = width * height * 4;
        if (byteCount <= 0)
        {
            completion.TrySetResult(null);
            return;
        }

        var pixelFormat = _sharedFormat == TextureFormat.Rgba8 ? PixelFormats.Rgba8888 : PixelFormats.Bgra8888;
        // The rented array can be longer than byteCount, so readback and copy use exactly
        // byteCount bytes.
        byte[] buffer = ArrayPool<byte>.Shared.Rent(byteCount);
        try
        {
            _rhi.ReadbackTexture2D(texture, buffer.AsSpan(0, byteCount));
        }
        catch (Exception ex)
        {
            // On readback failure the buffer goes back to the pool at once, since the UI-thread
            // copy will not run.
            ArrayPool<byte>.Shared.Return(buffer);
            _logger.LogWarning(ex, "Output {Id}: Frame capture readback failed", Id);
            completion.TrySetResult(null);
            return;
        }

        // The bitmap is built on the UI thread; the buffer stays rented until that copy finishes.
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                var bitmap = new WriteableBitmap(new PixelSize(width, height), new Vector(96, 96), pixelFormat, AlphaFormat.Premul);
                using (var locked = bitmap.Lock())
                {
                    Marshal.Copy(buffer, 0, locked.Address, byteCount);
                }

                completion.TrySetResult(bitmap);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Output {Id}: Failed to build captured frame bitmap", Id);
                completion.TrySetResult(null);
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }
        });
    }

    /// <summary>
    /// macOS only: reads the native display-link state and handles a tick once, when its count
    /// differs from the last seen; returns whether a new tick was handled.
    /// </summary>
    private bool PollDisplayLink()
    {
        if (!OperatingSystem.IsMacOS() || !_displayLinkAttached)
            return false;

        RalbenorRendererInterop.GetPreviewDisplayLinkState(out RalbenorRendererInterop.RalbenorPreviewDisplayLinkState state);
        if (state.TickCount == _lastDisplayLinkTick)
            return false;

        _lastDisplayLinkTick = state.TickCount;
        OnDisplayLinkTick(state.TargetNs);
        return true;
    }

    /// <summary>
    /// Records a display-link tick for the display-tick path and diagnostics, then tries to commit
    /// the latest pool slot and may write the diagnostic line.
    /// </summary>
    private void OnDisplayLinkTick(ulong targetNs)
    {
        Interlocked.Increment(ref _displayTicks);
        Volatile.Write(ref _displayTargetNs, (long)targetNs);
        Volatile.Write(ref _displayTickReady, 1);
        long now = Environment.TickCount64;
        TrackInterval(ref _lastDisplayTickMs, ref _displayIntervalMsSum, ref _displayIntervalCount, ref _displayIntervalMsMin, ref _displayIntervalMsMax, now);

        // Drift is the distance between the tick's target time and the current tick time in
        // milliseconds: a target of 5,016,000,000 ns at 5000 ms gives 16 ms.
        long nowNs = now * 1_000_000;
        long driftMs = Math.Abs((long)targetNs - nowNs) / 1_000_000;
        long currentMax;
        // Compare-exchange loop: it retries only while this drift is larger than the stored max
        // and another thread changed it first.
        do
        {
            currentMax = Volatile.Read(ref _displayDriftMsMax);
        } while (driftMs > currentMax && Interlocked.CompareExchange(ref _displayDriftMsMax, driftMs, currentMax) != currentMax);

        TryCommitLatestPoolSlot();
        LogDropDiagnostics();
    }

    /// <summary>
    /// Claims a Free pool slot by flipping it to Dropped, scanning round-robin from
    /// _currentPoolSlot; with start 2 the order is 2, 0, 1. Returns false with -1 when every slot
    /// is busy.
    /// </summary>
    private bool TryClaimFreeSlot(out int slot)
    {
        int start = _currentPoolSlot;
        for (int i = 0; i < SlotCount; i++)
        {
            int candidate = (start + i) % SlotCount;
            // The compare-exchange makes the claim atomic, so two callers can never take the same
            // slot.
            if (Interlocked.CompareExchange(ref _slotState[candidate], SlotDropped, SlotFree) == SlotFree)
            {
                slot = candidate;
                return true;
            }
        }

        slot = -1;
        return false;
    }

    /// <summary>
    /// True when any pool slot is Free; a racing claim can take that slot right after the check.
    /// </summary>
    private bool HasFreeSlot
    {
        get
        {
            for (int i = 0; i < SlotCount; i++)
            {
                if (Volatile.Read(ref _slotState[i]) == SlotFree)
                    return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Applies a pool commit result. When the slot was claimed under an older epoch the result is
    /// ignored. On success the previously showing slot is freed and this one becomes Showing: with
    /// 0 showing and 1 committed, 0 turns Free and 1 Showing. On failure the slot returns to Free.
    /// </summary>
    private void OnSlotCommitted(int slot, int epoch, bool committed)
    {
        if (epoch != Volatile.Read(ref _slotEpoch))
            return;

        if (committed)
        {
            int showing = _latestDroppedSlot;
            if (showing >= 0 && showing != slot)
                Volatile.Write(ref _slotState[showing], SlotFree);

            Volatile.Write(ref _slotState[slot], SlotShowing);
            _latestDroppedSlot = slot;
        }
        else
        {
            Volatile.Write(ref _slotState[slot], SlotFree);
        }

        TryNotifyPacedConsumer();
    }

    /// <summary>
    /// Frees every slot and clears the showing slot; the epoch bump comes first so late callbacks
    /// are already stale.
    /// </summary>
    private void ResetSlotStates()
    {
        Interlocked.Increment(ref _slotEpoch);
        for (int i = 0; i < SlotCount; i++)
        {
            Volatile.Write(ref _slotState[i], SlotFree);
        }

        _latestDroppedSlot = -1;
    }

    /// <summary>
    /// Folds one interval sample into sum, count, min and max; the first call only stores the
    /// timestamp. From 1000 ms to 1016 ms it adds 16 ms and counts one sample; a negative interval
    /// is dropped.
    /// </summary>
    private static void TrackInterval(ref long lastMs, ref long sumMs, ref int count, ref int minMs, ref int maxMs, long nowMs)
    {
        long previous = Interlocked.Exchange(ref lastMs, nowMs);
        if (previous == 0L)
            return;

        // Clamping keeps a very large gap from overflowing int.
        int interval = (int)Math.Min(int.MaxValue, nowMs - previous);
        if (interval < 0)
            return;

        Interlocked.Add(ref sumMs, interval);
        Interlocked.Increment(ref count);

        int currentMin;
        do
        {
            currentMin = Volatile.Read(ref minMs);
        } while (interval < currentMin && Interlocked.CompareExchange(ref minMs, interval, currentMin) != currentMin);

        int currentMax;
        do
        {
            currentMax = Volatile.Read(ref maxMs);
        } while (interval > currentMax && Interlocked.CompareExchange(ref maxMs, interval, currentMax) != currentMax);
    }

    private (bool Ready, ulong TargetNs) TryTakeDisplayTick()
    {
        // The exchange both tests and consumes the tick, so two callers can never present on the
        // same tick.
        if (Interlocked.Exchange(ref _displayTickReady, 0) != 1)
            return (false, 0UL);

        ulong targetNs = (ulong)Volatile.Read(ref _displayTargetNs);
        return (true, targetNs);
    }

    /// <summary>
    /// macOS only: hands the window handle to the native display link; a zero handle detaches
    /// instead.
    /// </summary>
    public void AttachDisplayLink(nint nsWindowHandle)
    {
        if (!OperatingSystem.IsMacOS())
            return;

        if (nsWindowHandle == IntPtr.Zero)
        {
            DetachDisplayLink();
            return;
        }

        RalbenorRendererInterop.SetPreviewDisplayLink(nsWindowHandle);
        // Resetting the last seen tick lets the next native tick count be taken as new.
        _lastDisplayLinkTick = 0;
        _displayLinkAttached = true;
    }

    /// <summary>
    /// A second call is a no-op because the attached flag is cleared first.
    /// </summary>
    public void DetachDisplayLink()
    {
        if (!OperatingSystem.IsMacOS())
            return;

        if (!_displayLinkAttached)
            return;

        _displayLinkAttached = false;
        RalbenorRendererInterop.SetPreviewDisplayLink(IntPtr.Zero);
        // Clearing the ready flag drops a tick that arrived before detaching.
        Volatile.Write(ref _displayTickReady, 0);
        _lastDisplayLinkTick = 0;
    }

    /// <summary>
    /// Stops the display link and releases everything; the later DetachDisplayLink inside
    /// ReleaseResources then does nothing.
    /// </summary>
    public void Dispose()
    {
        DetachDisplayLink();
        ReleaseResources();
    }

    /// <summary>
    /// Shared by all instances, so jobs from any output can be reused by any other.
    /// </summary>
    private static readonly ConcurrentQueue<FrameJob> _frameJobPool = new();
    /// <summary>
    /// Static continuation for keyed mutex commits: a task that ran to completion counts as
    /// committed, while a faulted or canceled one does not. It then completes the show and returns
    /// the job to the pool.
    /// </summary>
    private static readonly Action<Task, object?> _frameJobOutcome = static (task, state) =>
    {
        var job = (FrameJob)state!;
        job.Owner!.FinishShow(job.Ring!, job.SlotIndex, job.ShowToken, task.Status == TaskStatus.RanToCompletion);
        job.Recycle();
    };

    /// <summary>Pooled keyed-mutex commit job: its callback shows the latest pending ring slot and the
    /// job returns itself to the pool once the commit has finished.</summary>
    private sealed class FrameJob
    {
        public AvaloniaPreviewOutput? Owner;
        public CompositionDrawingSurface? Surface;
        public SharedPreviewTextureRing? Ring;
        public long StartTicks;
        public int SlotIndex;
        public int ShowToken;
        /// <summary>
        /// The delegate is created once per job, so scheduling a reused job allocates no new
        /// callback.
        /// </summary>
        public readonly Action Callback;

        public FrameJob()
        {
            Callback = Run;
        }

        /// <summary>
        /// References are cleared before pooling so a queued job keeps no output, surface or ring
        /// alive.
        /// </summary>
        public void Recycle()
        {
            Owner = null;
            Surface = null;
            Ring = null;
            _frameJobPool.Enqueue(this);
        }

        /// <summary>
        /// Shows the ring's latest pending slot instead of a fixed one, so the newest frame wins.
        /// Each exit that starts no commit releases the pending show and recycles the job; a
        /// started commit leaves that to _frameJobOutcome.
        /// </summary>
        private void Run()
        {
            var owner = Owner!;
            var ring = Ring!;
            try
            {
                // Latency counts from StartTicks to when this callback runs.
                long latency = Environment.TickCount64 - StartTicks;
                if (latency > SlowCommitThresholdMs)
                    Interlocked.Add(ref owner._commitLatencyMsSum, latency);
                Interlocked.Increment(ref owner._commitCount);
                if (latency > owner._commitLatencyMsMax)
                    owner._commitLatencyMsMax = (int)latency;

                int slot = ring.LatestPendingSlotIndex;
                if (slot < 0)
                {
                    owner.ReleasePendingShow();
                    Recycle();
                    return;
                }

                // A failed TryBeginShowing means the slot could not be shown, so nothing is
                // committed.
                if (!ring.TryBeginShowing(slot, out int showToken))
                {
                    owner.ReleasePendingShow();
                    Recycle();
                    return;
                }

                // A slot without a matching imported image is finalized at once so the ring does
                // not keep it in the showing state.
                if (slot >= owner._ringImages.Length)
                {
                    ring.FinalizeShow(slot, showToken);
                    owner.ReleasePendingShow();
                    Recycle();
                    return;
                }

                var image = owner._ringImages[slot];
                if (image == null)
                {
                    ring.FinalizeShow(slot, showToken);
                    owner.ReleasePendingShow();
                    Recycle();
                    return;
                }

                // Slot and token are stored on the job so _frameJobOutcome can finalize this show
                // after the commit.
                SlotIndex = slot;
                ShowToken = showToken;
                // Passes 1 and 0 as the keyed mutex acquire and release keys, and the continuation
                // receives this job as its state.
                Surface!.UpdateWithKeyedMutexAsync(image, 1, 0)
                    .ContinueWith(_frameJobOutcome, this, TaskScheduler.Default);
            }
            catch
            {
                // Any exception before the commit starts releases the pending show so the ring
                // gate does not stay closed.
                owner.ReleasePendingShow();
                Recycle();
            }
        }
    }

    /// <summary>
    /// Test hooks that reach private state and methods directly without going through attach.
    /// </summary>
    internal static class PreviewTestAccess
    {
        public static void OnDisplayLinkTick(AvaloniaPreviewOutput output, ulong targetNs) => output.OnDisplayLinkTick(targetNs);

        public static (bool Ready, ulong TargetNs) TryTakeDisplayTick(AvaloniaPreviewOutput output) => output.TryTakeDisplayTick();

        public static void AttachRhiAndRing(AvaloniaPreviewOutput output, IRhi rhi, SharedPreviewTextureRing ring)
        {
            output._rhi = rhi;
            output._ring = ring;
        }

        public static bool PresentSurface(AvaloniaPreviewOutput output, ICanvasSurface surface) => output.TryPresentToRing(surface);

        public static bool TryAcquireRingSlot(AvaloniaPreviewOutput output, out bool readyAfterDropFollows) =>
            output.CanTakeRingFrame(output._ring!, out readyAfterDropFollows);

        /// <summary>
        /// Sets the pending-show count directly, so tests can drive the MaxPendingShows gate.
        /// </summary>
        public static void SetProducerCount(AvaloniaPreviewOutput output, int count) => Volatile.Write(ref output._pendingShows, count);

        /// <summary>
        /// Sets the pause flag only, without the resume notification, breadcrumb or display-link
        /// call of SetPreviewPaused.
        /// </summary>
        public static void MarkPaused(AvaloniaPreviewOutput output) => output._previewPaused = true;

        public static void FinishShow(AvaloniaPreviewOutput output, SharedPreviewTextureRing ring, int slot, int showToken) =>
            output.FinishShow(ring, slot, showToken, true);
    }
}
