/*
 * A dialog window whose Escape key and close button both close it, and which disposes its view
 * model once closed. The constructor loads the XAML markup before applying the window position
 * workaround.
 */
using System;
using System.Reactive.Disposables;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.ReactiveUI;
using RALBENOR.Utils;
using RALBENOR.Utils.Extensions;

namespace RALBENOR.Dialogs;

public partial class PixieDriverDialog : ReactiveWindow<PixieDriverDialogViewModel>, IAvaloniaDialogWindowSizeWorkaround
{
	public double HardcodedHeight => 27.Scale();
	public double HardcodedWidth  => 116.Scale();

	public PixieDriverDialog()
	{
		this.InitializeComponent();
		this.FixWindowPositionWorkaround();
	}

	private void InitializeComponent()
	{
		AvaloniaXamlLoader.Load(this);
	}

	public void Window_KeyUp(object sender, KeyEventArgs e)
	{
		switch (e.Key)
		{
			case Key.Escape:
			{
				this.Close();
				// Marking the key as handled stops the routed KeyUp event from reaching further
				// handlers after the window closes.
				e.Handled = true;
				break;
			}
		}
	}

	public void CloseButton_Click(object sender, global::Avalonia.Interactivity.RoutedEventArgs e)
	{
		this.Close();
	}

	protected override void OnClosed(EventArgs e) {
		  base.OnClosed(e);
		
		  // The null-conditional call skips disposal when no view model was ever assigned.
		  this.ViewModel?.Dispose();
	}
}
