using System.Runtime.InteropServices;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Rendering.Abstractions;
using RALBENOR.Rendering.Interop;
using RALBENOR.Rendering.Models;

namespace RALBENOR.Rendering.Outputs.macOS;

/// <summary>
///     macOS Metal display output. Implements IPlatformDisplayOutput.
///     All native interop goes through <see cref="RalbenorRendererInterop" />.
/// </summary>
/// <remarks>
///     <para>
///         <see cref="Dispose" /> is idempotent. If a native window exists, its close callback is
///         unregistered, the window is destroyed and the handle is zeroed; the managed GCHandle
///         (close-callback target) is freed. A subsequent <see cref="Dispose" /> is a no-op.
///     </para>
/// </remarks>
public sealed class MetalDisplayOutput : IPlatformDisplayOutput
{
    private int _nativeHandle;
    private DisplayRouting? _routing;
    private int _renderWidth;
    private int _renderHeight;
    private RalbenorRendererInterop.CloseCallbackDelegate? _closeCallback;
    private GCHandle _closeCallbackHandle;
    public required string Id { get; init; }
    public OutputType Type => OutputType.MetalDisplay;
    public bool IsActive { get; private set; }
    public bool IsVisible { get; private set; }
    public int DisplayWidth { get; set; }
    public int DisplayHeight { get; set; }
    public int Priority => 100;
    public int MonitorIndex { get; init; }
    public bool IsFullscreen { get; set; } = true;

    public int RenderWidth
    {
        // A non-positive stored size falls back to the display size, so an output with no explicit
        // render size renders at DisplayWidth by DisplayHeight.
        get => _renderWidth <= 0 ? DisplayWidth : _renderWidth;
        init => _renderWidth = value;
    }

    public int RenderHeight
    {
        get => _renderHeight <= 0 ? DisplayHeight : _renderHeight;
        init => _renderHeight = value;
    }

    public int RequestedWidth => RenderWidth;
    public int RequestedHeight => RenderHeight;
    public bool MergeAllCanvases => Routing?.MergeAllCanvases ?? false;

    public (int Width, int Height) MergedCanvasRenderFloor =>
        MergeAllCanvases ? RenderSizeFloor.MergedCanvasExternal : (0, 0);

    public DisplayRouting? Routing
    {
        get => _routing;
        set
        {
            // Kept so the window is resized only when the routed render size actually changes, not
            // on every routing update.
            DisplayRouting? previous = _routing;
            _routing = value;
            // Without a window the value is only stored; Initialize applies it after creating the
            // window.
            if (_nativeHandle == 0)
            {
                return;
            }

            RalbenorRendererInterop.RalbenorBlitParams blitParams = value == null
                ? RalbenorRendererInterop.RalbenorBlitParams.Default
                : ToBlitParams(value);
            RalbenorRendererInterop.SetWindowRouting(_nativeHandle, ref blitParams);

            // Resize the native window when the routed render dimensions change.
            if (value is { RenderWidth: > 0, RenderHeight: > 0 }
                && (previous == null
                    || previous.RenderWidth != value.RenderWidth
                    || previous.RenderHeight != value.RenderHeight))
            {
                RalbenorRendererInterop.SetWindowSize(_nativeHandle, value.RenderWidth, value.RenderHeight);
            }
        }
    }

    private static RalbenorRendererInterop.RalbenorBlitParams ToBlitParams(DisplayRouting r)
    {
        NormalizedRect src = r.SourceRect;
        NormalizedRect dst = r.TargetRect;
        return new RalbenorRendererInterop.RalbenorBlitParams
        {
            SrcOriginX = src.X,
            SrcOriginY = src.Y,
            SrcSizeX = src.Width,
            SrcSizeY = src.Height,
            DstOriginX = dst.X,
            DstOriginY = dst.Y,
            DstSizeX = dst.Width,
            DstSizeY = dst.Height,
            Rotation = (int)r.Rotation
        };
    }

    /// <summary>
    ///     Initialize the native renderer and create the native window
    ///     at the configured RenderWidth and RenderHeight.
    /// </summary>
    public void Initialize()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            throw new PlatformNotSupportedException("MetalDisplayOutput is macOS-only");
        }

        // Repeated calls are no-ops once a window exists, so Init and CreateWindow run at most
        // once per window.
        if (_nativeHandle != 0)
        {
            return;
        }

        int rc = RalbenorRendererInterop.Init();
        if (rc != 0)
        {
            throw new InvalidOperationException($"RALBENOR renderer initialization failed with error code {rc}");
        }

        int handle = RalbenorRendererInterop.CreateWindow(MonitorIndex, RenderWidth, RenderHeight);
        if (handle == 0)
        {
            throw new InvalidOperationException($"Failed to create native window for monitor {MonitorIndex}");
        }

        _nativeHandle = handle;
        RegisterCloseCallback();

        // Routing assigned before the window existed was only stored, so it is pushed to the
        // native side here.
        if (_routing != null)
        {
            RalbenorRendererInterop.RalbenorBlitParams bp = ToBlitParams(_routing);
            RalbenorRendererInterop.SetWindowRouting(_nativeHandle, ref bp);
            if (_routing is { RenderWidth: > 0, RenderHeight: > 0 })
            {
                RalbenorRendererInterop.SetWindowSize(_nativeHandle, _routing.RenderWidth, _routing.RenderHeight);
            }
        }

        IsActive = true;
        IsVisible = true;
    }

    /// <summary>
    ///     Attach an existing native window handle instead of creating a new one.
    /// </summary>
    internal void AttachWindow(int handle)
    {
        // Zero means "no window" throughout this class, so only positive handles are accepted.
        if (handle <= 0)
        {
            throw new ArgumentException("Handle must be positive", nameof(handle));
        }

        _nativeHandle = handle;
        RegisterCloseCallback();
        IsActive = true;
        IsVisible = true;
    }

    /// <summary>
    ///     Pin this output's Id and register it as the user data of the native close callback.
    /// </summary>
    private void RegisterCloseCallback()
    {
        // The GCHandle keeps the Id string alive while native code holds its pointer as user data;
        // Dispose and ReleaseWindow free it. Calling this twice without either would overwrite and
        // leak the earlier handle.
        _closeCallbackHandle = GCHandle.Alloc(Id);
        // The delegate is stored in a field so it stays reachable while native code may call it; a
        // collected delegate would leave native code calling into freed memory.
        _closeCallback = OnCloseRequested;
        RalbenorRendererInterop.SetCloseCallback(_nativeHandle, _closeCallback, GCHandle.ToIntPtr(_closeCallbackHandle));
    }

    /// <summary>
    /// Static so the callback reaches this output only through the pinned Id, never through a
    /// reference to the instance.
    /// </summary>
    private static void OnCloseRequested(nint userData)
    {
        try
        {
            if (userData == IntPtr.Zero)
            {
                return;
            }

            GCHandle gch = GCHandle.FromIntPtr(userData);
            if (gch.Target is string id)
            {
                ExternalDisplayCloseSignal.RaiseUserCloseRequested(id);
            }
        }
        catch
        {
            // MUST NOT propagate; native caller cannot unwind CLR.
        }
    }

    /// <summary>
    ///     Submit a canvas surface's texture for display.
    /// </summary>
    public void ConsumeSurface(ICanvasSurface? surface)
    {
        // Frames arriving before Initialize or after Dispose are dropped silently, whereas an
        // invalid texture on a live output throws.
        if (!IsActive || _nativeHandle == 0)
        {
            return;
        }

        if (surface == null)
        {
            return;
        }

        if (!surface.RhiRt.IsValid)
        {
            throw new InvalidOperationException($"Surface RHI texture handle {surface.RhiRt} is invalid");
        }

        RalbenorRendererInterop.SubmitRhiTexture(_nativeHandle, surface.RhiRt.Id);
    }

    public void Show()
    {
        if (_nativeHandle == 0)
        {
            return;
        }

        RalbenorRendererInterop.ShowWindow(_nativeHandle);
        IsVisible = true;
    }

    public void Hide()
    {
        if (_nativeHandle == 0)
        {
            return;
        }

        RalbenorRendererInterop.HideWindow(_nativeHandle);
        IsVisible = false;
    }

    /// <summary>Update the window's render size at runtime.</summary>
    public void SetRenderSize(int width, int height)
    {
        // Non-positive sizes are ignored so the stored size never falls back to the display size
        // by accident.
        if (width <= 0 || height <= 0)
        {
            return;
        }

        _renderWidth = width;
        _renderHeight = height;
        if (_nativeHandle != 0)
        {
            RalbenorRendererInterop.SetWindowSize(_nativeHandle, width, height);
        }
    }

    /// <summary>
    ///     Dispose the native window. Idempotent: the close callback is unregistered
    ///     before the window is destroyed and the handle is zeroed.
    /// </summary>
    public void Dispose()
    {
        if (_nativeHandle != 0)
        {
            // Unregister the native close callback before destroying the window.
            RalbenorRendererInterop.SetCloseCallback(_nativeHandle, null!, IntPtr.Zero);
            RalbenorRendererInterop.DestroyWindow(_nativeHandle);
            _nativeHandle = 0;
        }

        // Checked separately because the handle is allocated only once a window exists; disposing
        // an output that never got one skips the Free.
        if (_closeCallbackHandle.IsAllocated)
        {
            _closeCallbackHandle.Free();
        }

        _closeCallback = null;
        IsActive = false;
        IsVisible = false;
    }

    /// <summary>
    ///     Release the native window and close-callback binding WITHOUT calling DestroyWindow,
    ///     so the window can be attached elsewhere via <see cref="AttachWindow" />.
    ///     The managed GCHandle is freed since the close callback no longer
    ///     references this instance.
    /// </summary>
    internal void ReleaseWindow()
    {
        if (_nativeHandle != 0)
        {
            // The window stays alive for whoever attaches it next, so only this output's callback
            // binding is removed.
            RalbenorRendererInterop.SetCloseCallback(_nativeHandle, null!, IntPtr.Zero);
            _nativeHandle = 0;
        }

        if (_closeCallbackHandle.IsAllocated)
        {
            _closeCallbackHandle.Free();
        }

        _closeCallback = null;
        IsActive = false;
        IsVisible = false;
    }
}
