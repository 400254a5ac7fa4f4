/*
 * Mutable integer X and Y pair; as a class it is shared by reference, so FlexiblePanel's layout
 * cursor is updated in place.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Collections;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using System.Collections.Concurrent;

namespace RALBENOR.Avalonia.Views;

internal class Position
{
    public Position() { }
    public Position(int x, int y) { X = x; Y = y; }
    public int X { get; set; }
    public int Y { get; set; }
}
