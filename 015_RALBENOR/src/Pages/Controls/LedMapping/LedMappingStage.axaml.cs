/*
 * Hosts the LED mapping control, keeps it at 16:9 inside its grid and forwards the control's
 * canvas-click, drag-complete and selection events to the page view model. Handlers are attached
 * in the constructor, removed and re-added on attach, and removed on detach. A PropertyChanged
 * handler on the current view model refreshes the data-direction overlay when ShowDataDirection
 * changes. The handler and its source are stored so they can be removed when the DataContext
 * changes or the control detaches.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.ViewModels;

namespace RALBENOR.Pages.Controls.LedMapping;

public partial class LedMappingStage : UserControl
{
	private readonly RALBENOR.Avalonia.Views.Controls.LedMapping _ledMappingControl;
	private readonly Grid _ledMappingGrid;
	private System.ComponentModel.PropertyChangedEventHandler? _showDataDirectionHandler; // Store handler for unsubscribing
	/// <summary>
	/// The view model the stored handler is attached to; null means no subscription is active,
	/// which OnAttachedToVisualTree checks before subscribing again.
	/// </summary>
	private System.ComponentModel.INotifyPropertyChanged? _subscribedViewModel;

	public LedMappingStage()
	{
		InitializeComponent();

		// These name lookups only work after InitializeComponent has loaded the XAML, and the
		// names must match the markup.
		_ledMappingControl = this.FindControl<RALBENOR.Avalonia.Views.Controls.LedMapping>("LedMappingControl");
		_ledMappingControl.EmptyCanvasClicked += OnEmptyCanvasClicked;
		_ledMappingControl.LedPositionsDragCompleted += OnLedPositionsDragCompleted;
		_ledMappingControl.LedSelectionRequested += OnLedSelectionRequested;
		_ledMappingGrid = this.FindControl<Grid>("LedMappingGrid"); // Get reference to the grid
		_ledMappingGrid.SizeChanged += LedMapping_OnSizeChanged;
	}

	private void InitializeComponent()
	{
		AvaloniaXamlLoader.Load(this);
	}

	private LedMappingPageViewModel? ViewModel => DataContext as LedMappingPageViewModel;

	protected override void OnDataContextChanged(EventArgs e)
	{
		base.OnDataContextChanged(e);

		// Unsubscribe previous ViewModel
		if (_subscribedViewModel != null && _showDataDirectionHandler != null)
		{
			// Clearing this lets OnAttachedToVisualTree know that no subscription is active.
			_subscribedViewModel.PropertyChanged -= _showDataDirectionHandler;
			_subscribedViewModel = null;
		}

		// A null DataContext, or one of another type, leaves the control with no subscription.
		if (ViewModel is not { } viewModel)
			return;

		// Push GPU preview frames directly to control, bypassing ReactiveUI pipeline.
		viewModel.OnPreviewFrameReady = bitmap => _ledMappingControl.ApplyPreviewFrame(bitmap);

		// Watch ShowDataDirection to invalidate overlay only when toggled.
		if (viewModel is System.ComponentModel.INotifyPropertyChanged inpcVm)
		{
			_showDataDirectionHandler = (_, args) =>
			{
				if (args.PropertyName == nameof(LedMappingPageViewModel.ShowDataDirection))
					_ledMappingControl.InvalidateDataDirectionOverlay();
			};
			inpcVm.PropertyChanged += _showDataDirectionHandler;
			_subscribedViewModel = inpcVm;
		}
	}

	protected override void OnAttachedToVisualTree(global::Avalonia.VisualTreeAttachmentEventArgs e)
	{
		base.OnAttachedToVisualTree(e);

		// Remove first so the handlers added in the constructor are not doubled.
		_ledMappingControl.EmptyCanvasClicked -= OnEmptyCanvasClicked;
		_ledMappingControl.EmptyCanvasClicked += OnEmptyCanvasClicked;
		_ledMappingControl.LedPositionsDragCompleted -= OnLedPositionsDragCompleted;
		_ledMappingControl.LedPositionsDragCompleted += OnLedPositionsDragCompleted;
		_ledMappingControl.LedSelectionRequested -= OnLedSelectionRequested;
		_ledMappingControl.LedSelectionRequested += OnLedSelectionRequested;
		_ledMappingGrid.SizeChanged -= LedMapping_OnSizeChanged;
		_ledMappingGrid.SizeChanged += LedMapping_OnSizeChanged;

		// Detach clears the subscription, so a reattached control subscribes again here. The null
		// check avoids adding a second handler when OnDataContextChanged has already subscribed.
		if (_subscribedViewModel == null && ViewModel is System.ComponentModel.INotifyPropertyChanged inpcVm)
		{
			_showDataDirectionHandler = (_, args) =>
			{
				if (args.PropertyName == nameof(LedMappingPageViewModel.ShowDataDirection))
					_ledMappingControl.InvalidateDataDirectionOverlay();
			};
			inpcVm.PropertyChanged += _showDataDirectionHandler;
			_subscribedViewModel = inpcVm;
		}
	}

	protected override void OnDetachedFromVisualTree(global::Avalonia.VisualTreeAttachmentEventArgs e)
	{
		base.OnDetachedFromVisualTree(e);

		_ledMappingControl.EmptyCanvasClicked -= OnEmptyCanvasClicked;
		_ledMappingControl.LedPositionsDragCompleted -= OnLedPositionsDragCompleted;
		_ledMappingControl.LedSelectionRequested -= OnLedSelectionRequested;
		_ledMappingGrid.SizeChanged -= LedMapping_OnSizeChanged;

		// Unsubscribe PropertyChanged
		if (_subscribedViewModel != null && _showDataDirectionHandler != null)
		{
			_subscribedViewModel.PropertyChanged -= _showDataDirectionHandler;
			_subscribedViewModel = null;
			_showDataDirectionHandler = null;
		}
	}

	private void LedMapping_OnSizeChanged(object? sender, SizeChangedEventArgs e)
	{
		// Marks the event handled so it is not routed any further.
		e.Handled = true;

		var width = e.NewSize.Width;
		var estimatedHeight = width * 9 / 16;

		// Shrinks the width one unit at a time until the 16:9 height fits. For a 1000 by 500 grid,
		// 1000 gives a height of 562.5, which is too tall; 889 gives 500.06, still too tall; 888
		// gives 499.5, which fits. The width > 1 check ends the loop when the available height is
		// tiny.
		while (estimatedHeight > e.NewSize.Height && width > 1)
		{
			width -= 1;
			estimatedHeight = width * 9 / 16;
		}

		// Keep the mapping control at 16:9 within the available space
		_ledMappingControl.Height = estimatedHeight;
		_ledMappingControl.Width = width;
	}

	private void OnEmptyCanvasClicked(object? sender, EventArgs e)
	{
		ViewModel?.HandleStrategicGroupDeselection();
	}

	private void OnLedPositionsDragCompleted(object? sender, EventArgs e)
	{
		ViewModel?.OnLedPositionsChangedByDrag();
	}

	private void OnLedSelectionRequested(object? sender, LedSelectionRequest request)
	{
		// Selection is decided by the view model; this control only passes the request on.
		ViewModel?.RequestSelection(request);
		// Refresh data direction arrows since selection may have changed.
		_ledMappingControl.InvalidateDataDirectionOverlay();
	}
}
