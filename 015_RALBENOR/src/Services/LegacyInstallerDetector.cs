/*
 * Looks for an older install of the app and describes it as a LegacyInstallInfo, or returns null.
 * On Windows it scans the machine-wide 64-bit and 32-bit uninstall registry lists for an entry
 * whose display name and publisher both match, and falls back to a fixed Program Files directory.
 * On macOS it checks the bundle in /Applications and rules it out when an sq.version marker is
 * inside. Other platforms return null, and any exception during detection is logged and also
 * treated as no install.
 */
using System;
using System.IO;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;
using Serilog;

namespace RALBENOR.Services;

/// <summary>
/// Represents a detected legacy (pre-Velopack) installation.
/// </summary>
public record LegacyInstallInfo(
    string DisplayName,
    string? UninstallString,
    string? ProductCode,
    string? InstallLocation
);

/// <summary>
/// Detects legacy MSI or .app installations of RALBENOR by checking platform-specific
/// registry entries (Windows) or filesystem paths (macOS).
/// </summary>
public static class LegacyInstallerDetector
{
    /// <summary>
    /// Detects a legacy RALBENOR installation on the current platform.
    /// </summary>
    /// <returns>Install info if found, null otherwise.</returns>
    public static LegacyInstallInfo? Detect()
    {
        // The catch covers registry and file-system failures on both platforms, so callers only
        // ever see an install record or null.
        try
        {
            if (OperatingSystem.IsWindows())
                return DetectWindows();

            if (OperatingSystem.IsMacOS())
                return DetectMacOS();

            Log.Information("[LegacyDetect] Platform {Platform} — no legacy detection needed", RuntimeInformation.OSDescription);
            return null;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[LegacyDetect] Detection failed, assuming no legacy install");
            return null;
        }
    }

    [SupportedOSPlatform("windows")]
    private static LegacyInstallInfo? DetectWindows()
    {
        string[] uninstallKeys =
        [
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
        ];

        foreach (string uninstallKeyPath in uninstallKeys)
        {
            // OpenSubKey returns null when the key is absent, and that list is then skipped rather
            // than treated as an error.
            using var uninstallKey = Registry.LocalMachine.OpenSubKey(uninstallKeyPath);
            if (uninstallKey is null)
                continue;

            foreach (string subKeyName in uninstallKey.GetSubKeyNames())
            {
                using var subKey = uninstallKey.OpenSubKey(subKeyName);
                if (subKey is null)
                    continue;

                string? displayName = subKey.GetValue("DisplayName") as string;
                string? publisher = subKey.GetValue("Publisher") as string;

                // Both comparisons ignore case, and a missing value compares unequal, so an entry
                // needs both a display name and a publisher to match. The first match across both
                // lists wins.
                if (string.Equals(displayName, "RALBENOR", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(publisher, "DORMEREL", StringComparison.OrdinalIgnoreCase))
                {
                    string? uninstallString = subKey.GetValue("UninstallString") as string;
                    string? installLocation = subKey.GetValue("InstallLocation") as string;

                    Log.Information(
                        "[LegacyDetect] Found legacy Windows installation: DisplayName={DisplayName}, Publisher={Publisher}, UninstallString={UninstallString}, InstallLocation={InstallLocation}",
                        displayName, publisher, uninstallString, installLocation);

                    // The subkey name is passed as the product code. The uninstall string and
                    // install location stay null when those values are absent or are not strings.
                    return new LegacyInstallInfo(displayName, uninstallString, subKeyName, installLocation);
                }
            }
        }

        // Also check common install paths as fallback
        string defaultPath = @"C:\Program Files\DORMEREL\RALBENOR";
        if (Directory.Exists(defaultPath))
        {
            Log.Information("[LegacyDetect] Found legacy install directory at {Path} but no matching registry entry", defaultPath);
            // When only the directory is found, there is no uninstall string or product code to
            // report.
            return new LegacyInstallInfo("RALBENOR", null, null, defaultPath);
        }

        Log.Information("[LegacyDetect] No legacy Windows installation found");
        return null;
    }

    [SupportedOSPlatform("macos")]
    private static LegacyInstallInfo? DetectMacOS()
    {
        // Check for legacy .app in /Applications
        string appBundlePath = "/Applications/RALBENOR.app";
        if (!Directory.Exists(appBundlePath))
        {
            Log.Information("[LegacyDetect] No legacy macOS installation found at {Path}", appBundlePath);
            return null;
        }

        // Check if it's Velopack-managed (sq.version inside the bundle)
        string sqVersionFile = Path.Combine(appBundlePath, "Contents", "MacOS", "sq.version");
        // A marker file at Contents/MacOS/sq.version means the bundle belongs to the current
        // installer, so the bundle is not reported as legacy.
        if (File.Exists(sqVersionFile))
        {
            Log.Information("[LegacyDetect] /Applications/RALBENOR.app is Velopack-managed, no legacy install");
            return null;
        }

        // Some other .app exists that isn't Velopack-managed
        Log.Information("[LegacyDetect] Found legacy macOS installation at {Path}", appBundlePath);
        return new LegacyInstallInfo("RALBENOR", null, null, appBundlePath);
    }
}
