/*
 * Copies a window's client area into an Avalonia bitmap through GDI. A memory DC made compatible
 * with the screen DC holds a 32-bit DIB section, PrintWindow draws the window into it, and the
 * DIB's pixels are copied row by row into a WriteableBitmap. The finally block releases every GDI
 * handle on every path, whether the capture succeeded or returned null.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace RALBENOR.Avalonia.Automation;

/// <summary>
/// What Windows composited for one window, GPU content included: the window's client area
/// printed through PrintWindow into a 32-bit DIB. Null when the window cannot be read.
/// </summary>
[SupportedOSPlatform("windows")]
internal static partial class Win32WindowCapture
{
    private const uint PwClientOnly = 0x1;
    private const uint PwRenderFullContent = 0x2;

    public static Bitmap? Capture(IntPtr hwnd)
    {
        // The client rectangle always starts at 0,0, so Right and Bottom are the width and height.
        // A zero-sized area yields null before any GDI object is made.
        if (!GetClientRect(hwnd, out var rect) || rect.Right <= 0 || rect.Bottom <= 0)
            return null;

        int width = rect.Right, height = rect.Bottom;
        var screen = GetDC(IntPtr.Zero);
        var memory = CreateCompatibleDC(screen);
        // The negative height asks for a top-down DIB, so the first row in memory is the window's
        // top row. At 32 bits per pixel, each row is width*4 bytes with no padding.
        var info = new BitmapInfoHeader
        {
            Size = Marshal.SizeOf<BitmapInfoHeader>(), Width = width, Height = -height, Planes = 1, BitCount = 32,
        };
        // bits receives the DIB's pixel memory, which belongs to dib and is freed when dib is
        // deleted.
        var dib = CreateDIBSection(screen, ref info, 0, out var bits, IntPtr.Zero, 0);
        try
        {
            if (dib == IntPtr.Zero || bits == IntPtr.Zero)
                return null;
            // The DIB must be selected into the memory DC for PrintWindow to draw into it. The
            // previous object is put back before the finally block deletes the DIB, because GDI
            // won't delete an object that is still selected.
            var old = SelectObject(memory, dib);
            var printed = PrintWindow(hwnd, memory, PwClientOnly | PwRenderFullContent);
            SelectObject(memory, old);
            if (!printed)
                return null;

            // The DIB is top-down BGRA; the window's pixels are opaque.
            var bitmap = new WriteableBitmap(new PixelSize(width, height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);
            using var frame = bitmap.Lock();
            // The bitmap's RowBytes can be wider than width*4, so each row is written at its own
            // stride. A width of 3, for example, copies 12 bytes per row.
            var row = new byte[width * 4];
            for (var y = 0; y < height; y++)
            {
                Marshal.Copy(bits + y * width * 4, row, 0, row.Length);
                Marshal.Copy(row, 0, frame.Address + y * frame.RowBytes, row.Length);
            }

            return bitmap;
        }
        finally
        {
            // dib is zero when CreateDIBSection failed, and there is nothing to delete.
            if (dib != IntPtr.Zero) DeleteObject(dib);
            DeleteDC(memory);
            ReleaseDC(IntPtr.Zero, screen);
        }
    }

    /// <summary>
    /// Field order matches the Win32 RECT layout that GetClientRect fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Rect32 { public int Left, Top, Right, Bottom; }

    /// <summary>
    /// Field order and sizes must match BITMAPINFOHEADER, because Size tells GDI which header
    /// version it has been given.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public int Size, Width, Height;
        public short Planes, BitCount;
        public int Compression, SizeImage, XPelsPerMeter, YPelsPerMeter, ClrUsed, ClrImportant;
    }

    [LibraryImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetClientRect(IntPtr hwnd, out Rect32 rect);

    [LibraryImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool PrintWindow(IntPtr hwnd, IntPtr hdc, uint flags);

    [LibraryImport("user32.dll")]
    private static partial IntPtr GetDC(IntPtr hwnd);

    [LibraryImport("user32.dll")]
    private static partial int ReleaseDC(IntPtr hwnd, IntPtr hdc);

    [LibraryImport("gdi32.dll")]
    private static partial IntPtr CreateCompatibleDC(IntPtr hdc);

    [LibraryImport("gdi32.dll")]
    private static partial IntPtr CreateDIBSection(IntPtr hdc, ref BitmapInfoHeader info, uint usage, out IntPtr bits, IntPtr section, uint offset);

    [LibraryImport("gdi32.dll")]
    private static partial IntPtr SelectObject(IntPtr hdc, IntPtr obj);

    [LibraryImport("gdi32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool DeleteObject(IntPtr obj);

    [LibraryImport("gdi32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool DeleteDC(IntPtr hdc);
}
