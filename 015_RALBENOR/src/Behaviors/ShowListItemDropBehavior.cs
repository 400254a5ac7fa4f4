/*
 * Lets a bank dragged onto a show item be copied into that show. Attaching registers drop and
 * drag-over handlers on the associated control for direct and bubbling routes, and detaching
 * removes them. Both handlers go through one shared filter. It needs a bound view model, a source
 * control whose DataContext is a show that is not selected, and drag data stored under the "Bank"
 * key. It then hands these objects to either the copy step or the drag-feedback step.
 */
using System;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Xaml.Interactivity;
using RALBENOR.Avalonia.ViewModels.Show;
using RALBENOR.Data.Logger;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Behaviors
{
    /// <summary>
    /// Handles drag-and-drop of banks onto show items in the show list.
    /// Dropping a bank onto a show copies it into that show.
    /// </summary>
    public sealed class ShowListItemDropBehavior
        : Behavior<Control>
    {
        /// <summary>
        /// Styled property so the view model can be bound from XAML; while it is null, both
        /// handlers return without touching the event.
        /// </summary>
        public static readonly StyledProperty<IBanksProgramsViewModel?> ViewModelProperty =
            AvaloniaProperty.Register<ShowListItemDropBehavior, IBanksProgramsViewModel?>(nameof(ViewModel));

        public IBanksProgramsViewModel? ViewModel
        {
            get => GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        protected override void OnAttached()
        {
            base.OnAttached();

            if ( AssociatedObject is not {} control )
                return;

            // Handle bank drop onto the target
            control.AddHandler(
                DragDrop.DropEvent,
                OnDrop,
                RoutingStrategies.Direct | RoutingStrategies.Bubble);

            // Handle visual feedback
            control.AddHandler(
                DragDrop.DragOverEvent,
                OnDragOver,
                RoutingStrategies.Direct | RoutingStrategies.Bubble);
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();

            if ( AssociatedObject is not {} control )
                return;

            // Removes the same handler delegates that were added on attach.
            control.RemoveHandler(DragDrop.DropEvent, OnDrop);

            control.RemoveHandler(DragDrop.DragOverEvent, OnDragOver);
        }

        private void OnDrop(object? sender, DragEventArgs e)
        {
            // The static lambda captures nothing, so it cannot depend on instance state; it only
            // forwards the objects the filter resolved.
            OnDropInternal(
                e,
                static (eventArgs, viewModel, showViewModel, bankViewModel) =>
                    DropBankIfValid(eventArgs, viewModel, showViewModel, bankViewModel));
        }

        private void OnDragOver(object? sender, DragEventArgs e)
        {
            OnDropInternal(
                e,
                static (eventArgs, viewModel, showViewModel, bankViewModel) =>
                    UpdateDragEffects(eventArgs, viewModel, showViewModel, bankViewModel));
        }

        private void OnDropInternal
        (
            DragEventArgs eventArgs,
            Action<DragEventArgs, IBanksProgramsViewModel, IShowViewModel, IBankViewModel> action
        )
        {
            if ( ViewModel is not { } viewModel )
                return;

            // The show is read from the DataContext of the control the event was raised on, not
            // from the associated control.
            if ( eventArgs.Source is not Control source )
                return;

            if ( source.DataContext is not IShowViewModel showViewModel )
                return;

            // The selected show is skipped, so the event is neither handled nor given changed
            // effects and keeps routing.
            if ( showViewModel.Selected )
                return;

            // Check for bank data
            if ( eventArgs.Data.Get("Bank") is not IBankViewModel bankViewModel )
                return;

            action.Invoke(eventArgs, viewModel, showViewModel, bankViewModel);
        }

        /// <summary>
        /// Async void returns to the caller at the first await, so any exception from the copy is
        /// caught and logged here instead of escaping to the UI.
        /// </summary>
        private static async void DropBankIfValid
        (
            DragEventArgs eventArgs,
            IBanksProgramsViewModel viewModel,
            IShowViewModel showViewModel,
            IBankViewModel bankViewModel
        )
        {
            try
            {
                // Set before the copy is awaited, while the event is still routing on the UI thread,
                // so parent controls do not also take the drop.
                eventArgs.Handled = true;
                // Copy bank to show
                await viewModel.CopyBankAsync(showViewModel, bankViewModel, CancellationToken.None).ConfigureAwait(false);
            }
            catch ( Exception exception )
            {
                SerilogLogger.Instance.LogException(exception);
            }
        }

        private static void UpdateDragEffects
        (
            DragEventArgs eventArgs,
            IBanksProgramsViewModel viewModel,
            IShowViewModel showViewModel,
            IBankViewModel bankViewModel
        )
        {
            // Check if copy is allowed
            if ( !viewModel.CanCopy(showViewModel, bankViewModel) )
            {
                // When the copy is allowed, the effects already on the event are left unchanged.
                eventArgs.DragEffects = DragDropEffects.None;
            }

            // Handled is set in both cases, so parent controls do not process this drag-over.
            eventArgs.Handled = true;
        }
    }
}
