/*
 * Removes an older install by choosing a route per platform and turning every outcome, exceptions
 * included, into an UninstallResult from UninstallAsync. On Windows it looks for an MSI product
 * code, first in ProductCode and then as a braced hex run inside UninstallString, and runs msiexec
 * elevated; without one it splits the recorded uninstall command and runs that elevated instead.
 * On macOS it asks Finder, through osascript, to delete the install location. Both process routes
 * wait under a timeout and kill the child when it expires.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace RALBENOR.Services;

/// <summary>
/// Executes platform-specific uninstallation for legacy (pre-Velopack) RALBENOR installs.
/// On Windows: runs msiexec or UninstallString with elevated privileges.
/// On macOS: moves the .app bundle to Trash via osascript.
/// </summary>
public static class LegacyInstallerUninstaller
{
    /// <summary>
    /// Applies only to the elevated Windows process; the macOS route uses its own 60-second limit.
    /// </summary>
    private static readonly TimeSpan UninstallTimeout = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Uninstalls a legacy RALBENOR installation using the platform-appropriate method.
    /// The current RALBENOR process is NOT killed — the caller is responsible for exiting.
    /// </summary>
    public static async Task<UninstallResult> UninstallAsync(LegacyInstallInfo info)
    {
        try
        {
            if (OperatingSystem.IsWindows())
                return await UninstallWindowsAsync(info).ConfigureAwait(false);
            if (OperatingSystem.IsMacOS())
                return await UninstallMacOSAsync(info).ConfigureAwait(false);

            Log.Warning("[LegacyUninstall] Unsupported platform: {Platform}",
                System.Runtime.InteropServices.RuntimeInformation.OSDescription);
            return UninstallResult.Failed;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // 1223 is the Windows "cancelled by the user" error, raised here by Process.Start when
            // the runas elevation prompt is declined.
            Log.Information("[LegacyUninstall] User cancelled UAC prompt");
            return UninstallResult.UserCancelled;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[LegacyUninstall] Uninstall failed unexpectedly");
            return UninstallResult.Failed;
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static async Task<UninstallResult> UninstallWindowsAsync(LegacyInstallInfo info)
    {
        string? productCode = null;

        // Braces are trimmed only for validation, so "{GUID}" and a bare GUID both pass; the
        // untrimmed value is what reaches msiexec.
        if (info.ProductCode is { } pc &&
            System.Guid.TryParse(pc.Trim('{', '}'), out _))
        {
            productCode = info.ProductCode;
        }

        if (productCode is null && info.UninstallString is { } us)
        {
            // Takes the first braced run of hex digits and hyphens without checking it is a real
            // GUID, so a text like "MsiExec.exe /X{...}" yields just the braced part.
            var match = Regex.Match(us, @"\{[0-9A-Fa-f\-]+\}");
            if (match.Success)
                productCode = match.Value;
        }

        if (productCode is not null)
        {
            Log.Information("[LegacyUninstall] Running msiexec /x {ProductCode} /passive /norestart", productCode);
            // /x uninstalls the product, /passive shows progress without prompts, and /norestart
            // suppresses an automatic reboot.
            return await RunProcessAsync("msiexec.exe", $"/x {productCode} /passive /norestart").ConfigureAwait(false);
        }

        if (info.UninstallString is not null)
        {
            Log.Information("[LegacyUninstall] No ProductCode found, running UninstallString directly: {Cmd}", info.UninstallString);
            // With no product code, the recorded command is split into its executable and its own
            // arguments, and run with passive, no-restart switches appended.
            var (exe, args) = SplitCommand(info.UninstallString);
            // Trim drops the leading space when the command had no arguments: "" becomes "
            // /passive /norestart" and then "/passive /norestart".
            return await RunProcessAsync(exe, $"{args} /passive /norestart".Trim()).ConfigureAwait(false);
        }

        Log.Warning("[LegacyUninstall] No uninstall path available");
        return UninstallResult.NoUninstallPath;
    }

    private static (string FileName, string Arguments) SplitCommand(string command)
    {
        var cmd = command.Trim();
        if (cmd.StartsWith('"'))
        {
            var end = cmd.IndexOf('"', 1);
            if (end > 0)
                return (cmd.Substring(1, end - 1), cmd.Substring(end + 1).Trim());
        }
        else
        {
            var exe = cmd.IndexOf(".exe ", StringComparison.OrdinalIgnoreCase);
            if (exe > 0)
                return (cmd.Substring(0, exe + 4), cmd.Substring(exe + 5).Trim());
        }
        return (cmd, string.Empty);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static async Task<UninstallResult> RunProcessAsync(string fileName, string arguments)
    {
        // The runas verb only triggers elevation with UseShellExecute set to true, which also
        // rules out redirecting the child's output.
        var psi = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            UseShellExecute = true,
            Verb = "runas"
        };

        Log.Information("[LegacyUninstall] Starting elevated process: {FileName} {Args}", fileName, arguments);
        using var proc = Process.Start(psi);
        // With shell execute, Process.Start may return null when no new process is started.
        if (proc is null)
        {
            Log.Error("[LegacyUninstall] Failed to start process");
            return UninstallResult.Failed;
        }

        Log.Information("[LegacyUninstall] Process started, PID={Pid}", proc.Id);

        using var cts = new CancellationTokenSource(UninstallTimeout);
        try
        {
            // The token only bounds the wait; when it fires, the catch below kills just the
            // directly started process and ignores any failure to do so.
            await proc.WaitForExitAsync(cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            Log.Warning("[LegacyUninstall] Uninstall timed out after {Timeout}", UninstallTimeout);
            try { proc.Kill(); } catch { }
            return UninstallResult.TimedOut;
        }

        Log.Information("[LegacyUninstall] Process exited with code {ExitCode}", proc.ExitCode);

        // Besides 0, 3010 (reboot required) and 1641 (reboot started) count as success; the same
        // rule also applies to non-MSI uninstallers run through UninstallString.
        return proc.ExitCode is 0 or 3010 or 1641
            ? UninstallResult.Success
            : UninstallResult.Failed;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("macos")]
    private static async Task<UninstallResult> UninstallMacOSAsync(LegacyInstallInfo info)
    {
        if (info.InstallLocation is null)
        {
            Log.Warning("[LegacyUninstall] No install location for macOS uninstall");
            return UninstallResult.NoUninstallPath;
        }

        var appPath = info.InstallLocation;
        // Backslashes are doubled before quotes are escaped, so the backslashes added for quotes
        // are not doubled again inside the AppleScript string literal.
        var escapedPath = appPath.Replace("\\", "\\\\").Replace("\"", "\\\"");
        var script = $"tell application \"Finder\" to delete POSIX file \"{escapedPath}\"";

        Log.Information("[LegacyUninstall] Running osascript to move to Trash: {Path}", appPath);

        var psi = new ProcessStartInfo
        {
            FileName = "osascript",
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true
        };
        // ArgumentList passes the whole script as one argument, so spaces and quotes in the path
        // need no shell quoting.
        psi.ArgumentList.Add("-e");
        psi.ArgumentList.Add(script);

        using var proc = Process.Start(psi);
        if (proc is null)
        {
            Log.Error("[LegacyUninstall] Failed to start osascript");
            return UninstallResult.Failed;
        }

        // Reading stderr starts before the wait so a full pipe cannot stall the child; stdout is
        // redirected but never read.
        var stderrTask = proc.StandardError.ReadToEndAsync();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        try
        {
            await proc.WaitForExitAsync(cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            Log.Warning("[LegacyUninstall] macOS uninstall timed out");
            try { proc.Kill(); } catch { }
            return UninstallResult.TimedOut;
        }

        if (proc.ExitCode == 0)
        {
            Log.Information("[LegacyUninstall] macOS legacy app removed successfully");
            return UninstallResult.Success;
        }

        var stderr = await stderrTask.ConfigureAwait(false);
        // -128 is AppleScript's user-cancelled error number, matched alongside the "User canceled"
        // text.
        if (stderr.Contains("User canceled", StringComparison.OrdinalIgnoreCase) ||
            stderr.Contains("(-128)", StringComparison.Ordinal))
        {
            Log.Information("[LegacyUninstall] User cancelled macOS authorization");
            return UninstallResult.UserCancelled;
        }

        Log.Warning("[LegacyUninstall] macOS uninstall failed: {Stderr}", stderr);
        return UninstallResult.Failed;
    }
}
