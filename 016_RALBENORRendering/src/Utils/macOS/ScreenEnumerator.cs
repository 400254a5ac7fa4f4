using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using RALBENOR.Rendering.Interop;
using RALBENOR.Rendering.Models;

namespace RALBENOR.Rendering.Utils.macOS;

/// <summary>
///     Enumerates all connected screens on macOS using the native renderer interop.
/// </summary>
public static class ScreenEnumerator
{
    /// <summary>
    ///     Fires when the native library reports a change in the display
    ///     configuration. Exceptions thrown by subscribers are swallowed.
    /// </summary>
    public static event EventHandler? ScreenConfigurationChanged;

    /// <summary>
    /// Held in a static field so the delegate handed to native code is never garbage-collected
    /// while the native side can still call it.
    /// </summary>
    private static RalbenorRendererInterop.ScreenChangeDelegate? _nativeCb;
    private static readonly object HotplugGate = new();

    /// <summary>
    ///     Idempotently register a C-side display hotplug callback. Safe to call
    ///     from any thread; only the first call does work. No-op on non-macOS hosts.
    /// </summary>
    public static void EnsureHotplugWired()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return;
        lock (HotplugGate)
        {
            // A non-null callback means it was already registered, so the native setter runs only
            // once per process.
            if (_nativeCb != null) return;
            _nativeCb = () =>
            {
                try
                {
                    // Runs on whatever thread the native library invokes it from, with a null
                    // sender.
                    ScreenConfigurationChanged?.Invoke(null, EventArgs.Empty);
                }
                catch
                {
                    // Subscriber exceptions must not propagate into native code.
                }
            };
            RalbenorRendererInterop.SetScreenChangeCallback(_nativeCb);
        }
    }

    /// <summary>
    ///     Get information about all connected displays, sorted with the primary first.
    /// </summary>
    public static IReadOnlyList<MonitorInfo> GetMonitors()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return Array.Empty<MonitorInfo>();

        // Init is called on every enumeration. Any non-zero result is treated as failure and
        // yields an empty list.
        var initResult = RalbenorRendererInterop.Init();
        if (initResult != 0)
            return Array.Empty<MonitorInfo>();

        var screenCount = RalbenorRendererInterop.GetScreenCount();
        if (screenCount <= 0) return Array.Empty<MonitorInfo>();

        var list = new List<MonitorInfo>(screenCount);
        for (var i = 0; i < screenCount; i++)
        {
            var info = new RalbenorRendererInterop.RalbenorScreenInfo();
            // A screen whose info query fails is skipped, so the returned list can be shorter than
            // the count and Index values may have gaps.
            if (RalbenorRendererInterop.GetScreenInfo(i, ref info) != 0)
                continue;

            list.Add(new MonitorInfo(
                info.Index,
                info.Name,
                info.Width,
                info.Height,
                info.X,
                info.Y,
                info.IsPrimary > 0,
                info.IsBuiltin != 0 ? DisplayKind.Builtin : DisplayKind.External));
        }

        // Primary first, then left-to-right by X — matches Windows ordering.
        list.Sort((a, b) =>
        {
            if (a.IsPrimary && !b.IsPrimary) return -1;
            if (!a.IsPrimary && b.IsPrimary) return 1;
            return a.X.CompareTo(b.X);
        });

        return list;
    }
}
