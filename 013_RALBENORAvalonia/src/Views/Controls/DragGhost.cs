using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace RALBENOR.Avalonia.Views.Controls;

/// <summary>
/// Semi-transparent snapshot of a source control that follows the pointer during a drag.
/// Built by <c>Begin</c>. Callers' `Dispose` is unconditional (`finally`), so it is idempotent;
/// it restores the source's opacity and removes the snapshot from its layer.
/// </summary>
public sealed class DragGhost : IDisposable
{
    const double GhostOpacity = 0.8;

    readonly Control _source;
    readonly Canvas _layer;
    readonly Image _image;
    readonly double _offsetX, _offsetY;
    bool _disposed;

    DragGhost(Control source, Canvas layer, Image image, double offsetX, double offsetY)
    {
        _source = source;
        _layer = layer;
        _image = image;
        _offsetX = offsetX;
        _offsetY = offsetY;
    }

    /// <summary>
    /// Snapshot `source`, hide it, add the snapshot to `layer`, and position it under the pointer.
    /// `grabInSource` overrides the computed grab offset, keeping the snapshot where the press
    /// actually landed.
    /// </summary>
    public static DragGhost Begin(Control source, Canvas layer, PointerEventArgs e, Point? grabInSource = null)
    {
        // Forces a layout pass so TranslatePoint and Bounds below reflect the current arrangement.
        layer.UpdateLayout();

        Point pos = e.GetPosition(layer);
        // Falls back to the layer origin when the source shares no visual tree with the layer.
        Point origin = source.TranslatePoint(new Point(0, 0), layer) ?? new Point(0, 0);
        double grabX = grabInSource?.X ?? (pos.X - origin.X);
        double grabY = grabInSource?.Y ?? (pos.Y - origin.Y);

        double w = source.Bounds.Width;
        double h = source.Bounds.Height;

        // Pixel size is rounded up and kept at least 1x1, because a zero-size bitmap cannot be
        // created.
        var bmp = new RenderTargetBitmap(new PixelSize(Math.Max(1, (int)Math.Ceiling(w)), Math.Max(1, (int)Math.Ceiling(h))));
        bmp.Render(source);

        var image = new Image
        {
            Source = bmp,
            Width = w,
            Height = h,
            Stretch = Stretch.Fill,
            IsHitTestVisible = false,
            Opacity = GhostOpacity,
        };
        layer.Children.Add(image);
        // Hides the source instead of removing it, so its layout slot stays reserved during the
        // drag.
        source.Opacity = 0.0;

        var ghost = new DragGhost(source, layer, image, grabX, grabY);
        // Places the snapshot at once so it does not flash at the canvas origin before the first
        // move.
        ghost.MoveTo(e);
        return ghost;
    }

    public void MoveTo(PointerEventArgs e)
    {
        // Moves after Dispose are ignored, because the image is no longer in the layer.
        if (_disposed) return;

        Point pos = e.GetPosition(_layer);
        Canvas.SetLeft(_image, pos.X - _offsetX);
        Canvas.SetTop(_image, pos.Y - _offsetY);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _source.Opacity = 1.0;
        // Releases the snapshot bitmap; Begin always sets a RenderTargetBitmap here.
        if (_image.Source is IDisposable d) d.Dispose();
        _layer.Children.Remove(_image);
    }

}
