using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Xaml.Interactivity;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Behaviors
{
	/// <summary>
	/// Attached to the program list; reorders programs within the selected bank.
	/// </summary>
	public class ProgramsDropBehavior : Behavior<Control>
	{
		private int sourceIndex = -1;
		private int targetIndex = -1;

		private IProgramViewModel? lastSelectedProgram;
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
			AssociatedObject.DataContextChanged += OnDataContextChanged;

			// Listen for changes that will act as drop.
			AssociatedObject.AddHandler(
				DragDrop.DropEvent,
				Drop,
				RoutingStrategies.Bubble);

			// Listen for changes that would allow drop.
			AssociatedObject.AddHandler(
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
		/// Highlights and selects the program under the pointer while a
		/// program is dragged over it.
		/// </summary>
		/// <param name="sender">Not used.</param>
		/// <param name="e">Data packaged with drag event.</param>
		private void DragOver(object? sender, DragEventArgs e)
		{
			// The previous highlight is cleared first, so only one program stays highlighted even
			// when the pointer leaves all programs.
			if (lastSelectedProgram is not null)
				lastSelectedProgram.Selected = false;

			if ((e.Source as Control)?.DataContext is not IProgramViewModel target)
				return;

			if (e.Data.Get(Constants.ProgramLabel) is not IProgramViewModel)
				return;

			lastSelectedProgram = target;
			lastSelectedProgram.Selected = true;
			// viewModel must already be set by OnDataContextChanged, and a bank must be selected,
			// or this throws.
			viewModel!.SelectedBank.SelectedProgram = target;
		}

		/// <summary>
		/// Drop event to listen for and handle.
		/// </summary>
		/// <param name="sender">Not used.</param>
		/// <param name="e">Data packaged with drag event.</param>
		private void Drop(object? sender, DragEventArgs e)
		{
			if ((e.Source as Control)?.DataContext is not IProgramViewModel target)
				return;

			if (e.Data.Get(Constants.ProgramLabel) is
				IProgramViewModel source)
			{
				// Dropping a program on itself returns early, leaving lastSelectedProgram and the
				// indexes unchanged.
				if (source == target)
					return;

				// Before we reorder reset last selected "flag".
				if (lastSelectedProgram is not null)
					lastSelectedProgram.Selected = false;

				UpdateSelectedBank();

				// Both programs are looked up in the selected bank; DragOver sets that bank's
				// selected program, so the target is expected to be in it.
				targetIndex = viewModel!.SelectedBank.Programs.IndexOf(target);
				sourceIndex = viewModel.SelectedBank.Programs.IndexOf(source);
				viewModel.SelectedBank.Programs.Move(sourceIndex, targetIndex);

				// Order is renumbered from list position after the move, e.g. moving index 0 to 2
				// gives the three programs Order 0, 1, 2 in their new sequence.
				for (var i = 0; i < viewModel.SelectedBank.Programs.Count; i++)
					viewModel.SelectedBank.Programs[i].Order = i;

				viewModel.SelectedBank.SelectedProgram = source;
				viewModel.ReorderBanks();
			}

			sourceIndex = -1;
			lastSelectedProgram = null;
			targetIndex = -1;
		}

		/// <summary>
		/// Moves the program back when a previous reorder is still pending.
		/// </summary>
		private void UpdateSelectedBank()
		{
			var sourceIndex = this.sourceIndex;
			// The break makes this run at most once; it moves the program back only when both
			// indexes are still set.
			while (targetIndex != -1 && sourceIndex != -1)
			{
				viewModel!.SelectedBank.Programs.Move(targetIndex, sourceIndex);
				break;
			}
		}

		/// <summary>
		/// Listen for context changes for updating the view.
		/// </summary>
		/// <param name="sender">Context of the drag source.</param>
		/// <param name="e">Extra event data.</param>
		private void OnDataContextChanged(object? sender, EventArgs e)
		{
			// A context that is not a BanksProgramsViewModel keeps the previous view model.
			if (AssociatedObject?.DataContext is BanksProgramsViewModel vm)
				viewModel = vm;
		}
	}
}
