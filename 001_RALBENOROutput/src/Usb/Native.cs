/*
 * Declares P/Invoke bindings to IOKit and CoreFoundation, plus helpers that turn IORegistry
 * properties into managed strings and numbers. The property helpers create a CF key string, ask
 * the registry entry for a property, convert it, and release both CF objects in nested finally
 * blocks, so neither leaks when the property is missing or the read fails. GetIOMainPort resolves
 * an exported variable at runtime through dlopen/dlsym instead of binding it as a function.
 * NotifyCallback uses the Cdecl convention, and any instance handed to native code must stay
 * referenced for as long as native code can call it.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace RALBENOR.Output.Usb;

/// <summary>
/// IOKit / CoreFoundation interop used by the macOS USB device watcher.
/// </summary>
[SupportedOSPlatform("macos")]
internal static class Native
{
    // -- IONotificationPort --

    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit")]
    public static extern nint IONotificationPortCreate(uint mainPort);

    /// <summary>
    /// The returned source delivers the port's notifications only after it is added to a run loop
    /// with CFRunLoopAddSource and that loop runs.
    /// </summary>
    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit")]
    public static extern nint IONotificationPortGetRunLoopSource(nint port);

    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit")]
    public static extern void IONotificationPortDestroy(nint port);

    // -- IOService matching --

    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit")]
    public static extern nint IOServiceMatching(string serviceName);

    /// <summary>
    /// The iterator returned through existing is walked with IOIteratorNext until it yields 0.
    /// </summary>
    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit")]
    public static extern int IOServiceGetMatchingServices(uint masterPort, nint matching, out uint existing);

    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit")]
    public static extern int IOServiceAddMatchingNotification(
        nint notifyPort,
        string notificationType,
        nint matching,
        NotifyCallback callback,
        nint refcon,
        out uint notification);

    // -- IOIterator / IOObject --

    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit")]
    public static extern uint IOIteratorNext(uint iterator);

    /// <summary>
    /// Each IOObjectRetain must be matched by an IOObjectRelease, and so must each object returned
    /// by IOIteratorNext.
    /// </summary>
    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit")]
    public static extern int IOObjectRelease(uint obj);

    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit")]
    public static extern int IOObjectRetain(uint obj);

    // -- Registry traversal --

    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit")]
    public static extern int IORegistryEntryGetParentEntry(uint entry, string plane, out uint parent);

    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit")]
    public static extern nint IORegistryEntryCreateCFProperty(
        uint entry, nint key, nint allocator, uint options);

    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit")]
    public static extern int IOObjectConformsTo(uint service, string className);

    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit")]
    public static extern int IORegistryEntryGetRegistryEntryID(uint entry, out ulong entryID);

    // -- CoreFoundation --

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
    public static extern nint CFRunLoopGetCurrent();

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
    public static extern void CFRunLoopAddSource(nint runLoop, nint source, nint mode);

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
    public static extern void CFRunLoopRun();

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
    public static extern void CFRunLoopStop(nint runLoop);

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
    public static extern void CFRelease(nint obj);

    // -- CF string helpers --

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
    public static extern nint CFStringCreateWithCString(
        nint alloc, string str, uint encoding); // kCFStringEncodingUTF8 = 0x08000100

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
    public static extern nint CFStringGetCStringPtr(nint str, uint encoding);

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
    public static extern bool CFStringGetCString(
        nint str,
        nint buffer,
        long bufferSize,
        uint encoding);

    // -- CF number helpers --

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
    public static extern bool CFNumberGetValue(
        nint number, int theType, out short theValue);

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
    public static extern bool CFNumberGetValue(
        nint number, int theType, out int theValue);

    // -- kIOMainPortDefault --

    public static nint GetIOMainPort()
    {
        // Both lookup failures return 0, so callers get a port value of 0 rather than an
        // exception.
        var lib = dlopen("/usr/lib/system/libSystem.B.dylib", 2);
        if (lib == 0) return 0;
        var sym = dlsym(lib, "kIOMainPortDefault");
        if (sym == 0) return 0;
        // sym is the address of the exported variable, so the value is read from it rather than
        // returning sym itself.
        return Marshal.ReadIntPtr(sym);
    }

    [DllImport("libdl")]
    private static extern nint dlopen(string filename, int flags);

    [DllImport("libdl")]
    private static extern nint dlsym(nint handle, string symbol);

    // -- Helper: create CF string from C string --

    public static nint MakeCFString(string s)
    {
        // The caller owns the returned string and must CFRelease it, as ReadCFNumberU16 and
        // ReadCFProperty do in their finally blocks.
        return CFStringCreateWithCString(0, s, 0x08000100); // kCFAllocatorDefault + UTF8
    }

    // -- Helper: read CF string --

    public static string? ReadCFString(nint cfStr)
    {
        if (cfStr == 0) return null;
        // This fast path returns a pointer into the string's own storage, and it may return 0 even
        // for a valid string, in which case the copy below is used.
        var ptr = CFStringGetCStringPtr(cfStr, 0x08000100);  // kCFStringEncodingUTF8
        // PtrToStringUTF8 copies the bytes into a managed string, so nothing here must outlive
        // cfStr.
        if (ptr != 0) return Marshal.PtrToStringUTF8(ptr);

        // Fallback: copy to buffer
        var buf = Marshal.AllocHGlobal(512);
        try
        {
            // The 512-byte buffer includes the terminator; a string whose UTF-8 form does not fit
            // makes the call fail, and the method returns null.
            if (CFStringGetCString(cfStr, buf, 512, 0x08000100))
                return Marshal.PtrToStringUTF8(buf);
            return null;
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    // -- Helper: read CF number as ushort --

    public static ushort ReadCFNumberU16(uint entry, string key)
    {
        // The key is created on every call and released in the outer finally on every path,
        // including the early return when the property is missing.
        var cfKey = MakeCFString(key);
        try
        {
            // The returned property is owned by this method and is released in the inner finally
            // once the number has been read.
            var val = IORegistryEntryCreateCFProperty(entry, cfKey, 0, 0);
            if (val == 0) return 0;
            try
            {
                // The value is read as signed 32-bit and cast to ushort, so IDs above 0x7FFF keep
                // their bit pattern. A missing property or failed read gives 0.
                if (CFNumberGetValue(val, 3, out int v)) // kCFNumberSInt32Type
                    return (ushort)v;
                return 0;
            }
            finally { CFRelease(val); }
        }
        finally { CFRelease(cfKey); }
    }

    // -- Helper: read CF string property by key --

    public static string? ReadCFProperty(uint entry, string key)
    {
        var cfKey = MakeCFString(key);
        try
        {
            // A null return here means the property is absent, and it is reported to the caller as
            // null.
            var val = IORegistryEntryCreateCFProperty(entry, cfKey, 0, 0);
            if (val == 0) return null;
            // ReadCFString has already copied the text into a managed string, so val can be
            // released right after it returns.
            try { return ReadCFString(val); }
            finally { CFRelease(val); }
        }
        finally { CFRelease(cfKey); }
    }

    // -- Callback delegate --

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void NotifyCallback(nint refcon, uint service);
}
