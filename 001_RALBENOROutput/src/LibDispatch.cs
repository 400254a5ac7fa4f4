/*
 * Binds a few libdispatch functions on macOS for creating serial queues and driving dispatch
 * sources. Ordinary functions go through DllImport. The read and write source types are data
 * exports, so they are looked up at first use through a lazily loaded library handle. Queue labels
 * become cached, null-terminated UTF-8 buffers before they reach the native call.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

[SupportedOSPlatform("macos")]
internal static class LibDispatch
{
    private const string LibraryPath = "/usr/lib/system/libdispatch.dylib";

    /// <summary>
    /// Zero is the libdispatch serial attribute, so a queue created with it runs its work items one
    /// at a time.
    /// </summary>
    public static readonly nint SerialQueueAttributes = IntPtr.Zero;

    /// <summary>
    /// Lazy with a factory runs the load at most once across threads. If the load throws, Lazy
    /// keeps the exception and rethrows it on every later access.
    /// </summary>
    private static readonly Lazy<nint> LibraryHandle = new(LoadLibrary);
    private static readonly Lazy<nint> ReadSourceTypeHandle = new(() => GetExport("_dispatch_source_type_read"));
    private static readonly Lazy<nint> WriteSourceTypeHandle = new(() => GetExport("_dispatch_source_type_write"));
    /// <summary>
    /// Maps each label to its unmanaged buffer. Entries are only added, so a pointer handed to a
    /// native queue stays valid for the rest of the process.
    /// </summary>
    private static readonly Dictionary<string, nint> Utf8Labels = new(StringComparer.Ordinal);

    /// <summary>
    /// Native code calls this through a function pointer, so a delegate passed to a handler setter
    /// must stay referenced for as long as the source can invoke it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void DispatchFunction(nint context);

    [DllImport(LibraryPath, EntryPoint = "dispatch_queue_create")]
    private static extern nint QueueCreate(nint label, nint attributes);

    [DllImport(LibraryPath, EntryPoint = "dispatch_source_set_event_handler_f")]
    public static extern void SourceSetEventHandler(nint source, DispatchFunction handler);

    [DllImport(LibraryPath, EntryPoint = "dispatch_source_set_cancel_handler_f")]
    public static extern void SourceSetCancelHandler(nint source, DispatchFunction handler);

    [DllImport(LibraryPath, EntryPoint = "dispatch_set_context")]
    public static extern void SetContext(nint dispatchObject, nint context);

    [DllImport(LibraryPath, EntryPoint = "dispatch_resume")]
    public static extern void Resume(nint dispatchObject);

    [DllImport(LibraryPath, EntryPoint = "dispatch_source_cancel")]
    public static extern void SourceCancel(nint source);

    [DllImport(LibraryPath, EntryPoint = "dispatch_release")]
    public static extern void Release(nint dispatchObject);

    public static nint ReadSourceType => ReadSourceTypeHandle.Value;

    public static nint WriteSourceType => WriteSourceTypeHandle.Value;

    public static nint CreateQueue(string? label, nint attributes)
    {
        // A null label becomes a zero pointer, which gives an unnamed queue.
        return QueueCreate(label == null ? IntPtr.Zero : GetUtf8Label(label), attributes);
    }

    private static nint LoadLibrary()
    {
        if (NativeLibrary.TryLoad(LibraryPath, out nint handle) && handle != IntPtr.Zero)
        {
            return handle;
        }

        throw new DllNotFoundException("The dispatch library could not be loaded.");
    }

    private static nint GetExport(string symbol)
    {
        if (NativeLibrary.TryGetExport(LibraryHandle.Value, symbol, out nint address) && address != IntPtr.Zero)
        {
            return address;
        }

        throw new EntryPointNotFoundException(
            $"Library {LibraryPath}: export '{symbol}' was not found." + " The dispatch library may be unavailable.");
    }

    private static nint GetUtf8Label(string label)
    {
        // The lock makes concurrent first calls for the same label share one buffer instead of
        // allocating two.
        lock (Utf8Labels)
        {
            if (Utf8Labels.TryGetValue(label, out nint existing))
            {
                return existing;
            }

            byte[] bytes = Encoding.UTF8.GetBytes(label);
            // One extra byte holds the terminator. For "abc", three bytes are copied and byte 3 is
            // set to zero, which gives a 4-byte C string.
            nint buffer = Marshal.AllocHGlobal(bytes.Length + 1);
            Marshal.Copy(bytes, 0, buffer, bytes.Length);
            Marshal.WriteByte(buffer, bytes.Length, 0);
            Utf8Labels[label] = buffer;
            return buffer;
        }
    }
}
