/*
 * Answers whether the OS asks for reduced motion, working it out at most once per instance and
 * caching the answer. Windows is asked through a user32 call; macOS and every other system are
 * asked by running a settings command and comparing its trimmed output. Any exception counts as
 * not reduced.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace RALBENOR.Platform;

/// <summary>
/// Reads the operating system's reduce-motion setting once, when first asked: Windows client
/// area animation, macOS Reduce Motion, GNOME enable-animations elsewhere. When the setting
/// cannot be read, motion is not reduced.
/// </summary>
public sealed class OsMotionPreference : IMotionPreference
{
    /// <summary>
    /// The Lazy&lt;bool&gt; is built with a factory only, so it uses thread-safe mode and
    /// concurrent first reads run Read once.
    /// </summary>
    private readonly Lazy<bool> _reduceMotion = new(Read);

    public bool ReduceMotion => _reduceMotion.Value;

    private static bool Read()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                const uint SPI_GETCLIENTAREAANIMATION = 0x1042;
                bool animate = true;
                // Motion is reduced only when the call succeeds and clears animate. A failed call
                // gives false.
                return SystemParametersInfo(SPI_GETCLIENTAREAANIMATION, 0, ref animate, 0) && !animate;
            }
            if (OperatingSystem.IsMacOS())
                return Run("defaults", "read com.apple.universalaccess reduceMotion") == "1";
            return Run("gsettings", "get org.gnome.desktop.interface enable-animations") == "false";
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static string? Run(string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        });
        if (process is null)
            return null;
        var output = process.StandardOutput.ReadToEnd().Trim();
        // A nonzero exit or a wait longer than 2000 ms gives null. Null never equals the compared
        // strings, so motion then counts as not reduced.
        return process.WaitForExit(2000) && process.ExitCode == 0 ? output : null;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, ref bool pvParam, uint fWinIni);
}
