/*
 * Connects the zoom-out, zoom-in and fit buttons to the VisualiserViewModel held in the
 * DataContext. The view model is looked up at each click, so clicks do nothing while no such view
 * model is set.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.VisualTree;
using RALBENOR.Avalonia.Views.Controls;
using ReactiveUI;

namespace RALBENOR.Visualiser;

public sealed partial class VisualiserViewControls : UserControl
{
	public VisualiserViewControls()
	{
		InitializeComponent();

		// This relies on InitializeComponent having loaded the markup first, and a button name
		// missing from it throws here.
		FindControl<RalbenorButton>("ZoomOut")!.Click += OnZoomOut;
		FindControl<RalbenorButton>("ZoomIn")!.Click += OnZoomIn;
		FindControl<RalbenorButton>("Fit")!.Click += OnFit;
	}

	private VisualiserViewModel? Vm => DataContext as VisualiserViewModel;

	/// <summary>
	/// The sign passed to ZoomStep picks the direction: -1 for out and +1 for in.
	/// </summary>
	private void OnZoomOut(object? s, RoutedEventArgs e) => Vm?.ZoomStep(-1);
	private void OnZoomIn(object? s, RoutedEventArgs e) => Vm?.ZoomStep(+1);
	private void OnFit(object? s, RoutedEventArgs e) => Vm?.Fit();
}
