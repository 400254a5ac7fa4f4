/*
 * Region with a top-left Position and a Size, used by FlexiblePanel to track unused row space;
 * every comparison here reads only Size, never Position.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Collections;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using System.Collections.Concurrent;

namespace RALBENOR.Avalonia.Views;

internal class Area
{
    public Position Position { get; set; }
    public Size Size { get; set; }

    /// <summary>
    /// True when this region is at least as wide and as tall, e.g. 40x30 contains 30x20 but not
    /// 50x20.
    /// </summary>
    public bool Contains(Area area)
    {
        return Size.Width >= area.Size.Width && Size.Height >= area.Size.Height;
    }

    public bool Equal(Area area)
    {
        return Size.Width == area.Size.Width && Size.Height == area.Size.Height;
    }

    public bool Empty()
    {
        return Size.Width == 0 && Size.Height == 0;
    }

    /// <summary>
    /// Cuts the given width off the left edge and moves X right by that width truncated to int,
    /// keeping the height; e.g. (60,0) 40x30 minus 30x20 gives (90,0) 10x30.
    /// </summary>
    public Area Minus(Area area)
    {
        Area result = new Area()
        {
            Position = new Position(Position.X + (int)area.Size.Width, Position.Y),
            Size = new Size(Size.Width - area.Size.Width, Size.Height)
        };
        return result;
    }
}
