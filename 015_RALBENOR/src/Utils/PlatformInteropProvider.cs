/*
 * Copies text to the system clipboard by piping it into an external command chosen by operating
 * system: cmd /c clip on Windows, pbcopy on macOS and xclip on every other platform. Each helper
 * starts the process, writes the text to its standard input, closes that stream and then awaits
 * the process exit.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Utils;

/// <summary>
/// Native implementation of platform interop services.
/// </summary>
internal class PlatformInteropProvider : IPlatformInteropProvider
{
    public Task CopyToClipboardAsync(string text, CancellationToken cancellationToken)
    {
        // Null text is rejected before any process is started.
        if (text == null)
        {
            throw new ArgumentNullException(nameof(text));
        }

        // Cancellation is checked only here; the helpers take no token, so a copy that has started
        // runs until the tool exits.
        cancellationToken.ThrowIfCancellationRequested();

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return copyToClipboardWindowsAsync(text);
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return copyToClipboardMacAsync(text);
        }
        else // Linux
        {
            // Any platform that is neither Windows nor macOS falls through to xclip.
            return copyToClipboardLinuxAsync(text);
        }
    }

    private static async Task copyToClipboardWindowsAsync(string text)
    {
        using var process = new Process();
        // Redirecting standard input requires UseShellExecute to be false. CreateNoWindow keeps a
        // console window from appearing.
        process.StartInfo = new ProcessStartInfo("cmd", "/c clip")
        {
            RedirectStandardInput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        process.Start();
        await process.StandardInput.WriteAsync(text);
        // Closing input signals end of data; without it the tool keeps waiting, and the exit await
        // would not return.
        process.StandardInput.Close();
        await process.WaitForExitAsync();
    }

    private static async Task copyToClipboardMacAsync(string text)
    {
        using var process = new Process();
        process.StartInfo = new ProcessStartInfo("pbcopy")
        {
            RedirectStandardInput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        process.Start();
        await process.StandardInput.WriteAsync(text);
        process.StandardInput.Close();
        await process.WaitForExitAsync();
    }

    private static async Task copyToClipboardLinuxAsync(string text)
    {
        using var process = new Process();
        process.StartInfo = new ProcessStartInfo("xclip", "-selection clipboard")
        {
            RedirectStandardInput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        process.Start();
        await process.StandardInput.WriteAsync(text);
        process.StandardInput.Close();
        await process.WaitForExitAsync();
    }
}
