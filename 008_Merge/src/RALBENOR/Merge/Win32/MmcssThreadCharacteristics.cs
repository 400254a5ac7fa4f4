using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace RALBENOR.Merge.Win32;

/// <summary>
/// Registers the calling thread with the Windows multimedia class scheduler (MMCSS) as a
/// "Pro Audio" task; disposing the scope reverts the registration.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class MmcssThreadCharacteristics
{
    [DllImport("avrt.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr AvSetMmThreadCharacteristicsW(string taskName, ref uint taskIndex);

    [DllImport("avrt.dll", SetLastError = true)]
    private static extern bool AvRevertMmThreadCharacteristics(IntPtr avrtHandle);

    public static IDisposable BeginProAudioCritical()
    {
        uint taskIndex = 0;
        IntPtr handle = AvSetMmThreadCharacteristicsW("Pro Audio", ref taskIndex);
        return new Scope(handle);
    }

    private sealed class Scope(IntPtr handle) : IDisposable
    {
        private IntPtr _handle = handle;

        public void Dispose()
        {
            IntPtr handle = Interlocked.Exchange(ref _handle, IntPtr.Zero);
            if (handle != IntPtr.Zero)
            {
                AvRevertMmThreadCharacteristics(handle);
            }
        }
    }
}
