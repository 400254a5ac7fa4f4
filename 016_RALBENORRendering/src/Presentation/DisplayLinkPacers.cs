using System.Runtime.CompilerServices;
using Avalonia.Controls;
using RALBENOR.Rendering.Interop;
using RALBENOR.Rendering.Models;

namespace RALBENOR.Rendering.Presentation;

/// <summary>
/// macOS pacers: each window gets a pacer driven by the refresh link of its NSWindow, so the
/// preview of a window follows the display that window is on.
/// </summary>
public sealed class DisplayLinkPacers : IPresentationPacers
{
    private readonly ConditionalWeakTable<TopLevel, DisplayLinkPacer> _pacers = new();

    public IPresentationPacer For(TopLevel topLevel)
    {
        ArgumentNullException.ThrowIfNull(topLevel);
        return _pacers.GetValue(topLevel, static t =>
        {
            nint window = t.TryGetPlatformHandle()?.Handle ?? nint.Zero;
            var pacer = new DisplayLinkPacer(window, new RenderConfiguration().TargetFps);
            pacer.Start();
            return pacer;
        });
    }

    /// <summary>Pacer blocked in <c>ralbenor_refresh_link_wait</c> between ticks.</summary>
    private sealed class DisplayLinkPacer : ThreadedPacer
    {
        private readonly nint _link;
        private ulong _lastTick;
        private bool _released;

        public DisplayLinkPacer(nint nsWindow, int maxFps)
        {
            _link = RalbenorRendererInterop.RefreshLinkCreate(nsWindow, maxFps);
            RalbenorRendererInterop.RefreshLinkSetRunning(_link, 1);
        }

        public override PacerKind Kind => PacerKind.DisplayLink;

        protected override PacerFailureKind WaitForVsync()
        {
            // The wait returns without a newer tick once the link is closed; Stop then ends the loop.
            RalbenorRendererInterop.RefreshLinkWait(_link, _lastTick, out RalbenorRendererInterop.RalbenorRefreshTick tick);
            _lastTick = Math.Max(_lastTick, tick.TickCount);
            return PacerFailureKind.None;
        }

        protected override void WakeWaiter() => RalbenorRendererInterop.RefreshLinkClose(_link);

        public override void Dispose()
        {
            base.Dispose();
            if (_released)
                return;
            _released = true;
            RalbenorRendererInterop.RefreshLinkRelease(_link);
        }
    }
}
