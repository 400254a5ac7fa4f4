/*
 * Forwards the two Desktop Window Manager calls to dwmapi.dll through source-generated
 * LibraryImport stubs, on Windows only.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace RALBENOR.Rendering.Presentation;

/// <summary>The Desktop Window Manager calls of dwmapi.dll.</summary>
[SupportedOSPlatform("windows")]
public sealed partial class RealNativeDwm : INativeDwm
{
    [LibraryImport("dwmapi.dll", EntryPoint = "DwmFlush")]
    private static partial int DwmFlush();

    [LibraryImport("dwmapi.dll", EntryPoint = "DwmIsCompositionEnabled")]
    private static partial int DwmIsCompositionEnabled([MarshalAs(UnmanagedType.Bool)] out bool enabled);

    public int Flush() => DwmFlush();

    /// <summary>
    /// Zero is the success HRESULT; any failed call reads as composition disabled.
    /// </summary>
    public bool IsCompositionEnabled() => DwmIsCompositionEnabled(out bool enabled) == 0 && enabled;
}
