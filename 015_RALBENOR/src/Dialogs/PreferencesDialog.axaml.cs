/*
 * Builds parts of the preferences window's chrome: a resize border whose pointer handlers show an
 * edge-specific resize cursor and start either the platform resize drag or a manual resize, plus
 * helpers for a themed icon-and-label row and a faint highlight brush. The border handlers share
 * the _isManualResizing flag. Moves go to ContinueManualResize while it is set, and pointer
 * release clears it.
 */
using RALBENOR.Utils;
using ReactiveUI;
using DORMEREL.Devices;
using RALBENOR.ViewModels;
using ReactiveUI;
using System.Reactive;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Input;
using System.IO;
using Microsoft.Win32;
using Avalonia.Platform.Storage;
using RALBENOR.Data;
using RALBENOR.Output;
using Path = System.IO.Path;
using System.Reactive.Linq;
using RALBENOR.Models;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;


namespace RALBENOR.Dialogs;

public partial class PreferencesDialog : Window, RALBENOR.Utils.IAvaloniaDialogWindowSizeWorkaround
{
    private void SetupResizeBorder(Border resizeBorder)
    {
        resizeBorder.PointerMoved += (_, e) =>
        {
            // During a manual resize, moves only drive the resize and the cursor is not
            // recomputed, so it stays fixed for the whole drag.
            if (_isManualResizing)
            {
                ContinueManualResize(e);
                return;
            }

            var edge = GetWindowEdgeAt(e.GetPosition(this));
            resizeBorder.Cursor = edge.HasValue ? GetResizeCursor(edge.Value) : Cursor.Default;
        };

        resizeBorder.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                return;

            var edge = GetWindowEdgeAt(e.GetPosition(this));
            if (edge.HasValue)
            {
                // UseManualResize picks the manual path, and the return keeps BeginResizeDrag from
                // also starting for the same press.
                if (UseManualResize)
                {
                    BeginManualResize(edge.Value, e);
                    return;
                }

                BeginResizeDrag(edge.Value, e);
            }
        };

        // Release clears the flag whether or not a manual resize was running.
        resizeBorder.PointerReleased += (_, _) => _isManualResizing = false;

        resizeBorder.PointerExited += (_, _) =>
        {
            // Mid-drag the pointer can leave the border, so the resize cursor is kept until
            // release.
            if (!_isManualResizing)
                resizeBorder.Cursor = Cursor.Default;
        };
    }

    private static Control CreateIconLabelItem()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*")
        };

        var icon = new Projektanker.Icons.Avalonia.Icon
        {
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 13
        };
        icon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Text.Secondary.Brush"));
        // Both bindings resolve against each item's DataContext, reading its Icon and DisplayName.
        icon.Bind(Projektanker.Icons.Avalonia.Icon.ValueProperty, new Binding("Icon"));
        grid.Children.Add(icon);

        var label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(label, 1);
        label.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("UiFont"));
        label.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Text.Secondary.Brush"));
        label.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        grid.Children.Add(label);

        return grid;
    }

    private SolidColorBrush CreateHighlightBrush()
    {
        var brush = new SolidColorBrush
        {
            Opacity = 0.1
        };
        // Binding with this window as anchor lets the colour follow the Green.500 resource when
        // the theme changes, while opacity 0.1 keeps the tint faint.
        brush.Bind(SolidColorBrush.ColorProperty, new DynamicResourceExtension("Green.500"), this);
        return brush;
    }
}
