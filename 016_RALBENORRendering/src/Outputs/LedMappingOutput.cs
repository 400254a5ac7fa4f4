using System.Numerics;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Services;
using RALBENOR.Rendering.Abstractions;
using RALBENOR.Rendering.Core;
using RALBENOR.Rendering.LedMapping;
using RALBENOR.Rendering.Rhi;
using RALBENOR.Rendering.Models;

namespace RALBENOR.Rendering.Outputs;

/// <summary>
/// Canvas→LED sampling target. Each canvas owns a CanvasPixelLayout; the output
/// samples LED positions from the live canvas surface and hands the result to
/// the shared LED merge engine.
/// </summary>
public sealed partial class LedMappingOutput : IOutputTarget, IDisposable
{
    /// <summary>
    /// Canvas-owned pixel layout, published by <see cref="SetPixelLayout"/>.
    /// <see cref="CanvasPixelLayout.Current"/> is an immutable normalized
    /// LedPixelData[] snapshot swapped atomically; it is exposed as
    /// <see cref="Pixels"/>.
    /// </summary>
    private CanvasPixelLayout? _pixelLayout;

    /// <summary>
    /// Publishes a canvas-owned layout snapshot for this output. Volatile write
    /// pairs with <see cref="Pixels"/>/<see cref="TrackedPointCount"/> reads.
    /// </summary>
    public void SetPixelLayout(CanvasPixelLayout layout)
    {
        Volatile.Write(ref _pixelLayout, layout);
    }

    /// <summary>
    /// Null until SetPixelLayout is called; each read returns whichever snapshot is current at that
    /// moment.
    /// </summary>
    public LedPixelStore? Pixels => Volatile.Read(ref _pixelLayout)?.Current;

    private ILedHighlightService? _highlightService;
    private LedMergeEngine? _mergeEngine;
    private IRhi? _rhi;
    private CanvasTextureLedSampler? _sampler;

    // Normalized position cache reused across frames; the cached view is
    // rebuilt when the buffer grows or the LED count changes.
    private Vector2[] _cachedPos = [];
    private ArrayLedPositionSet? _cachedSet;
    private int _cachedCount;
    private int _dataSetGeneration;

    /// <summary>
    /// Assigns the application highlight service.
    /// </summary>
    public void SetHighlightService(ILedHighlightService highlightService)
    {
        _highlightService = highlightService;
    }

    public void SetRhi(IRhi rhi)
    {
        ArgumentNullException.ThrowIfNull(rhi);
        _rhi = rhi;
    }

    internal int LayoutVersion => _dataSetGeneration;

    /// <summary>
    /// Assigns the shared merge engine.
    /// </summary>
    public void SetMergeEngine(LedMergeEngine mergeEngine)
    {
        _mergeEngine = mergeEngine;
    }

    public required string Id { get; init; }
    public OutputType Type => OutputType.SoftwareBuffer;
    public bool IsActive { get; set; } = true;
    public bool IsVisible => true;

    public bool MergeAllCanvases => true;

    public (int Width, int Height) MergedCanvasRenderFloor => (0, 0);
    public int Priority => 0;
    public int RequestedWidth => 154;
    public int RequestedHeight => 162;

    public void Initialize() { }

    /// <summary>
    /// Samples LED positions from the live canvas surface. No-op while inactive,
    /// without an RHI, or with no valid or visible surface.
    /// </summary>
    public void ConsumeSurface(ICanvasSurface surface)
    {
        if (!IsActive)
            return;

        if (surface == null)
            return;

        if (_rhi == null)
            return;

        // Skip surfaces without a valid render target.
        if (!surface.RhiRt.IsValid)
            return;

        // A fully transparent surface contributes nothing; skip this output for that frame.
        if (surface.Alpha <= 0)
            return;

        SampleRhi(surface.RhiRt, surface.Alpha);
    }

    private ILedPositionSet CreateNormalizedPositionSet(LedPixelData[] pixels, int count)
    {
        // The buffer must cover count and be fully populated every dataset.
        if (_cachedPos.Length < count)
        {
            // Rounds up to a multiple of 128, e.g. 130 LEDs gives a 256-slot buffer, so small
            // growth in LED count reuses the buffer.
            int grown = (count + 127) / 128 * 128;
            // Covers a count of 0, which would otherwise round to an empty buffer.
            if (grown < 128) grown = 128;
            _cachedPos = new Vector2[grown];
            _cachedSet = null; // buffer replaced → cached view is stale
            // The generation changes whenever the buffer or view is replaced; LayoutVersion
            // exposes it so dependents can detect a new position set.
            _dataSetGeneration++;
        }

        // Positions are rewritten on every call even when the view is reused, because coordinates
        // can change while the count stays the same.
        for (int i = 0; i < count; i++)
        {
            ref LedPixelData p = ref pixels[i];
            _cachedPos[i] = new Vector2(p.X, p.Y);
        }

        // A count change alone needs a new view over the same buffer.
        if (_cachedSet == null || _cachedCount != count)
        {
            _cachedSet = new ArrayLedPositionSet(_cachedPos, count);
            _cachedCount = count;
            _dataSetGeneration++;
        }

        return _cachedSet;
    }

    private CanvasTextureLedSampler GetSampler(IRhi rhi)
    {
        // Created lazily with the first RHI passed in; later RHIs do not replace it.
        CanvasTextureLedSampler? existing = _sampler;
        if (existing != null) return existing;

        var fresh = new CanvasTextureLedSampler(rhi);
        _sampler = fresh;
        return fresh;
    }

    /// <summary>
    /// Reports 0 while no layout has been set.
    /// </summary>
    public int TrackedPointCount => Volatile.Read(ref _pixelLayout)?.Current.Count ?? 0;

    public void Dispose()
    {
        if (_sampler != null)
        {
            // Sampler disposal failures are swallowed so shutdown continues.
            try
            {
                _sampler.Dispose();
            }
            catch
            {
            }
            _sampler = null;
        }
    }
}
