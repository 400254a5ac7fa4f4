/*
 * A confirmation window that records a Yes, No or Cancel choice on its view model and may raise
 * OkPressed or CancelPressed before closing. Each button and the Enter and Escape keys set
 * _buttonPressed, raise their event, store Result, then call Close. OnClosed then treats any close
 * that skipped those paths as a cancel.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Input;
using RALBENOR.Avalonia.Views.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace RALBENOR.Dialogs;

/// <summary>
/// Avalonia dialog with YES/NO/CANCEL.
/// </summary>
public partial class ConfirmationDialog : Window
{
	public delegate void OkPressedHandler();
	public delegate void CancelPressedHandler();

	public event OkPressedHandler OkPressed;
	public event CancelPressedHandler CancelPressed;

	/// <summary>
	/// Set before Close so that OnClosed does not raise CancelPressed a second time after a button
	/// or key already did.
	/// </summary>
	private bool _buttonPressed = false;
	private ConfirmationDialogModelView _viewModel;

	public ConfirmationDialog()
	{
		InitializeComponent();
	}

	public ConfirmationDialogModelView ViewModel
	{
		get => _viewModel;
		private set => _viewModel = value;
	}

	public ConfirmationDialog(string title, string confirmationMessage)
		: this()
	{
		// Only this constructor creates a view model; after the parameterless one ViewModel stays
		// null, which the key handler and OnClosed check for.
		var vmServices = App.Services.GetRequiredService<RALBENOR.DependencyInjection.ViewModelServices>();
		ViewModel = new ConfirmationDialogModelView(vmServices, title, confirmationMessage);
		DataContext = ViewModel;
	}

	public void keyDownEventHandler(object sender, KeyEventArgs e)
	{
		if (e.Key == Key.Enter) // Enter = YES/OK
		{
			_buttonPressed = true;
			OkPressed?.Invoke();
			if (ViewModel != null) ViewModel.Result = DialogResult.Yes;
			Close();
			e.Handled = true;
		}
		else if (e.Key == Key.Escape) // Escape = CANCEL/NO
		{
			_buttonPressed = true;
			CancelPressed?.Invoke();
			if (ViewModel != null) ViewModel.Result = DialogResult.Cancel;
			Close();
			e.Handled = true;
		}
	}

	protected override void OnClosed(EventArgs e)
	{
		// A close from the window frame arrives here with the flag still false, so it counts as a
		// cancel.
		if (!_buttonPressed)
		{
			_buttonPressed = true;
			CancelPressed?.Invoke();
		}
		// A No choice keeps its result; only a missing Result becomes Cancel.
		if (ViewModel != null && ViewModel.Result == null)
			ViewModel.Result = DialogResult.Cancel;
		base.OnClosed(e);
	}

	private void InitializeComponent()
	{
		AvaloniaXamlLoader.Load(this);
		this.FindControl<RalbenorButton>("YesButton").Click += YesButton_Click;
		this.FindControl<RalbenorButton>("NoButton").Click += NoButton_Click;
		this.FindControl<RalbenorButton>("CancelButton").Click += CancelButton_Click;
		this.FindControl<RalbenorButton>("CloseButton").Click += CloseButton_Click;
	}

	private void YesButton_Click(object sender, RoutedEventArgs e)
	{
		_buttonPressed = true;
		OkPressed?.Invoke();
		ViewModel.Result = DialogResult.Yes;
		Close();
	}

	private void NoButton_Click(object sender, RoutedEventArgs e)
	{
		// No raises neither event, so callers see it only through ViewModel.Result.
		_buttonPressed = true;
		ViewModel.Result = DialogResult.No;
		Close();
	}

	private void CancelButton_Click(object sender, RoutedEventArgs e)
	{
		_buttonPressed = true;
		CancelPressed?.Invoke();
		ViewModel.Result = DialogResult.Cancel;
		Close();
	}

	private void CloseButton_Click(object sender, RoutedEventArgs e)
	{
		_buttonPressed = true;
		CancelPressed?.Invoke();
		ViewModel.Result = DialogResult.Cancel;
		Close();
	}
}
