/*
 * Makes a PNG of one or more on-screen windows, either whole or cut to one control, scaled down to
 * fit a maximum width. Capture finds each distinct top-level of the given visuals and gets its
 * pixels from Pixels. It places each picture at its screen offset from the first window, draws
 * them all over black into one bitmap and encodes that. The result claims GPU content only if
 * every window's pixels came from the system capture.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace RALBENOR.Avalonia.Automation;

/// <summary>PNG of what is on screen, for a window or for one control, scaled down to fit a maximum width.</summary>
internal static class ScreenCapture
{
    public sealed record Result(byte[] Png, int Width, int Height, bool IncludesGpuContent);

    public static Result Capture(IReadOnlyList<Visual> surfaces, Control? crop, int maxWidth)
    {
        // Visuals in the same window collapse to one top-level through Distinct, and visuals with
        // no top-level are dropped by OfType.
        var windows = surfaces.Select(TopLevel.GetTopLevel).OfType<TopLevel>().Distinct().ToList();
        if (windows.Count == 0)
        {
            throw new InvalidOperationException("Nothing is on screen to capture.");
        }

        // The first window is the reference: its client origin is pixel (0,0) for every frame, and
        // its scaling sizes the uncropped frame.
        var top = windows[0];
        var scaling = top.RenderScaling;
        var origin = top.PointToScreen(new Point());

        var pictures = new List<(Bitmap Bitmap, PixelRect Frame)>();
        var includesGpuContent = true;
        foreach (var window in windows)
        {
            var (pixels, gpu) = Pixels(window);
            includesGpuContent &= gpu;
            var windowOrigin = window.PointToScreen(new Point());
            pictures.Add((pixels, new PixelRect(
                windowOrigin.X - origin.X,
                windowOrigin.Y - origin.Y,
                pixels.PixelSize.Width,
                pixels.PixelSize.Height)));
        }

        var frame = new PixelRect(PixelSize.FromSize(top.ClientSize, scaling));
        if (crop is not null)
        {
            var start = crop.PointToScreen(new Point());
            // Both corners are in screen pixels, so the crop frame is measured from the first
            // window's origin just as the pictures are.
            var corner = crop.PointToScreen(new Point(crop.Bounds.Width, crop.Bounds.Height));
            frame = new PixelRect(
                start.X - origin.X,
                start.Y - origin.Y,
                corner.X - start.X,
                corner.Y - start.Y);
        }

        if (frame.Width <= 0 || frame.Height <= 0)
        {
            throw new InvalidOperationException("The control has no size on screen.");
        }

        // This only shrinks, never enlarges. A 2000-pixel-wide frame with maxWidth 800 gives 0.4,
        // so the output is 800 wide and 0.4 of the height; a maxWidth of zero or less counts as 1.
        var reduction = Math.Min(1d, (double)Math.Max(1, maxWidth) / frame.Width);
        var size = new PixelSize(
            Math.Max(1, (int)Math.Round(frame.Width * reduction)),
            Math.Max(1, (int)Math.Round(frame.Height * reduction)));

        using var picture = new RenderTargetBitmap(size);
        using (var draw = picture.CreateDrawingContext())
        {
            // Black shows wherever no window covers the frame.
            draw.FillRectangle(Brushes.Black, new Rect(size.ToSize(1)));
            foreach (var (bitmap, placed) in pictures)
            {
                // Each window is shifted by the frame's offset so the crop starts at zero, then
                // scaled by the same reduction as the output.
                var destination = new Rect(
                    (placed.X - frame.X) * reduction,
                    (placed.Y - frame.Y) * reduction,
                    placed.Width * reduction,
                    placed.Height * reduction);
                draw.DrawImage(bitmap, new Rect(bitmap.Size), destination);
            }
        }

        // The source bitmaps are freed only after the drawing context that read them has been
        // closed.
        foreach (var (bitmap, _) in pictures)
        {
            bitmap.Dispose();
        }

        using var stream = new MemoryStream();
        picture.Save(stream);
        return new Result(stream.ToArray(), size.Width, size.Height, includesGpuContent);
    }

    /// <summary>One window's pixels at its own resolution: on Windows, what the system composited, GPU content
    /// included; elsewhere, or where that cannot be read, what Avalonia renders of the window, without it.</summary>
    private static (Bitmap Bitmap, bool IncludesGpuContent) Pixels(TopLevel top)
    {
        if (OperatingSystem.IsWindows() &&
            top.TryGetPlatformHandle() is { } handle &&
            handle.Handle != IntPtr.Zero &&
            Win32WindowCapture.Capture(handle.Handle) is { } captured)
        {
            return (captured, true);
        }

        var scaling = top.RenderScaling;
        var rendered = new RenderTargetBitmap(
            PixelSize.FromSize(top.ClientSize, scaling),
            new Vector(96 * scaling, 96 * scaling));
        rendered.Render(top);
        return (rendered, false);
    }
}
