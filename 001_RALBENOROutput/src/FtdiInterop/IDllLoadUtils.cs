using System;

namespace RALBENOR.Output.FtdiInterop;

/// <summary>
/// Platform abstraction over dynamic library loading.
/// </summary>
public interface IDllLoadUtils
{
    /// <summary>
    /// Loads a DLL from a given file path into the process.
    /// </summary>
    /// <param name="fileName">Path of the library file.</param>
    /// <returns>Handle</returns>
    IntPtr LoadLibrary( string fileName );

    /// <summary>
    /// Frees the DLL from memory.
    /// </summary>
    /// <param name="handle">Handle of the loaded library.</param>
    void FreeLibrary( IntPtr handle );

    /// <summary>
    /// Gets the Address (function pointer) of a method in a loaded DLL.
    /// </summary>
    /// <param name="dllHandle">The loaded DLL handle</param>
    /// <param name="name">the name of the method</param>
    /// <returns>A Function Pointer, or zero if not found.</returns>
    IntPtr GetProcAddress( IntPtr dllHandle, String name );
}
