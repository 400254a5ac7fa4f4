using RALBENOR.Merge.Security;
using System;
using System.Runtime.CompilerServices;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Services;
using RALBENOR.Merge.Contributors;
using RALBENOR.Rendering.Core;

namespace RALBENOR.Merge;

/// <summary>
/// Adapter that implements ILedMappingDataSource by wrapping LedMergeEngine.
/// This decouples Merge from directly depending on LEDMapping.
/// 
/// Uses LedMergeOutputSnapshot from LedMergeEngine.GetOutputSnapshot().
/// 
/// SAFETY: While a configuration transition is active, the snapshot captured
/// when it began is served until the new config is ready.
/// </summary>
public sealed class LedMappingDataSourceAdapter : ILedMappingDataSource, ITransitionAware
{
    private readonly Func<LedMergeEngine?> _mergeEngineProvider;
    private readonly IConfigurationStore _configurationStore;
    private readonly LedPixelStore? _pixelIndex;
    private readonly IFixtureStore? _fixtureStore;
    private readonly ISecurityContext? _securityContext;
    public ISecurityContext? Security => _securityContext;
    // Track state changes to avoid unnecessary array allocations
    private long _lastBufferSwapId = -1;

    // Pre-allocated array for zero-allocation hot path
    private LedChannelOutput[] _outputBuffer;
    private int _outputCount;

    private volatile bool _hasActiveMapping = false;

    /// <summary>
    /// True if at least one LED fixture received data this frame.
    /// Used by heartbeat logic to prevent false Heartbeat emission when LEDs are loaded but idle.
    /// </summary>
    public bool HasActiveLedMapping => _hasActiveMapping;
    /// <summary>
    /// During a transition the incoming configuration decides, so a mapping being loaded counts
    /// before it becomes the active snapshot.
    /// </summary>
    public bool HasLedMappingConfigured => _configurationStore.IsTransitioning
        ? _configurationStore.Current.HasLedMappingConfigured
        : _configurationStore.ActiveSnapshot.HasLedMappingConfigured;
    /// <summary>
    /// True if a LED merge engine currently exists.
    /// This does NOT imply fixtures are loaded; the engine may exist with an empty buffer.
    /// </summary>
    public bool HasLedMappingEngine => _mergeEngineProvider() != null;

    #region Transition Safety

    /// <summary>
    /// Snapshot captured when the current transition began.
    /// </summary>
    private LedMergeOutputSnapshot? _transitionBuffer;

    /// <summary>
    /// True when a configuration transition is active.
    /// Used to decide whether to serve from transition buffer.
    /// </summary>
    private volatile bool _isTransitioning;

    /// <summary>
    /// When set, the live engine snapshot is read even during a transition, so the frozen
    /// transition snapshot is never served.
    /// </summary>
    public volatile bool SuppressTransitionBuffer;

    /// <summary>
    /// Stores last non-empty LED output for "stable latch".
    /// Prevents flickering when empty frames are interleaved with valid data.
    /// </summary>
    private LedChannelOutput[]? _stableBuffer;

    /// <summary>Stored array length.</summary>
    private int _stableCount;

    /// <summary>True when a valid stable snapshot exists.</summary>
    private volatile bool _stableIsValid;

    /// <summary>Empty frames tolerated before timing out the stable buffer (latch window).</summary>
    private const int StableLatchFrames = 10;

    /// <summary>Initial size of pre-allocated output buffer.</summary>
    private const int INITIAL_BUFFER_SIZE = 4096;

    #endregion

    public LedMappingDataSourceAdapter(
        Func<LedMergeEngine?> mergeEngineProvider, 
        IConfigurationStore configurationStore,
        LedPixelStore? pixelIndex = null,
        IFixtureStore? fixtureStore = null,
        ISecurityContext? securityContext = null)
    {
        // The provider is called on every frame and may return null; only the delegate itself is
        // required.
        _mergeEngineProvider = mergeEngineProvider ?? throw new ArgumentNullException(nameof(mergeEngineProvider));
        _configurationStore = configurationStore ?? throw new ArgumentNullException(nameof(configurationStore));
        _pixelIndex = pixelIndex;
        _fixtureStore = fixtureStore;
        _securityContext = securityContext;

        // Pre-allocate output buffer to avoid per-frame allocations
        _outputBuffer = new LedChannelOutput[INITIAL_BUFFER_SIZE];
        _outputCount = 0;
    }

    /// <summary>
    /// Runs once per output frame; every path returns a view over an array this adapter owns, so
    /// callers must finish with it before the next call.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public ReadOnlyMemory<LedChannelOutput> GetLedContributions()
    {
        // The catch falls back to the held output, so one bad fixture lookup does not blank every
        // LED for that frame.
        try
        {
            // TRANSITION SAFETY: Choose the data source atomically.
            var (snapshot, usedTransitionBuffer) = SelectSnapshot();

            // An empty snapshot goes through the latch logic, which can keep the last output for
            // up to StableLatchFrames frames.
            if (!snapshot.HasData)
                return HandleEmptyFrame();

            // An unchanged frame number means the engine has not swapped buffers; the last stable
            // output is resent instead of rebuilding. The transition snapshot keeps one frame
            // number, so it is rebuilt every time.
            if (!usedTransitionBuffer && snapshot.FrameNumber == _lastBufferSwapId)
            {
                // Signal for Bridge redundancy
                if (_stableIsValid && _stableCount > 0)
                {
                    _hasActiveMapping = true;
                    return new ReadOnlyMemory<LedChannelOutput>(_stableBuffer!, 0, _stableCount);
                }
                
                // Reached when nothing valid has been held yet; unlike HandleEmptyFrame, this path
                // does not count toward the latch window.
                return ReadOnlyMemory<LedChannelOutput>.Empty;
            }
            
            // Track the frame we served directly (unless serving from transition buffer)
            _lastBufferSwapId = snapshot.FrameNumber;

            // ZERO-ALLOCATION HOT PATH: Write into pre-allocated buffer
            BuildChannelOutputsInto(snapshot);

            // If we have changes, update the stable buffer and return
            if (_outputCount > 0)
            {
                // Copied before returning because _outputBuffer is overwritten on the next frame,
                // while the stable copy must outlive it for latch and repeat frames.
                UpdateStableBufferFromOutput();
                _hasActiveMapping = true;
                
                // Return ReadOnlyMemory wrapping our owned array (valid until next GetLedContributions call)
                return new ReadOnlyMemory<LedChannelOutput>(_outputBuffer, 0, _outputCount);
            }

            // Frame had no active LEDs (all channels idle/zero)
            return HandleEmptyFrame();
        }
        catch
        {
            // Any exception - return cached outputs as safety net to prevent output corruption.
            return HandleEmptyFrame();
        }
    }

    /// <summary>
    /// Single site that decides transition-buffer versus live snapshot — sampled once per frame.
    /// Pulled out of <see cref="GetLedContributions"/> so the rule is read in one
    /// place instead of being re-checked at every exit path.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private (LedMergeOutputSnapshot Snapshot, bool UsedTransitionBuffer) SelectSnapshot()
    {
        // Either flag counts: the local one is set by OnTransitionBegin, and the store flag covers
        // a transition already running before that callback.
        bool shouldUseTransitionBuffer = (_isTransitioning || _configurationStore.IsTransitioning)
                                          && !SuppressTransitionBuffer;
        if (shouldUseTransitionBuffer)
        {
            var buffer = _transitionBuffer;
            // A transition snapshot without data falls through to the live engine rather than
            // returning empty.
            if (buffer != null && buffer.HasData)
                return (buffer, true);
        }

        // The second element reports whether a transition is in effect, not whether the buffer was
        // used; with a null engine the Empty snapshot is then handled as an empty frame.
        var mergeEngine = _mergeEngineProvider();
        if (mergeEngine == null)
            return (LedMergeOutputSnapshot.Empty, shouldUseTransitionBuffer);

        return (mergeEngine.GetOutputSnapshot(), shouldUseTransitionBuffer);
    }

    /// <summary>
    /// Converts a merge snapshot into per-channel outputs, writing into the
    /// pre-allocated <see cref="_outputBuffer"/>.
    /// Zero allocations in hot path - reads directly from arrays.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void BuildChannelOutputsInto(LedMergeOutputSnapshot snapshot)
    {
        // Reset count but keep buffer - zero allocation fast path
        _outputCount = 0;

        // Without a pixel index or fixture store the count stays 0 and the frame counts as empty,
        // so held output can still be served.
        var pixelIndex = _pixelIndex;
        var fixtureStore = _fixtureStore;
        if (pixelIndex == null || fixtureStore == null)
            return;

        var pixels = pixelIndex.Pixels;
        int pixelCount = pixelIndex.Count;

        // An index whose array is shorter than its count is skipped completely, so pixels[i]
        // cannot go out of range.
        if (pixelCount == 0 || pixels.Length < pixelCount)
            return;

        // The snapshot and the pixel index can differ in length during reconfiguration; only their
        // common prefix is mapped.
        int count = Math.Min(snapshot.Count, pixelCount);

        // Local spans for fast indexed access
        var rSpan = snapshot.Red.Span;
        // The three colour spans are indexed up to count as well, which assumes the snapshot's R,
        // G and B arrays each hold at least snapshot.Count entries.
        var gSpan = snapshot.Green.Span;
        var bSpan = snapshot.Blue.Span;
        var hasSpan = snapshot.HasContributions.Span;

        // Stack-allocated buffer for LED color levels - no heap alloc
        // Buffer size 16 supports multi-head fixtures
        Span<PixelLevel> levels = stackalloc PixelLevel[16];

        for (int i = 0; i < count; i++)
        {
            // Pixels with no contribution produce no output at all, not zero values.
            if (!hasSpan[i]) continue;

            ref readonly var pixel = ref pixels[i];

            // Fixture lookup
            var fixture = fixtureStore.GetFixture(pixel.FixtureId);
            // A pixel whose fixture was removed is skipped and does not stop the rest of the
            // frame.
            if (fixture == null) continue;

            // Get colour levels for this LED head
            int levelCount = FixturePixels.LevelsOf(
                fixture,
                pixel.ChannelOffset,
                rSpan[i],
                gSpan[i],
                bSpan[i],
                levels);

            // LevelsOf writes into the 16-slot stack buffer; zero means this head has nothing to
            // output.
            if (levelCount == 0) continue;

            // Base address: (Universe - 1) * 512 + StartChannel - 1
            int startAddress = (fixture.Universe - 1) * 512 + fixture.StartChannel - 1;

            // Fixture's channels, indexed by PixelChannel directly.
            var channels = fixture.Channels;

            // grow the buffer before writing so the hot loop never branches.
            EnsureCapacity(_outputCount + levelCount);

            // Each level becomes one output entry; fine channels share the value and carry their
            // own address, or -1 when there is none.
            for (int j = 0; j < levelCount; j++)
            {
                var pixelChannel = levels[j].Channel;

                _outputBuffer[_outputCount++] = new LedChannelOutput
                {
                    DmxAddress = startAddress + channels[pixelChannel.Coarse].Offset,
                    FineDmxAddress = pixelChannel.HasFine ? startAddress + channels[pixelChannel.Fine].Offset : -1,
                    Value = levels[j].Level,
                };
            }
        }
    }

    /// <summary>
    /// Growth doubles the array. At 4096 entries, needing 4100 resizes it to 8192. The new array
    /// replaces _outputBuffer, so memory handed out earlier still refers to the old one.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void EnsureCapacity(int required)
    {
        if (_outputBuffer.Length >= required) return;

        // Double capacity to amortize growth cost
        int newSize = Math.Max(required, _outputBuffer.Length * 2);
        Array.Resize(ref _outputBuffer, newSize);
    }

    /// <summary>
    /// Updates stable buffer with current output for zero-alloc redundancy.
    /// Called ONLY on the main merge thread (within GetLedContributions flow).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void UpdateStableBufferFromOutput()
    {
        // The stable array only grows and is never shrunk; _stableCount marks its valid prefix.
        if (_stableBuffer == null || _stableBuffer.Length < _outputCount)
        {
            _stableBuffer = new LedChannelOutput[Math.Max(_outputCount, INITIAL_BUFFER_SIZE)];
        }

        Array.Copy(_outputBuffer, _stableBuffer, _outputCount);
        _stableCount = _outputCount;
        _stableIsValid = true;
        // Any non-empty frame restarts the latch window.
        _emptyFrameCount = 0;
    }

    private int _emptyFrameCount;

    /// <summary>
    /// Handles frame with no active LEDs (empty).
    /// Returns stable cached outputs during transitions to prevent revert.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private ReadOnlyMemory<LedChannelOutput> HandleEmptyFrame()
    {
        // The held output is served only while the latch is valid; otherwise the result is empty
        // and the mapping is reported as inactive.
        if (_stableIsValid && _stableBuffer != null && _stableCount > 0)
        {
            // Redundant activity check during transitions or latch period
            bool isTransitioning = _isTransitioning || _configurationStore.IsTransitioning;
            // During a transition, empty frames are not counted, so the held output lasts for the
            // whole transition.
            if (!isTransitioning)
            {
                _emptyFrameCount++;
                // After 10 empty frames in a row, the held output is dropped and reported as
                // empty.
                if (_emptyFrameCount >= StableLatchFrames)
                {
                    ClearHeldState();
                    _emptyFrameCount = 0;
                    _hasActiveMapping = false;
                    return ReadOnlyMemory<LedChannelOutput>.Empty;
                }
            }

            // The held frame counts as active, so heartbeat logic does not treat latched LEDs as
            // idle.
            _hasActiveMapping = true;
            return new ReadOnlyMemory<LedChannelOutput>(_stableBuffer, 0, _stableCount);
        }

        _hasActiveMapping = false;
        return ReadOnlyMemory<LedChannelOutput>.Empty;
    }

    #region ITransitionAware Implementation

    public void OnTransitionBegin()
    {
        var mergeEngine = _mergeEngineProvider();
        // Captured before the flag is set, so a frame that sees _isTransitioning finds the buffer
        // already assigned, or null when no engine exists.
        _transitionBuffer = mergeEngine?.GetOutputSnapshot();
        _isTransitioning = true;
    }

    public void OnTransitionEnd()
    {
        _transitionBuffer = null;
        _isTransitioning = false;
        // Resetting to -1 forces the first frame after the transition to rebuild, even if the
        // engine's frame number is unchanged.
        _lastBufferSwapId = -1;

        // Configuration has moved ON. Only then should cached output be discarded.
        if (!_configurationStore.Current.HasLedMappingConfigured)
        {
            ClearHeldState();
        }
        else
        {
            // When a mapping remains, the held output is kept, but it gets a fresh latch window.
            _emptyFrameCount = 0;
        }
    }

    /// <summary>
    /// The array contents are kept; only the count and flags are reset, so a later frame
    /// reallocates nothing.
    /// </summary>
    public void ClearHeldState()
    {
        _stableCount = 0;
        _stableIsValid = false;
        _transitionBuffer = null;
        _lastBufferSwapId = -1;
        _outputCount = 0;
    }

    #endregion
}
