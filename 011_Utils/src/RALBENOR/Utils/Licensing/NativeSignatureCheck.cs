/*
 * Compares this assembly file's code-signature state at startup with its state later on.
 * RecordStartupState must run first to store the baseline, and VerifyBinaryIntegrity returns false
 * only when a file that was signed then is no longer signed. On Windows the check reads the file's
 * Authenticode certificate, on macOS it runs codesign, and other platforms always count as signed.
 */
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;

namespace RALBENOR.Utils.Licensing;

public static class NativeSignatureCheck
{
    private static bool _wasSignedAtStartup;

    public static void RecordStartupState()
    {
        string location = typeof(NativeSignatureCheck).Assembly.Location;
        _wasSignedAtStartup = IsSigned(location);
        ClaudeDebugLog.Write($"[NativeSignatureCheck] Startup: path={location}, signed={_wasSignedAtStartup}");
    }

    public static bool VerifyBinaryIntegrity()
    {
        // If the file was unsigned at startup, or RecordStartupState never ran and the field kept
        // its default of false, this always returns true.
        if (!_wasSignedAtStartup)
            return true;

        string location = typeof(NativeSignatureCheck).Assembly.Location;
        bool stillSigned = IsSigned(location);

        if (!stillSigned)
            ClaudeDebugLog.Write("[NativeSignatureCheck] TAMPER DETECTED: signature removed from " + location);

        return stillSigned;
    }

    private static bool IsSigned(string path)
    {
        // An empty Location, as with a single-file app, counts as signed.
        if (string.IsNullOrEmpty(path))
            return true;

        if (OperatingSystem.IsWindows())
        {
            try
            {
                return X509Certificate.CreateFromSignedFile(path) is not null;
            }
            catch
            {
                return false;
            }
        }

        if (OperatingSystem.IsMacOS())
        {
            try
            {
                using var proc = Process.Start(
                    new ProcessStartInfo("codesign")
                    {
                        ArgumentList = { "--verify", "--deep", path },
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                    });
                // The wait is at most five seconds; if codesign is still running, reading ExitCode
                // throws, and the catch turns that into false.
                proc?.WaitForExit(5000);
                return proc?.ExitCode == 0;
            }
            catch
            {
                return false;
            }
        }

        return true;
    }
}
