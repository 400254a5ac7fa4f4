/*
 * Presents rendered canvas surfaces on a Windows display through the IRhi abstraction. The
 * constructor takes an IRhi and a Renderer that are already built. Initialize resolves the target
 * monitor, builds one RhiSwapChainPresenter from a SwapChainDesc sized to DisplayWidth by
 * DisplayHeight, and then calls Show. After that, each ConsumeSurface call passes the surface's
 * RhiRt texture to PresentCanvas, gated by the show and disposed flags, and adds the timing to
 * one-second diagnostic windows. No thread or polling loop is created, so presents run on whatever
 * thread calls ConsumeSurface; Dispose clears the flags and releases the presenter.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using RALBENOR.Rendering.Abstractions;
using RALBENOR.Rendering.Core;
using RALBENOR.Rendering.Models;
using RALBENOR.Rendering.Rhi;
using RALBENOR.Rendering.Utils.Windows;
using RALBENOR.Data.Models.State;
using RALBENOR.Utils;
using Microsoft.Extensions.Logging;

namespace RALBENOR.Rendering.Outputs.Windows;

/// <summary>
/// <see cref="RhiDisplayOutput"/> 是 <see cref="PlatformDisplayOutput"/> 的 IRhi 版本：
/// 「Initialize」「ConsumeSurface」「Dispose」三个 platform-specific 钩子走 IRhi 抽象：
///
/// <list type="bullet">
/// <item>构造时收到已构造好的 <see cref="Renderer"/> 与 <see cref="IRhi"/>。</item>
/// <item>Initialize 只创建一个 <see cref="RhiSwapChainPresenter"/> 走 IRhi。每次
///   <see cref="ConsumeSurface"/> 一行：<see cref="RhiSwapChainPresenter.PresentCanvas"/>。</item>
/// </list>
/// </summary>
[SupportedOSPlatform("windows10.0")]
public sealed partial class RhiDisplayOutput : IPlatformDisplayOutput
{
        // ─────────────────────────────────────────────────────────────────
        //  Properties
        // ─────────────────────────────────────────────────────────────────

        /// <summary>屏幕轮廓唯一 ID（如 "screen-0"）。</summary>
        public required string Id { get; init; }

        /// <summary>输出媒介：始终 Window。</summary>
        public OutputType Type => OutputType.Window;

        /// <summary>
        /// true = Show 之后且未 Dispose（与 V1 <see cref="PlatformDisplayOutput.IsActive"/> 同义）。
        /// </summary>
        public bool IsActive => _show && !_disposed;

        /// <summary>visibility 单 bool 简化版：Show 之后且未 Dispose。</summary>
        public bool IsVisible => _show && !_disposed;

        /// <summary>输出优先级。</summary>
        public int Priority => 20;

        /// <summary>渲染目标宽度（Initialize 用）。</summary>
        public int RequestedWidth
        {
            get
            {
                DisplayRouting r = Routing;
                // A Routing with RenderWidth 1280 yields 1280, while a null Routing or a
                // RenderWidth of zero or less falls back to DisplayWidth, for example 1920.
                return (r is { RenderWidth: > 0 }) ? r.RenderWidth : DisplayWidth;
            }
        }

        /// <summary>渲染目标高度（Initialize 用）。</summary>
        public int RequestedHeight
        {
            get
            {
                DisplayRouting r = Routing;
                // Same fallback as RequestedWidth: a positive Routing.RenderHeight wins, otherwise
                // DisplayHeight is used.
                return (r is { RenderHeight: > 0 }) ? r.RenderHeight : DisplayHeight;
            }
        }

        /// <summary>多 canvas 合并到本 output 的 displayTexture。</summary>
        public bool MergeAllCanvases
        {
            get
            {
                DisplayRouting r = Routing;
                // A null Routing counts as false, so merge mode applies only when the routing
                // explicitly sets it.
                return r?.MergeAllCanvases == true;
            }
        }

        /// <summary>返回合并模式的渲染地板。</summary>
        public (int Width, int Height) MergedCanvasRenderFloor
        {
            get
            {
                if (!MergeAllCanvases)
                {
                    // Outside merge mode the floor is reported as (0, 0).
                    return (0, 0);
                }

                // In merge mode the floor comes from MergedRenderWidth and MergedRenderHeight.
                return (MergedRenderWidth, MergedRenderHeight);
            }
        }

        // ─────────────────────────────────────────────────────────────────
        //  Fields (非 RHI 字段同 PlatformDisplayOutput)
        // ─────────────────────────────────────────────────────────────────

        /// <summary>显示宽度。</summary>
        public int DisplayWidth { get; set; }

        /// <summary>显示高度。</summary>
        public int DisplayHeight { get; set; }

        /// <summary>目标显示器在 <c>MonitorEnumerator.GetMonitors()</c> 中的索引。</summary>
        public int MonitorIndex { get; init; }

        /// <summary>是否使用 Fullscreen 模式。</summary>
        public bool IsFullscreen { get; set; } = true;

        /// <summary>显示路由配置。</summary>
        public DisplayRouting Routing { get; set; }

        // ─────────────────────────────────────────────────────────────────
        //  Private fields
        // ─────────────────────────────────────────────────────────────────

        /// <summary>最近一次 present 失败的诊断信息。</summary>
        internal string? SwapChainDiagnosticState => _swapChainDiagnosticState;

        /// <summary>本实例专属 RenderThread 诊断身份（无独立线程，始终 null）。</summary>
        internal Thread? DiagnosticThread => null;

        /// <summary>构造时注入的 IRhi。</summary>
        internal IRhi BoundRhi => rhi;

        /// <summary>构造时注入的 Renderer。</summary>
        internal Renderer BoundRenderer => renderer;

        private readonly IRhi rhi;
        private readonly Renderer renderer;
        private RhiSwapChainPresenter? presenter;
        /// <summary>
        /// Volatile so that a change made by Show, Hide or Dispose is seen by the thread calling
        /// ConsumeSurface without a lock.
        /// </summary>
        private volatile bool _show = false;
        private bool _initialized = false;
        private bool _disposed = false;
        /// <summary>
        /// An int rather than a bool so that Interlocked.Exchange can let exactly one caller write
        /// the first-present log line.
        /// </summary>
        private int _firstConsumeLogged = 0;
        /// <summary>
        /// Holds the last present failure as "TypeName:message"; a later successful present does
        /// not clear it.
        /// </summary>
        private volatile string? _swapChainDiagnosticState;
        /// <summary>
        /// Count, total and max cover the current diagnostic window and are reset together once the
        /// window closes.
        /// </summary>
        private long _diag_rhiPresentCount;
        private long _diag_rhiPresentTotalMs;
        private long _diag_rhiPresentMaxMs;
        /// <summary>
        /// The window start is in Environment.TickCount64 milliseconds; Show resets it so the first
        /// window begins when presents are allowed.
        /// </summary>
        private long _diag_rhiLogWindowStartMs;

        public RhiDisplayOutput(IRhi rhi, Renderer renderer)
        {
            // Both dependencies are required here because Initialize and ConsumeSurface use the
            // stored fields without further null checks.
            if (rhi == null)
            {
                throw new ArgumentNullException(nameof(rhi));
            }

            if (renderer == null)
            {
                throw new ArgumentNullException(nameof(renderer));
            }

            this.rhi = rhi;
            this.renderer = renderer;
        }

        // ─────────────────────────────────────────────────────────────────
        //  IOutputTarget
        // ─────────────────────────────────────────────────────────────────

        /// <summary>
        /// <para><b>IRhi 化</b>：</para>
        /// <list type="bullet">
        /// <item>不创建 / 注入 Renderer（已被构造侧注入）；</item>
        /// <item>创建一个 <see cref="RhiSwapChainPresenter"/>，把目标显示器的 HMONITOR 配给 IRhi；</item>
        /// <item>无 render 线程、无 polling 循环。</item>
        /// </list>
        /// </summary>
        public void Initialize()
        {
            // The checks run in this order, so a disposed instance throws even if it was
            // initialized, while a second Initialize on a live instance returns quietly.
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(RhiDisplayOutput));
            }

            if (_initialized)
            {
                return;
            }

            // SupportedOSPlatform only informs the analyzer; this runtime check stops on other
            // systems before any user32 call is made.
            if (!OperatingSystem.IsWindows())
            {
                throw new PlatformNotSupportedException(
                    "RhiDisplayOutput requires Windows for HMONITOR → HWND resolution.");
            }

            ClaudeDebugLog.Write(
                $"[RhiDisplayOutput:{Id}] Initialize ENTRY: displayWidth={DisplayWidth} displayHeight={DisplayHeight} monitorIndex={MonitorIndex}");

            // 1) Resolve monitor → HMONITOR
            RhiSwapChainPresenter? presenterLocal = null;
            try
            {
                // Both helpers swallow enumeration failures and return IntPtr.Zero or the default
                // label, so a bad MonitorIndex does not throw here.
                IntPtr hwnd = ResolveTargetWindow(MonitorIndex);
                string? sessionLabel = ResolveMonitorLabel(MonitorIndex);

                // The swap chain is sized from DisplayWidth and DisplayHeight, not from
                // RequestedWidth and RequestedHeight, with two RGBA8 buffers, and the handle from
                // ResolveTargetWindow goes into TargetWindow.
                SwapChainDesc desc = new(
                    TargetWindow: hwnd,
                    Width: DisplayWidth,
                    Height: DisplayHeight,
                    Format: TextureFormat.Rgba8Unorm,
                    BufferCount: 2,
                    SessionLabel: sessionLabel,
                    ClientLabel: Id);
                presenterLocal = new RhiSwapChainPresenter(rhi, renderer, desc);
            }
            catch (Exception ex)
            {
                presenterLocal?.Dispose();
                ClaudeDebugLog.Write(
                    $"[RhiDisplayOutput:{Id}] Initialize ABORT CreateSwapChain throw {ex.GetType().Name}:{ex.Message}");
                // Any failure is rethrown as InvalidOperationException with the original as the
                // inner exception, and _initialized stays false, so Initialize can be called
                // again.
                throw new InvalidOperationException(
                    $"[RhiDisplayOutput:{Id}] IRhi.CreateSwapChain 失败 — {ex.Message}", ex);
            }

            // The presenter field and _initialized are set only after construction succeeds, so a
            // failed attempt leaves no half-built state.
            presenter = presenterLocal;
            _initialized = true;
            ClaudeDebugLog.Write($"[RhiDisplayOutput:{Id}] ATTACH-IRHI ok, initialized=true");

            // Show runs last because it throws unless _initialized is already true.
            Show();
        }

        /// <summary>
        /// <para><b>IRhi 化的核心契约</b>：per-frame 走 <see cref="RhiSwapChainPresenter.PresentCanvas"/>。</para>
        ///
        /// <para><b>语义要点</b>：</para>
        /// <list type="bullet">
        /// <item>前置：<see cref="_show"/> true 且未释放，presenter 存在且 surface 的 RhiRt 有效。</item>
        /// <item>第一次 consume 时打印一次诊断日志。</item>
        /// <item>每秒统计 present 次数 / 平均 / 峰值耗时，异常时打印。</item>
        /// </list>
        /// </summary>
        public void ConsumeSurface(ICanvasSurface? surface)
        {
            // Each precondition failure returns silently, so callers can push frames before
            // Initialize, while hidden, or after Dispose without getting errors.
            if (_disposed)
            {
                return;
            }

            if (_show == false)
            {
                return;
            }

            if (surface == null)
            {
                return;
            }

            // Reading the presenter into a local once means a concurrent Dispose that nulls the
            // field cannot cause a null dereference between the check and the call.
            RhiSwapChainPresenter? p = presenter;
            if (p == null)
            {
                return;
            }

            TextureHandle srv = surface.RhiRt;
            // A surface without a valid render target handle drops the frame instead of
            // presenting.
            if (srv.IsValid == false)
            {
                return;
            }

            // Exchange returns the old value, so only the first caller ever sees 0 and writes the
            // log line.
            if (Interlocked.Exchange(ref _firstConsumeLogged, 1) == 0)
            {
                ClaudeDebugLog.Write(
                    $"[RhiCONSUME:{Id}] first present: srv={srv.Id}, thread={Environment.CurrentManagedThreadId}");
            }

            long acquireStart = Environment.TickCount64;
            try
            {
                // Strict per-canvas blit → swapchain backbuffer（raw COPY_SOURCE）。
                p.PresentCanvas(srv, PresentMode.Immediate);
            }
            catch (ObjectDisposedException)
            {
                // RHI 在 shutdown 阶段释放 → 不当作致命错误
                return;
            }
            catch (Exception ex)
            {
                // Other failures are recorded for SwapChainDiagnosticState and swallowed; the
                // frame is dropped and left out of the timing stats.
                _swapChainDiagnosticState = ex.GetType().Name + ":" + ex.Message;
                ClaudeDebugLog.Write(
                    $"[RhiCONSUME:{Id}] Present threw: " + _swapChainDiagnosticState);
                return;
            }

            // Only successful presents reach this point and are added to the window's count, total
            // and max.
            long presentMs = Environment.TickCount64 - acquireStart;
            _diag_rhiPresentCount += 1;
            _diag_rhiPresentTotalMs += presentMs;
            if (presentMs > _diag_rhiPresentMaxMs)
            {
                _diag_rhiPresentMaxMs = presentMs;
            }

            // RHI present 转发节拍（每秒）打印 present 速率/平均/峰值，便于排查 FPS 异常
            long nowMs = Environment.TickCount64;
            // The window is checked only when a present succeeds, so if frames stall it can last
            // well over one second before it is logged and reset.
            if (nowMs - _diag_rhiLogWindowStartMs >= 1000L)
            {
                long count = _diag_rhiPresentCount;
                long avgMs = count > 0 ? _diag_rhiPresentTotalMs / count : 0L;
                // Logs only when something looks off. For example, count 60 with avg 5 ms and max
                // 12 ms stays silent, while count 15, an average above 16 ms, or any present above
                // 20 ms is logged.
                if (count < 20 || avgMs > 16L || _diag_rhiPresentMaxMs > 20L)
                {
                    ClaudeDebugLog.Write(
                        $"[RhiCONSUME:{Id}] per-second present: count={count}/s, avgMs={avgMs}, maxMs={_diag_rhiPresentMaxMs}");
                }

                // All counters reset after each window, whether or not it was logged.
                _diag_rhiPresentCount = 0L;
                _diag_rhiPresentTotalMs = 0L;
                _diag_rhiPresentMaxMs = 0L;
                _diag_rhiLogWindowStartMs = nowMs;
            }
        }

        /// <summary>允许 present。需先完成 Initialize。
        /// 不创建线程；Show 只翻 <see cref="_show"/> flag。</summary>
        public void Show()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(RhiDisplayOutput));
            }

            if (_initialized == false)
            {
                throw new InvalidOperationException(
                    $"Cannot show RhiDisplayOutput '{Id}' which has not been initialized.");
            }

            // Calling Show again does nothing and keeps the current stats window running.
            if (_show)
            {
                return;
            }

            _show = true;

            // 重置每秒统计窗口起点
            _diag_rhiLogWindowStartMs = Environment.TickCount64;

            ClaudeDebugLog.Write(
                $"[RhiDisplayOutput:{Id}] Show → render thread now allowed to fire");
        }

        /// <summary>隐藏窗口并暂停 present。</summary>
        public void Hide()
        {
            // Hide works before Initialize or after Dispose; it only clears the flag and never
            // touches the presenter.
            if (_show == false)
            {
                return;
            }

            _show = false;

            ClaudeDebugLog.Write(
                $"[RhiDisplayOutput:{Id}] Hide");
        }

        /// <summary>Dispose 实现。停止 present + RhiSwapChainPresenter.Dispose。</summary>
        public void Dispose()
        {
            // A second Dispose returns, so disposal runs once.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _show = false;

            // The field is cleared before disposing, so ConsumeSurface, which snapshots the
            // presenter, sees null from then on; a throw from the presenter's Dispose is logged
            // and not rethrown.
            RhiSwapChainPresenter? p = presenter;
            presenter = null;
            try
            {
                p?.Dispose();
            }
            catch (Exception ex)
            {
                ClaudeDebugLog.Write(
                    $"[RhiDisplayOutput:{Id}] SwapChainPresenter.Dispose threw {ex.GetType().Name}: {ex.Message}");
            }

            ClaudeDebugLog.Write($"[RhiDisplayOutput:{Id}] Disposed");
        }

        // ─────────────────────────────────────────────────────────────────
        //  Helpers
        // ─────────────────────────────────────────────────────────────────

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int x, y; }

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromPoint(POINT pt, uint dwFlags);
        /// <summary>
        /// This value selects the nearest-monitor fallback in MonitorFromPoint.
        /// </summary>
        private const uint MONITOR_DEFAULTTONEAREST = 2;

        /// <summary>调用 user32!MonitorFromPoint 求得 HMONITOR，便于 IRhi 绑定到指定屏幕。
        /// <paramref name="monitorIndex"/> 与 <c>MonitorEnumerator.GetMonitors()</c> 索引对齐。
        /// 失败返回 <see cref="IntPtr.Zero"/>。</summary>
        private static IntPtr ResolveTargetWindow(int monitorIndex)
        {
            if (OperatingSystem.IsWindows() == false)
            {
                return IntPtr.Zero;
            }

            try
            {
                System.Collections.Generic.List<MonitorInfo> monitors =
                    MonitorEnumerator.GetMonitors();
                // An index outside the enumerated list yields IntPtr.Zero instead of throwing.
                if (monitorIndex < 0 || monitorIndex >= monitors.Count)
                {
                    return IntPtr.Zero;
                }

                MonitorInfo m = monitors[monitorIndex];
                // The point is the centre of the monitor rectangle, for example X=1920 and
                // Width=2560 give x=3200; with the nearest-monitor flag, a point off every screen
                // still maps to the closest monitor.
                POINT pt = new POINT { x = m.X + m.Width / 2, y = m.Y + m.Height / 2 };
                IntPtr hmon = MonitorFromPoint(pt, MONITOR_DEFAULTTONEAREST);
                return hmon;
            }
            catch
            {
                // Any exception from enumeration or the native call is turned into IntPtr.Zero.
                return IntPtr.Zero;
            }
        }

        /// <summary>把 <see cref="MonitorInfo.Name"/> 折成 SessionLabel。
        /// 枚举失败返回 <c>"session:default"</c>。</summary>
        private static string ResolveMonitorLabel(int monitorIndex)
        {
            if (OperatingSystem.IsWindows() == false)
            {
                return "session:default";
            }

            try
            {
                System.Collections.Generic.List<MonitorInfo> monitors =
                    MonitorEnumerator.GetMonitors();
                if (monitorIndex < 0 || monitorIndex >= monitors.Count)
                {
                    return "session:default";
                }

                string? raw = monitors[monitorIndex].Name;
                // A name N becomes "N:session"; a null, empty or whitespace name, a bad index, or
                // any exception gives "session:default".
                return string.IsNullOrWhiteSpace(raw) == true ? "session:default" : (raw + ":session");
            }
            catch
            {
                return "session:default";
            }
        }
    }
