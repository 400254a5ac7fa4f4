/*
 * Create checks only that an RhiEngine was passed, then always throws
 * PlatformNotSupportedException naming the current OS, so no external fullscreen display output is
 * ever returned.
 */
using System.Runtime.InteropServices;
using RALBENOR.Rendering.Core;

namespace RALBENOR.Rendering.Outputs;

public static class ExternalDisplayOutputFactory
{
    public static IPlatformDisplayOutput Create(
        string id,
        int width,
        int height,
        int monitorIndex,
        RhiEngine rhiEngine)
    {
        ArgumentNullException.ThrowIfNull(rhiEngine);

        throw new PlatformNotSupportedException(
            "External fullscreen displays are not supported on " +
            RuntimeInformation.OSDescription);
    }
}
