/*
 * Window code-behind that wires named XAML controls to handlers and closes itself in response to
 * the user or its view model. The constructor looks up the close button, export button and header
 * drag region by name, and attaches a handler only to each one it finds. When a
 * CustomFixtureDialogViewModel becomes the DataContext, the window listens to its property
 * changes. Export is delegated to the view model, and the window stays open.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using RALBENOR.Avalonia.Views.Controls;

namespace RALBENOR.Dialogs;

public partial class CustomFixtureDialog : Window
{
    public CustomFixtureDialog()
    {
        // InitializeComponent must run first so the named controls exist for the FindControl
        // lookups below.
        InitializeComponent();

        // Wire up button events
        var closeButton = this.FindControl<RalbenorButton>("CloseButton");
        if (closeButton != null)
        {
            closeButton.Click += OnCloseClick;
        }

        // Wire up header drag region for window dragging
        var headerDragRegion = this.FindControl<Border>("HeaderDragRegion");
        if (headerDragRegion != null)
        {
            headerDragRegion.PointerPressed += OnHeaderDragRegionPointerPressed;
        }

        // Wire up export button event (requests export, dialog stays open)
        var exportButton = this.FindControl<RalbenorButton>("ExportButton");
        if (exportButton != null)
        {
            exportButton.Click += OnExportClick;
        }

        // Subscribe to DataContext changes
        DataContextChanged += OnDataContextChanged;
    }


    public void KeyDownEventHandler(object? sender, KeyEventArgs e)
    {

        // Only Enter closes the dialog, and the event is marked handled so other handlers treat it
        // as already processed.
        if (e.Key == Key.Enter)
        {
            Close();
            e.Handled = true;
        }
    }


    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is CustomFixtureDialogViewModel viewModel)
        {
            viewModel.PropertyChanged += OnViewModelPropertyChanged;
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not CustomFixtureDialogViewModel viewModel)
            return;

        // Each flag must also read true, so a change back to false does not close the window.
        if (e.PropertyName == nameof(CustomFixtureDialogViewModel.WasSaved) && viewModel.WasSaved)
        {
            Close();
        }
        else if (e.PropertyName == nameof(CustomFixtureDialogViewModel.CloseRequested) && viewModel.CloseRequested)
        {
            Close();
        }
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnHeaderDragRegionPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only start drag on left mouse button press
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }


    /// <summary>
    /// After the export finishes the window is not closed; that is left to the view model's flags
    /// or the close button.
    /// </summary>
    private async void OnExportClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is CustomFixtureDialogViewModel viewModel)
        {
            await viewModel.ExportInDialog();
        }
    }
}
