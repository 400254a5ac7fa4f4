/*
 * Reads the Mac hardware model identifier by running sysctl for hw.model. It returns null on any
 * other platform, or when the process cannot start, runs past two seconds, exits nonzero, prints
 * nothing or throws.
 */
using System.Diagnostics;

namespace RALBENOR.Utils;

public static class MacModelProvider
{
    public static string? TryGet()
    {
        if (!OperatingSystem.IsMacOS())
            return null;

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "/usr/sbin/sysctl",
                ArgumentList = { "-n", "hw.model" },
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var p = Process.Start(psi);
            if (p == null)
                return null;

            // Waits at most 2000 ms before giving up.
            if (!p.WaitForExit(2000))
                return null;

            if (p.ExitCode != 0)
                return null;

            var output = p.StandardOutput.ReadToEnd().Trim();
            return string.IsNullOrEmpty(output) ? null : output;
        }
        catch
        {
            return null;
        }
    }
}
