using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactivity;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Behaviors
{
	/// <summary>
	/// Attached to the banks list; reorders banks dropped on banks and copies a program dropped on
	/// a bank into that bank.
	/// </summary>
	public class BanksDropBehavior : Behavior<Control>
	{
		/// <summary>
		/// Both indexes stay -1 except while a drop is being handled; they are reset at the end of
		/// every Drop.
		/// </summary>
		private int targetIndex = -1;
		private int sourceIndex = -1;
		private BankViewModel? lastSelectedBank;
		private BanksProgramsViewModel? viewModel;

		/// <summary>
		/// When behavior is first created setup context listener and
		/// restore control to original state.
		/// </summary>
		protected override void OnAttached()
		{
			base.OnAttached();

			var associatedObject = AssociatedObject;
			if (associatedObject is null)
				return;

			// Make sure we listen for context changes.
			associatedObject.DataContextChanged += OnDataContextChanged;

			// Listen for changes that will act as drop.
			associatedObject.AddHandler(
				DragDrop.DropEvent,
				Drop,
				RoutingStrategies.Bubble);

			// Listen for changes that would allow drop.
			associatedObject.AddHandler(
				DragDrop.DragOverEvent,
				DragOver,
				RoutingStrategies.Bubble);
		}

		/// <summary>
		/// When behavior is removed remove associate drag and drop handlers.
		/// </summary>
		protected override void OnDetaching()
		{
			base.OnDetaching();

			var associatedObject = AssociatedObject;
			if (associatedObject is null)
				return;

			associatedObject.DataContextChanged -= OnDataContextChanged;
			associatedObject.RemoveHandler(DragDrop.DropEvent, Drop);
			associatedObject.RemoveHandler(DragDrop.DragOverEvent, DragOver);
		}

		/// <summary>
		/// Selects the bank under the pointer while a bank is dragged over it.
		/// </summary>
		/// <param name="sender">Not used.</param>
		/// <param name="e">Data packaged with drag event.</param>
		private void DragOver(object? sender, DragEventArgs e)
		{
			// Only events whose source element is bound to a bank count; drags over other elements
			// leave the selection unchanged.
			if ((e.Source as Control)?.DataContext is not BankViewModel target)
				return;

			if (e.Data.Get(Constants.BankLabel) is not IBankViewModel)
				return;

			lastSelectedBank = target;
			if (viewModel is { } vm)
				vm.SelectedBank = target;
		}

		/// <summary>
		/// Drop event to listen for and handle.
		/// </summary>
		/// <param name="sender">Not used.</param>
		/// <param name="e">Data packaged with drag event.</param>
		private void Drop(object? sender, DragEventArgs e)
		{
			BanksProgramsViewModel? vm = viewModel;
			if ((e.Source as Control)?.DataContext is not BankViewModel target ||
				 vm is null)
				return;

			// Dropping a bank on itself skips the reorder, but the program branch below still
			// runs.
			if (e.Data.Get(Constants.BankLabel) is
				BankViewModel source &&
				source != target)
			{
				// Before we reorder reset last selected "flag".
				if (lastSelectedBank is not null)
					lastSelectedBank.Selected = false;

				UpdateSelectedBank();
				if (vm is not null)
				{
					// Indexes are read after UpdateSelectedBank so they reflect the current list
					// order, e.g. dragging index 3 onto index 1 moves it to 1 and shifts the banks
					// at 1 and 2 down by one.
					targetIndex = vm.Banks.IndexOf(target);
					sourceIndex = vm.Banks.IndexOf(source);
					vm.Banks.Move(sourceIndex, targetIndex);

					// Order is rewritten from list position so it matches the order the list shows
					// after the move.
					for (var i = 0; i < vm.Banks.Count; i++)
						vm.Banks[i].Order = i;
					// If this is not done in a second loop it seems odd behavior happens
					// as the signal on each item is not truly sent twice.
					for (var i = 0; i < vm.Banks.Count; i++)
						vm.ReorderBanks();

					// Selection follows the moved bank rather than the bank it was dropped on.
					vm.SelectedBank = source;
				}
			}

			// A clone built for the target bank is added, so the dragged program stays in its own
			// bank.
			if (e.Data.Get(Constants.ProgramLabel) is ProgramViewModel child &&
				 ((ProgramViewModel)child.Clone(target)) is { } sourceChild)
			{
				if (vm is not null)
				{
					vm.SelectedBank = target;
					vm.SelectedBank.AddProgram(sourceChild);
					vm.SelectedBank.SelectedProgram = sourceChild;
					vm.ReorderBanks();
				}
			}

			// Reset reorder so if drag event drops on whitespace we do nothing.
			sourceIndex = -1;
			// Without this reset, UpdateSelectedBank on the next drop would undo a finished move.
			targetIndex = -1;
			lastSelectedBank = null;
		}

		/// <summary>
		/// Moves the bank back when a previous reorder is still pending.
		/// </summary>
		private void UpdateSelectedBank()
		{
			// Runs only when both indexes are set, which never happens after a completed Drop.
			if (viewModel is { } vm && sourceIndex != -1 && targetIndex != -1)
				vm.Banks.Move(targetIndex, sourceIndex);
		}

		/// <summary>
		/// Listen for context changes for updating the view.
		/// </summary>
		/// <param name="sender">Context of the drag source.</param>
		/// <param name="e">Extra event data.</param>
		private void OnDataContextChanged(object? sender, EventArgs e)
		{
			if (AssociatedObject?.DataContext is BanksProgramsViewModel vm)
				viewModel = vm;
		}
	}
}
