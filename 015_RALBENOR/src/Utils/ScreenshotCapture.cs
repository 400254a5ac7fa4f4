/*
 * Captures the app's windows as one encoded image and returns its bytes, or null when nothing can
 * be drawn. CaptureWindowAsync picks the windows through GetWindowsToCapture. It then renders a
 * single window straight into a RenderTargetBitmap, or renders each window on its own and composes
 * them on a WindowCompositeControl laid out over their combined desktop area. All work runs
 * synchronously on the calling thread, so the returned tasks are already complete.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ControlsWindow = Avalonia.Controls.Window;

namespace RALBENOR.Utils;

public static class ScreenshotCapture
{
    /// <summary>
    /// Because the capture helpers finish before returning, any exception they throw is raised here
    /// and caught, so callers get null instead of a faulted task.
    /// </summary>
    public static Task<byte[]?> CaptureWindowAsync(ControlsWindow window)
    {
        try
        {
            var windowsToCapture = GetWindowsToCapture(window);
            if (windowsToCapture.Count == 0)
            {
                return Task.FromResult<byte[]?>(null);
            }

            if (windowsToCapture.Count == 1)
            {
                return CaptureSingleWindow(windowsToCapture[0]);
            }

            return CaptureMultipleWindows(windowsToCapture);
        }
        catch
        {
            return Task.FromResult<byte[]?>(null);
        }
    }

    /// <summary>
    /// In a classic desktop lifetime, returns every open window that is visible and has a positive
    /// size. Otherwise, or when none qualify, it falls back to a list holding only the given
    /// window, whatever that window's own visibility.
    /// </summary>
    private static List<ControlsWindow> GetWindowsToCapture(ControlsWindow window)
{
    var desktopApp = global::Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
    
    if (desktopApp != null)
    {
        var visibleWindows = desktopApp.Windows.Where(static w =>
        {
            return w.IsVisible && w.Bounds.Width > 0 && w.Bounds.Height > 0;
        }).ToList();
        
        if (visibleWindows.Count > 0)
                    {
                        return visibleWindows;
                    }
                }
                
        return [window];
    }

    private static Task<byte[]?> CaptureSingleWindow(ControlsWindow window)
    {
        // Bounds width and height are truncated to whole numbers, so a size under one unit becomes
        // zero and the capture returns null.
        var pixelSize = new PixelSize((int)window.Bounds.Width, (int)window.Bounds.Height);
        
        if (pixelSize.Width <= 0 || pixelSize.Height <= 0)
        {
            return Task.FromResult<byte[]?>(null);
        }

        var renderTarget = new RenderTargetBitmap(pixelSize);
        renderTarget.Render(window);
        
        using var stream = new MemoryStream();
        renderTarget.Save(stream);
        
        return Task.FromResult<byte[]?>(stream.ToArray());
    }
    
    private static Task<byte[]?> CaptureMultipleWindows(List<ControlsWindow> windows)
    {
        var renderedWindows = new List<(RenderTargetBitmap Bitmap, Point Position, global::Avalonia.Size Size)>();
        
        // Windows whose truncated size is zero are skipped, so they are neither drawn nor allowed
        // to widen the composite area.
        foreach (var win in windows)
        {
            var pixelSize = new PixelSize((int)win.Bounds.Width, (int)win.Bounds.Height);
            
            if (pixelSize.Width > 0 && pixelSize.Height > 0)
            {
                var renderTarget = new RenderTargetBitmap(pixelSize);
                renderTarget.Render(win);
                
                var scaling = win.RenderScaling;
                // Window.Position is in screen pixels; dividing by the window's RenderScaling
                // brings it into the same device-independent units as Bounds, so a position of
                // 3000 at scaling 1.5 becomes 2000.
                var position = new Point(win.Position.X / scaling, win.Position.Y / scaling);
                
                renderedWindows.Add((renderTarget, position, new global::Avalonia.Size(pixelSize.Width, pixelSize.Height)));
            }
        }
        
        if (renderedWindows.Count == 0)
        {
            return Task.FromResult<byte[]?>(null);
        }
        
        // The composite spans the smallest box that holds every window. With one window at (0,0)
        // sized 800x600 and another at (1000,200) sized 400x300, minX 0, minY 0, maxX 1400 and
        // maxY 600 give a 1400x600 image, and nothing is drawn in the areas between windows.
        var minX = renderedWindows.Min(static w => w.Position.X);
        var minY = renderedWindows.Min(static w => w.Position.Y);
        var maxX = renderedWindows.Max(static w => w.Position.X + w.Size.Width);
        var maxY = renderedWindows.Max(static w => w.Position.Y + w.Size.Height);
        
        // Ceiling rounds fractional extents up so that no window edge is cut off.
        var totalWidth = (int)System.Math.Ceiling(maxX - minX);
        var totalHeight = (int)System.Math.Ceiling(maxY - minY);
        
        if (totalWidth <= 0 || totalHeight <= 0)
        {
            return Task.FromResult<byte[]?>(null);
        }
        
        var composite = new WindowCompositeControl(renderedWindows, minX, minY, totalWidth, totalHeight);
        // Measure and Arrange give the control its layout size before it is rendered into the
        // result bitmap.
        composite.Measure(new global::Avalonia.Size(totalWidth, totalHeight));
        composite.Arrange(new Rect(0, 0, totalWidth, totalHeight));
        
        var result = new RenderTargetBitmap(new PixelSize(totalWidth, totalHeight));
        result.Render(composite);
        
        using var stream = new MemoryStream();
        result.Save(stream);
        
        return Task.FromResult<byte[]?>(stream.ToArray());
    }
    
    /// <summary>
    /// Draws each prerendered window bitmap at its position relative to the composite's top-left
    /// corner; where windows overlap, those later in the list are drawn over earlier ones.
    /// </summary>
    private sealed class WindowCompositeControl : Control
    {
        private readonly List<(RenderTargetBitmap Bitmap, Point Position, global::Avalonia.Size Size)> _windows;
        /// <summary>
        /// The smallest X and Y across all windows are subtracted in Render, so a window at x =
        /// -1920 on a left-hand monitor lands at x = 0.
        /// </summary>
        private readonly double _offsetX;
        private readonly double _offsetY;
        
        public WindowCompositeControl(List<(RenderTargetBitmap, Point, global::Avalonia.Size)> windows, double offsetX, double offsetY, int width, int height)
        {
            _windows = windows;
            _offsetX = offsetX;
            _offsetY = offsetY;
            Width = width;
            Height = height;
        }
        
        public override void Render(DrawingContext context)
        {
            foreach (var (bitmap, position, size) in _windows)
            {
                var rect = new Rect(position.X - _offsetX, position.Y - _offsetY, size.Width, size.Height);
                context.DrawImage(bitmap, rect);
            }
        }
    }
}
