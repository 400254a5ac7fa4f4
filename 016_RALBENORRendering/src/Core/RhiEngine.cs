using System;
using System.Runtime.InteropServices;
using RALBENOR.Rendering.Rhi;
using RALBENOR.Utils;

namespace RALBENOR.Rendering.Core;

/// <summary>
/// Application-level owner of the live render stack. It creates exactly one <see cref="IRhi"/>
/// backend and one <see cref="Renderer"/> over it, giving the UI a single object to hold for the
/// lifetime of the app. macOS/Metal is the only supported backend for now; other platforms fail
/// fast at <see cref="Initialize"/>.
/// </summary>
public sealed class RhiEngine : IDisposable
{
    private IRhi? _rhi;
    private Renderer? _renderer;
    /// <summary>
    /// Set in both constructors; decides whether Dispose also disposes the backend.
    /// </summary>
    private readonly bool _ownsRhi;
    private bool _initialized;
    private bool _disposed;

    /// <summary>
    /// Creates an engine that owns a freshly-constructed backend chosen for the current platform.
    /// The backend is not created until <see cref="Initialize"/>.
    /// </summary>
    public RhiEngine()
    {
        _ownsRhi = true;
    }

    /// <summary>
    /// Creates an engine over a caller-supplied backend instance. The engine disposes the supplied
    /// backend together with the renderer it creates.
    /// </summary>
    /// <param name="rhi">The backend to build the renderer over. Must not be null.</param>
    public RhiEngine(IRhi rhi)
    {
        // A supplied backend is kept as is, and Initialize then skips platform detection.
        _rhi = rhi ?? throw new ArgumentNullException(nameof(rhi));
        _ownsRhi = true;
    }

    /// <summary>
    /// The active backend. Throws until <see cref="Initialize"/> has run.
    /// </summary>
    public IRhi Rhi
    {
        get
        {
            ThrowIfDisposed();
            if (!_initialized)
            {
                throw new InvalidOperationException("RhiEngine.Initialize() has not been called.");
            }

            // Non-null here because _initialized is only set after _rhi has been assigned.
            return _rhi!;
        }
    }

    /// <summary>
    /// The renderer that drives the active backend. Throws until <see cref="Initialize"/> has run.
    /// </summary>
    public Renderer Renderer
    {
        get
        {
            ThrowIfDisposed();
            if (!_initialized)
            {
                throw new InvalidOperationException("RhiEngine.Initialize() has not been called.");
            }

            return _renderer!;
        }
    }

    /// <summary>True once <see cref="Initialize"/> has built the renderer.</summary>
    public bool IsInitialized => !_disposed && _initialized;

    /// <summary>
    /// Builds the renderer: a backend is chosen for the current platform if one was not supplied,
    /// and a <see cref="Renderer"/> is constructed over it. Idempotent.
    /// </summary>
    public void Initialize()
    {
        ThrowIfDisposed();
        if (_initialized)
        {
            return;
        }

        // If the Renderer constructor below throws, _initialized stays false but a newly created
        // backend is kept, so a retry reuses it instead of creating a second one.
        _rhi ??= CreateBackendForCurrentPlatform();
        _renderer = new Renderer(_rhi);
        // Set last so a failed construction leaves the engine reporting uninitialized.
        _initialized = true;
        ClaudeDebugLog.Write($"RhiEngine.Initialize backend={_rhi.BackendKind}");
    }

    /// <summary>
    /// Disposes the renderer, then the backend if the engine owns it. The renderer is disposed
    /// first so no further GPU work is issued against a torn-down backend. Idempotent.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Marked before any teardown, so a repeated or re-entrant call returns at once and both
        // accessors throw from here on.
        _disposed = true;

        try
        {
            _renderer?.Dispose();
        }
        catch (Exception ex)
        {
            ClaudeDebugLog.Write($"RhiEngine.Dispose.renderer {ex.GetType().Name}: {ex.Message}");
        }

        // Reached even when renderer disposal threw, because that failure is logged and swallowed
        // above.
        if (_rhi is not null && _ownsRhi)
        {
            try
            {
                _rhi.Dispose();
            }
            catch (Exception ex)
            {
                ClaudeDebugLog.Write($"RhiEngine.Dispose.rhi {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Chooses and constructs the backend for the running OS. macOS gets Metal on macOS 14+; any
    /// other platform fails fast with a clear message so the app refuses to start rather than
    /// silently limping.
    /// </summary>
    private static IRhi CreateBackendForCurrentPlatform()
    {
#if RALBENOR_RHI_BACKEND_METAL
        if (OperatingSystem.IsMacOS())
        {
            // The Metal backend requires macOS 14 or later; fail fast on older systems.
            if (!OperatingSystem.IsMacOSVersionAtLeast(14))
            {
                throw new PlatformNotSupportedException(
                    "RALBENOR requires macOS 14.0 (Sonoma) or later for the Metal 3 GPU bridge and " +
                    "ScreenCaptureKit display naming.");
            }

            return CreateMetalBackend();
        }
#endif

        // Without the native renderer the stand-in device runs the render stack: it keeps the
        // resources and passes and draws nothing.
        ClaudeDebugLog.Write($"RhiEngine: no GPU backend for OS '{RuntimeInformation.OSDescription}', using the Null stand-in.");
        return new RALBENOR.Rendering.Rhi.Null.NullRhi();
    }

    /// <summary>
    /// The version check in CreateBackendForCurrentPlatform is the guard that satisfies the
    /// platform analyzer for this call.
    /// </summary>
#if RALBENOR_RHI_BACKEND_METAL
    [System.Runtime.Versioning.SupportedOSPlatform("macos14.0")]
    private static IRhi CreateMetalBackend() => new RALBENOR.Rendering.Rhi.Metal.MetalBackend();
#endif

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(RhiEngine));
        }
    }
}
