/*
 * Routed event data for a header move request, carrying an integer Delta; the event and source
 * pass straight to RoutedEventArgs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Collections;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using System.Collections.Concurrent;

namespace RALBENOR.Avalonia.Views;

public sealed class HeaderMoveRequestedEventArgs : RoutedEventArgs
{
    public HeaderMoveRequestedEventArgs(RoutedEvent routedEvent, object source, int delta)
        : base(routedEvent, source) { Delta = delta; }
    public int Delta { get; }
}
