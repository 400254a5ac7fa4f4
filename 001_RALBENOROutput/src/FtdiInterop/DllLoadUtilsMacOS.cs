/*
 * Implements IDllLoadUtils on macOS by calling dlopen, dlsym, dlclose and dlerror from libdl
 * through P/Invoke, so callers can load a native library, look up exported functions by name and
 * release the handle.
 */
using System;
using System.Runtime.InteropServices;

namespace RALBENOR.Output.FtdiInterop
{
    internal sealed class DllLoadUtilsMacOS : IDllLoadUtils
    {
        /// <summary>
        /// Opens the library with local symbol visibility, so its symbols are not offered to
        /// libraries loaded after it.
        /// </summary>
        private const int RTLD_LOCAL = 4;

        [DllImport("libdl", EntryPoint = "dlopen")]
        private static extern IntPtr dlopen(string fileName, int flags);

        [DllImport("libdl", EntryPoint = "dlsym")]
        private static extern IntPtr dlsym(IntPtr handle, string symbol);

        [DllImport("libdl", EntryPoint = "dlclose")]
        private static extern int dlclose(IntPtr handle);

        [DllImport("libdl", EntryPoint = "dlerror")]
        private static extern IntPtr dlerror();

        public IntPtr LoadLibrary(string fileName)
        {
            return dlopen(fileName, RTLD_LOCAL);
        }

        public void FreeLibrary(IntPtr handle)
        {
            dlclose(handle);
        }

        public IntPtr GetProcAddress(IntPtr dllHandle, string name)
        {
            // ОБЯЗАТЕЛЬНО очищаем ошибку перед вызовом dlsym.
            // В macOS вызов dlsym может вернуть NULL даже при успехе,
            // а ошибку (если есть) нужно проверять ТОЛЬКО через dlerror().
            dlerror();

            IntPtr addr = dlsym(dllHandle, name);
            IntPtr error = dlerror();

            // A non-null dlerror result marks failure, not a zero address; its message is read as
            // an ANSI string into the thrown exception.
            if (error != IntPtr.Zero)
            {
                throw new Exception("Не удалось получить адрес функции. Ошибка: " + Marshal.PtrToStringAnsi(error));
            }

            return addr;
        }
    }
}
