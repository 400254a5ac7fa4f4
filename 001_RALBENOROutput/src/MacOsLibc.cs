/*
 * Binds the macOS libc calls used to drive a serial device through a raw file descriptor: open
 * yields the descriptor, tcgetattr, cfmakeraw and tcsetattr switch the line to raw mode, read and
 * write move bytes, and close releases it.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace RALBENOR.Output;

[SupportedOSPlatform( "macos" )]
internal static class MacOsLibc
{
    /// <summary>
    /// Returns a descriptor, or -1 on failure; SetLastError keeps errno readable through Marshal
    /// after the call.
    /// </summary>
    [DllImport( "libc", EntryPoint = "open", CharSet = CharSet.Ansi, SetLastError = true )]
    public static extern int open( string path, int flags );

    [DllImport( "libc", EntryPoint = "close", SetLastError = true )]
    public static extern int close( int fd );

    /// <summary>
    /// The IntPtr result holds the byte count read, or -1 on error.
    /// </summary>
    [DllImport( "libc", EntryPoint = "read", SetLastError = true )]
    public static extern IntPtr read( int fd, IntPtr buffer, UIntPtr count );

    [DllImport( "libc", EntryPoint = "write", SetLastError = true )]
    public static extern IntPtr write( int fd, IntPtr buffer, UIntPtr count );

    [DllImport( "libc", EntryPoint = "ioctl", SetLastError = true )]
    public static extern int ioctl( int fd, ulong request );

    [DllImport( "libc", EntryPoint = "tcgetattr", SetLastError = true )]
    public static extern int tcgetattr( int fd, out TERMIOS termios );

    [DllImport( "libc", EntryPoint = "tcsetattr", SetLastError = true )]
    public static extern int tcsetattr( int fd, int optionalActions, in TERMIOS termios );

    /// <summary>
    /// cfmakeraw only edits the struct in memory, so tcsetattr must follow to apply it.
    /// </summary>
    [DllImport( "libc", EntryPoint = "cfmakeraw" )]
    public static extern void cfmakeraw( ref TERMIOS termios );

    [DllImport( "libc", EntryPoint = "tcflush", SetLastError = true )]
    public static extern int tcflush( int fd, int queueSelector );

    /// <summary>
    /// The ulong flag and speed fields match the 64-bit width of these termios members on macOS.
    /// </summary>
    public struct TERMIOS
    {
        public ulong c_iflag;
        public ulong c_oflag;
        public ulong c_cflag;
        public ulong c_lflag;

        public TERMIO_COMPAT _termio_compat;

        public ulong c_ispeed;
        public ulong c_ospeed;

        /// <summary>
        /// Reserves a fixed 20 bytes between c_lflag and c_ispeed, which places the speed fields at
        /// the offsets libc expects.
        /// </summary>
        [StructLayout( LayoutKind.Sequential, Size = 20 )]
        [UnsafeValueType]
        public struct TERMIO_COMPAT
        {
            public byte c_line;
        }
    }
}
