using System.Runtime.InteropServices;

namespace RALBENOR.Rendering.Interop;

/// <summary>
/// P/Invoke bindings for the Swift RalbenorRenderer library (macOS).
///
/// Provides display discovery, per-screen window creation, and
/// Metal-based frame submission for the Preview Display feature.
///
/// The dylib is built from RendererSwift/ and linked at runtime via
/// an @rpath of @executable_path/../Frameworks/libRalbenorRenderer.dylib.
/// </summary>
public static class RalbenorRendererInterop
{
    private const string LibraryName = "libRalbenorRenderer";

    /// <summary>
    /// Per-screen information returned by the shim.
    /// Layout matches RalbenorScreenInfo in Sources/ObjCBridge/include/RalbenorRenderer.h.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RalbenorScreenInfo
    {
        /// <summary>
        /// Field order and the two padding bytes must match the native layout; the padding keeps
        /// RefreshRate on a 4-byte boundary.
        /// </summary>
        public int Index;
        public int Width;
        public int Height;
        public int X;
        public int Y;
        /// <summary>
        /// A nonzero byte means true; the fields are bytes rather than bool so each one marshals as
        /// a single byte.
        /// </summary>
        public byte IsPrimary;
        public byte IsBuiltin;
        private byte _padding1;
        private byte _padding2;
        public float RefreshRate;

        /// <summary>
        /// Fixed 256-byte inline buffer; the native side is expected to write a NUL-terminated
        /// UTF-8 name.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public byte[] NameBytes;

        public string Name
        {
            get
            {
                if (NameBytes == null) return string.Empty;
                // A buffer with no NUL is decoded in full, so a name of exactly 256 bytes is still
                // read.
                int nullIndex = Array.IndexOf(NameBytes, (byte)0);
                if (nullIndex < 0) nullIndex = NameBytes.Length;
                return System.Text.Encoding.UTF8.GetString(NameBytes, 0, nullIndex);
            }
        }
    }

    /// <summary>
    /// NDC-space blit parameters for a preview window. Origin is bottom-left,
    /// +X right, +Y up; (0, 0) is the center, (-1, -1) bottom-left, (1, 1)
    /// top-right. <see cref="Default"/> maps the full source onto the full
    /// destination without rotation.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RalbenorBlitParams
    {
        /// <summary>
        /// Origins and sizes are in NDC, where a full span is origin -1 and size 2.
        /// </summary>
        public float SrcOriginX, SrcOriginY, SrcSizeX, SrcSizeY;
        public float DstOriginX, DstOriginY, DstSizeX, DstSizeY;
        public int Rotation;
        /// <summary>
        /// Padding makes the struct 48 bytes, which must stay in step with the native definition.
        /// </summary>
        private int _padding1, _padding2, _padding3;

        /// <summary>
        /// Rotation and padding are left at zero, meaning no rotation.
        /// </summary>
        public static RalbenorBlitParams Default => new RalbenorBlitParams
        {
            SrcOriginX = -1f, SrcOriginY = -1f, SrcSizeX = 2f, SrcSizeY = 2f,
            DstOriginX = -1f, DstOriginY = -1f, DstSizeX = 2f, DstSizeY = 2f,
        };
    }

	/// <summary>
	/// Liveness check against the native library.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ralbenor_renderer_ping")]
	public static extern int Ping();

    /// <summary>
    /// Initialize ObjC class registrations.
    /// Must be called before creating any RalbenorRenderer objects.
    /// Thread: main.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ralbenor_renderer_init")]
    public static extern int Init();

    /// <summary>
    /// Tear down the application. Thread: main.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ralbenor_renderer_shutdown")]
    public static extern void Shutdown();

    /// <summary>
    /// Number of NSScreens currently plugged in. Snapshot only.
    /// Thread: main.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ralbenor_renderer_get_screen_count")]
    public static extern int GetScreenCount();

    /// <summary>
    /// Snapshot the screen at the given NSScreens index.
    /// Returns 1 if found, 0 if index is out of range.
    /// Thread: main.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ralbenor_renderer_get_screen_info")]
    public static extern int GetScreenInfo(int index, ref RalbenorScreenInfo info);

    /// <summary>
    /// Create an NSWindow on the given screen, borderless and floating.
    /// Returns the window ID to pass to DestroyWindow or SubmitFrame.
    /// Returns NSNotFound masked to int::max on failure.
    /// Thread: main.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ralbenor_renderer_create_window")]
    public static extern int CreateWindow(int screenIndex, int renderWidth, int renderHeight);

    /// <summary>
    /// Close and release a window created by CreateWindow. Thread: main.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ralbenor_renderer_destroy_window")]
    public static extern void DestroyWindow(int windowId);

    /// <summary>
    /// Show a window. Thread: main.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ralbenor_renderer_show_window")]
    public static extern void ShowWindow(int windowId);

    /// <summary>
    /// Hide a window without destroying it. Thread: main.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ralbenor_renderer_hide_window")]
    public static extern void HideWindow(int windowId);

    /// <summary>
    /// Resize a window's backing render surface.
    /// Reallocates the internal Metal texture on the next SubmitFrame.
    /// Thread: main.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ralbenor_renderer_set_window_size")]
    public static extern void SetWindowSize(int windowId, int width, int height);

    /// <summary>
    /// Submit a frame. The IOSurface is wrapped as an MTLTexture,
    /// synced, and blitted into the window's render surface.
    /// The caller retains ownership of the IOSurface; the shim does
    /// not release it. Thread: main (preferred), background (safe).
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ralbenor_renderer_submit_frame")]
    public static extern void SubmitFrame(int windowId, IntPtr iosurface, int width, int height);

    /// <summary>
    /// Zero-copy RHI path: take the current <c>MTLTexture*</c> off an RALBENOR
    /// <see cref="TextureHandle"/> (<c>MetalRhi.GetMetalTexture(handle)</c>)
    /// and submit it directly. Equivalent to <see cref="SubmitFrame"/> but
    /// skips the CPU → IOSurface → CPU round-trip the path rasteriser
    /// currently uses.
    /// Thread: main (preferred), background (safe).
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ralbenor_renderer_submit_rhi_texture")]
    public static extern void SubmitRhiTexture(int windowId, ulong rhiTextureHandle);

    /// <summary>
    /// Attach a per-window snapshot of its source → destination routing.
    /// The params persist inside the shim until overwritten; Metal's
    /// implicit ordering guarantees the next present picks them up.
    /// Thread: main.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ralbenor_renderer_set_window_routing")]
    public static extern void SetWindowRouting(int windowId, ref RalbenorBlitParams p);

    /// <summary>Function pointer for screen observer callbacks.</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ScreenChangeDelegate();

    /// <summary>
    /// Subscribe to NSApplication.didChangeScreenParametersNotification.
    /// Call once after Init. The callback fires on the main thread.
    /// Thread: main.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ralbenor_renderer_set_screen_change_callback")]
    public static extern void SetScreenChangeCallback(ScreenChangeDelegate callback);

    /// <summary>Function pointer for window-close callbacks.</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void CloseCallbackDelegate(IntPtr context);

    /// <summary>
    /// Subscribe to <c>NSWindow.willCloseNotification</c> for a specific
    /// preview window. Fires on the main thread, before the NSWindow is
    /// actually torn down. The managed side uses this to keep its own
    /// preview-tracking dictionary in sync when the user clicks the
    /// window's red close button.
    /// Thread: main.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ralbenor_renderer_set_close_callback")]
    public static extern void SetCloseCallback(int windowId, CloseCallbackDelegate callback, IntPtr context);

    /// <summary>
    /// Test-only: post a synthetic window-close notification carrying
    /// the given windowId, so the close-callback dispatch path is
    /// exercised without minting a real NSWindow via NSApp.runModal.
    /// Thread: main (synchronous post).
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ralbenor_renderer_test_fire_close")]
    public static extern void TestFireClose(int windowId);

    /// <summary>
    /// Test-only: fires the screen-change observer path synchronously, without a real display
    /// change.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ralbenor_renderer_test_fire_screen_observer_dispatch")]
    public static extern void TestFireScreenObserverDispatch();

    // ── Preview DisplayLink (NSView.displayLink refresh-rate-synced presents) ──

    /// <summary>
    /// Install (or replace) a main-thread <c>NSView.displayLink</c> on the
    /// given NSWindow. Each callback fires at the display-link's refresh
    /// cadence and calls <c>[RALBENORPreviewWindow drawAndPresent]</c>, which
    /// encodes a fresh <c>MTLCommandBuffer</c> that blits the current MTLTexture
    /// into the window's drawable.
    /// Idempotent: a previous display link on the same window is invalidated
    /// before the new one is installed.
    /// Thread: main. NSView.displayLink itself only works correctly when
    /// the NSView is attached to the main thread CoreAnimation RunLoop.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ralbenor_renderer_set_preview_displaylink")]
    public static extern void SetPreviewDisplayLink(IntPtr nsWindowHandle);

    /// <summary>
    /// Output of <see cref="GetPreviewDisplayLinkState"/>. Layout matches
    /// RalbenorPreviewDisplayLinkState in RendererSwift/Sources/ObjCBridge/include/RalbenorRenderer.h.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RalbenorPreviewDisplayLinkState
    {
        /// <summary>
        /// Read together with TargetNs as one snapshot; used to check that ticks are advancing.
        /// </summary>
        public ulong TickCount;
        public ulong TargetNs;
    }

    /// <summary>
    /// Snapshot the preview display link's tick state. Used from the test
    /// harness to assert the display link is actually firing.
    /// Thread: main.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ralbenor_renderer_get_preview_displaylink_state")]
    public static extern void GetPreviewDisplayLinkState(out RalbenorPreviewDisplayLinkState state);

    /// <summary>
    /// Toggle the preview display link's *paused* state without ripping
    /// the link down. Resume restores the next-unlock update that
    /// <see cref="SetPreviewDisplayLink"/> configured. Used to
    /// suspend the CVDisplayLink while <c>DesktopWindow.DispatchFrameUpdate</c>
    /// holds <c>_renderLock</c>, so CVDL presents ride the same lock and
    /// can't hitch the full content() closure into the vsync vblank.
    /// Thread: main.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ralbenor_renderer_set_preview_displaylink_paused")]
    public static extern void SetPreviewDisplayLinkPaused(int paused);

    /// <summary>
    /// Test-only: construct a display link without an NSWindow, with the
    /// callback pointer nilled. Exercises the full
    /// start→retain→unretained-callout→invalidate lifecycle without
    /// requiring <c>NSApp.runModal</c>. The installed link is retained
    /// statically and can be fired synchronously via
    /// <c>ralbenor_renderer_test_fire_preview_displaylink</c>.
    /// Thread: main.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ralbenor_renderer_test_install_preview_displaylink_no_appkit")]
    public static extern void TestInstallPreviewDisplayLinkNoAppKit();

    /// <summary>
    /// Test-only: synchronously post a tick notification with the given
    /// target timestamp, driving the same <c>ralbenor_preview_display_link_tick</c>
    /// code as the real CVDisplayLink output callback. Used together with
    /// a null-fn override to validate the CFRetain/unretained dispatch path.
    /// Thread: main.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ralbenor_renderer_test_fire_preview_displaylink")]
    public static extern void TestFirePreviewDisplayLink(ulong targetPresentationNanos);

    /// <summary>
    /// Test-only: create a configured, headless <c>RALBENORPreviewWindow</c>
    /// (MTKView device/source/destination setup) without putting it on
    /// screen. Mirrors <c>ralbenor_renderer_test_install_preview_displaylink_no_appkit</c>
    /// for unit tests that don't want a visible window popping up.
    /// Thread: main.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ralbenor_renderer_test_create_window_no_appkit")]
    public static extern int TestCreateWindowNoAppKit();

    /// <summary>
    /// Test-only counterpart to <c>ralbenor_renderer_test_install_preview_displaylink_no_appkit</c>:
    /// destroy a window created by <see cref="TestCreateWindowNoAppKit"/>.
    /// Thread: main.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ralbenor_renderer_test_destroy_window_no_appkit")]
    public static extern void TestDestroyWindowNoAppKit(int windowId);

    // ── RalbenorRefreshLink (sim-refresh tick source; driven by a non-main queue) ──

    /// <summary>Per-tick payload emitted by the kernel's refresh source. Layout
    /// matches RalbenorRefreshTick in RendererSwift/Sources/ObjCBridge/include/RalbenorRenderer.h.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RalbenorRefreshTick
    {
        /// <summary>
        /// Sequential 24-byte layout; TickCount is the value to pass back as lastSeen to
        /// RefreshLinkWait.
        /// </summary>
        public ulong TickCount;
        public long TimestampNs;
        public long TargetNs;
    }

    /// <summary>
    /// Create a refresh link from a valid NSWindow handle (real preview window).
    /// Returns an opaque pointer the caller must release with
    /// <c>ralbenor_refresh_link_release</c>. Thread: main (window handle is retrieved
    /// there). The actual tick-driving queue runs on a background thread.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ralbenor_refresh_link_create")]
    public static extern IntPtr RefreshLinkCreate(IntPtr nsWindow, int maxFps);

    /// <summary>Arm or disarm the source. Safe from any thread; resume restores
    /// the previously configured timer state via os_activity(barrier:false),
    /// not an immediate fire. Clamped to [0, 1].</summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ralbenor_refresh_link_set_running")]
    public static extern void RefreshLinkSetRunning(IntPtr link, int running);

    /// <summary>Block until a tick newer than <paramref name="lastSeen"/> is
    /// published; writes it to <paramref name="tick"/>. Returns 0 on success,
    /// or once the link is being closed / has been closed (tick is left
    /// unchanged). Preferred over <c>ralbenor_refresh_link_poll</c>: the caller
    /// sleeps inside the shim until there's actually something new.</summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ralbenor_refresh_link_wait")]
    public static extern int RefreshLinkWait(IntPtr link, ulong lastSeen, out RalbenorRefreshTick tick);

    /// <summary>Flag the link closed and wake any <c>RefreshLinkWait</c>
    /// caller. Idempotent; call before releasing a link another thread may
    /// still be blocked on.</summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ralbenor_refresh_link_close")]
    public static extern void RefreshLinkClose(IntPtr link);

    /// <summary>Cancel the timer, release the source and window. Safe to call
    /// once; calling it again on the same pointer is undefined.</summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ralbenor_refresh_link_release")]
    public static extern void RefreshLinkRelease(IntPtr link);

    /// <summary>Test-only: allocate + finalise without an NSWindow. Useful for
    /// exercising the lifecycle (create → start → stop → release) without
    /// requiring a real NSApp.</summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ralbenor_refresh_link_test_create")]
    public static extern IntPtr RefreshLinkTestCreate();

    /// <summary>Synthesise a tick by invoking the private tick routine
    /// synchronously from the caller's thread. Test-only; does not require a
    /// NSRunLoop or any external driving source.</summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ralbenor_refresh_link_test_fire")]
    public static extern void RefreshLinkTestFire(IntPtr link, long timestampNs, long targetNs);
}
