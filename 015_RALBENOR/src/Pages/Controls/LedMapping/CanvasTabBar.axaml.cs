/*
 * Drives a tab bar of canvases: it toggles an "x-hover" style class on a tab button while the
 * pointer is over its close control, and handles inline renaming. When a rename text box becomes
 * visible, it is focused with its text selected. Enter or losing focus copies the typed text into
 * the canvas's EditingName and commits it through the page view model, while Escape cancels.
 */
using System;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Controls.LedMapping;

namespace RALBENOR.Pages.Controls.LedMapping;

public partial class CanvasTabBar : UserControl
{
    public CanvasTabBar()
    {
        InitializeComponent();
    }

    private void OnCloseButtonPointerEnter(object? sender, PointerEventArgs e)
    {
        SetCloseButtonHover(sender, true);
    }

    private void OnCloseButtonPointerExit(object? sender, PointerEventArgs e)
    {
        SetCloseButtonHover(sender, false);
    }

    private static void SetCloseButtonHover(object? sender, bool hover)
    {
        if (sender is not Control control)
        {
            return;
        }

        // The hover class goes on the enclosing tab Button, not on the close control itself, and
        // buttons without the "canvas-tab" class are left alone.
        var button = control.FindAncestorOfType<Button>();
        if (button is null || !button.Classes.Contains("canvas-tab"))
        {
            return;
        }

        if (hover)
        {
            // Checked first so the class is never added twice.
            if (!button.Classes.Contains("x-hover"))
            {
                button.Classes.Add("x-hover");
            }
        }
        else
        {
            button.Classes.Remove("x-hover");
        }
    }

    private void OnEditBoxAttached(object? sender, RoutedEventArgs e)
    {
        if (sender is not TextBox textBox)
        {
            return;
        }

        // Fires on every change to visible, not only the first, so each rename starts focused.
        textBox.GetObservable(IsVisibleProperty)
            .Subscribe(visible =>
            {
                if (!visible)
                {
                    return;
                }

                // Posted at Input priority so focus and selection run after the visibility
                // notification instead of inside it.
                Dispatcher.UIThread.Post(() =>
                {
                    textBox.Focus();
                    textBox.SelectAll();
                }, DispatcherPriority.Input);
            });
    }

    private void OnTabEditKeyDown(object? sender, KeyEventArgs e)
    {
        if (sender is not TextBox textBox || textBox.DataContext is not ICanvasViewModel canvas)
        {
            return;
        }

        if (DataContext is not LedMappingPageViewModel vm)
        {
            return;
        }

        if (e.Key == Key.Enter)
        {
            // Marking the key handled keeps Enter from reaching other handlers.
            e.Handled = true;
            // A null Text is committed as an empty string.
            canvas.EditingName = textBox.Text ?? string.Empty;
            vm.CommitCanvasRename(canvas);
            return;
        }

        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            vm.CancelCanvasRename(canvas);
        }
    }

    private void OnTabEditLostFocus(object? sender, RoutedEventArgs e)
    {
        if (sender is not TextBox textBox || textBox.DataContext is not ICanvasViewModel canvas)
        {
            return;
        }

        if (DataContext is not LedMappingPageViewModel vm)
        {
            return;
        }

        // Same commit as Enter, so clicking away keeps the typed name instead of discarding it.
        canvas.EditingName = textBox.Text ?? string.Empty;
        vm.CommitCanvasRename(canvas);
    }
}
