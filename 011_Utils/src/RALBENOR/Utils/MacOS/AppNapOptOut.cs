namespace RALBENOR.Utils.MacOS;

using System.Runtime.InteropServices;
using System.Runtime.Versioning;

/// <summary>
/// Disables macOS App Nap for RALBENOR.
///
/// App Nap throttles background processes, which conflicts with DMX/LED output.
/// The public API NSProcessInfo.beginActivityWithOptions is used to start an activity
/// that is retained and never ended, so it lasts until the process exits.
/// </summary>
[SupportedOSPlatform("macos")]
public static class AppNapOptOut
{
    // NSActivityUserInitiatedAllowingIdleSystemSleep — user-initiated activity that still
    // allows idle system sleep.
    private const ulong NSActivityUserInitiatedPlusIdleSleep = 0x00EFFFFFUL;

    // NSActivityLatencyCritical — marks the activity as latency critical.
    private const ulong NSActivityLatencyCriticalFlag = 0xFF00000000UL;

    private const string ObjcLibPath = "/usr/lib/libobjc.A.dylib";

    // ---- objc_msgSend outputs: return-value overloads ----
    [DllImport(ObjcLibPath, EntryPoint = "objc_msgSend", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint ObjcMsgSendRet0(nint receiver, nint selector);

    /// <summary>
    /// Each overload binds objc_msgSend with one fixed signature; arguments must match the
    /// selector's parameters exactly, since the runtime does not check them.
    /// </summary>
    [DllImport(ObjcLibPath, EntryPoint = "objc_msgSend", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint ObjcMsgSendRetPtr(nint receiver, nint selector, nint arg1);

    [DllImport(ObjcLibPath, EntryPoint = "objc_msgSend", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint ObjcMsgSendRetUint64(nint receiver, nint selector, ulong arg1, nint arg2);

    // ---- objc class/selector lookup ----
    [DllImport(ObjcLibPath, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint objc_getClass(string name);

    [DllImport(ObjcLibPath, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint sel_registerName(string name);

    // ---- autorelease pool management ----
    [DllImport(ObjcLibPath, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint objc_autoreleasePoolPush();

    [DllImport(ObjcLibPath, CallingConvention = CallingConvention.Cdecl)]
    private static extern void objc_autoreleasePoolPop(nint pool);

    /// <summary>
    /// Begins a user-initiated, latency-critical activity that allows idle system sleep,
    /// and retains it so it stays active for the rest of the process lifetime.
    /// Returns false if the activity could not be started.
    /// </summary>
    public static bool Apply()
    {
        nint charPtr = nint.Zero;
        var pool = nint.Zero;
        try
        {
            // The pool catches the autoreleased NSString and the returned activity token; it is
            // popped in finally on every path.
            pool = objc_autoreleasePoolPush();
            var processInfo = ObjcMsgSendRet0(objc_getClass("NSProcessInfo"), sel_registerName("processInfo"));
            // Unmanaged UTF-8 copy for stringWithUTF8String:, freed in finally; FreeCoTaskMem
            // ignores a zero pointer when allocation never happened.
            charPtr = Marshal.StringToCoTaskMemUTF8("RALBENOR drives live DMX/LED output");
            var nsReason = ObjcMsgSendRetPtr(objc_getClass("NSString"), sel_registerName("stringWithUTF8String:"), charPtr);
            // A zero from either lookup means the runtime call failed, and no activity is started.
            if (processInfo == nint.Zero || nsReason == nint.Zero)
            {
                return false;
            }

            // The two option masks are ORed into a single 64-bit value passed as the options
            // argument.
            var result = ObjcMsgSendRetUint64(
                processInfo,
                sel_registerName("beginActivityWithOptions:reason:"),
                NSActivityUserInitiatedPlusIdleSleep | NSActivityLatencyCriticalFlag,
                nsReason);
            if (result == nint.Zero)
            {
                return false;
            }

            // Retain so the object is not released when the autorelease pool drains.
            ObjcMsgSendRet0(result, sel_registerName("retain"));
            return true;
        }
        catch (Exception)
        {
            // Any interop failure, such as a missing library when not on macOS, gives false
            // instead of an exception.
            return false;
        }
        finally
        {
            if (pool != nint.Zero)
            {
                objc_autoreleasePoolPop(pool);
            }

            Marshal.FreeCoTaskMem(charPtr);
        }
    }
}
