/*
 * Implements IDllLoadUtils on Windows by passing library loading, symbol lookup and unloading
 * straight to the kernel32 functions with the same names.
 */
using System.Runtime.InteropServices;

namespace RALBENOR.Output.FtdiInterop;

public sealed class DllLoadUtilsWindows : IDllLoadUtils {
    [DllImport("kernel32", EntryPoint = "LoadLibrary")]
    static extern nint LoadLibrary(string fileName);
    
    [DllImport("kernel32.dll", EntryPoint = "FreeLibrary")]
    static extern int FreeLibrary(nint handle);
    
    [DllImport("kernel32.dll", EntryPoint = "GetProcAddress")]
    static extern nint GetProcAddress(nint handle, string procedureName);

    [DllImport("kernel32.dll", EntryPoint = "GetLastError")]
    public static extern uint GetLastError();

    /// <summary>
    /// These interface members are explicit, so callers reach them only through an IDllLoadUtils
    /// reference; the int that kernel32 FreeLibrary returns is not passed on.
    /// </summary>
    void IDllLoadUtils.FreeLibrary(nint handle) =>
        FreeLibrary(handle);

    nint IDllLoadUtils.GetProcAddress(nint dllHandle, string name) =>
        GetProcAddress(dllHandle, name);

    nint IDllLoadUtils.LoadLibrary(string fileName) {
        nint result = LoadLibrary(fileName);
        GetLastError();
        return result;
    }
}
