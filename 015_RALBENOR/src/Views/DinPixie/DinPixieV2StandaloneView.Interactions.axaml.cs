/*
 * Connects the view model's interactions and drop input to UI actions for as long as the view is
 * active. Requests to scroll the output, focus the filter or open the beautify settings are
 * answered at once, and the UI work is queued on the dispatcher at Background priority. Text
 * dropped on AddDrop or OutputHost goes to vm.OnDropText along with the held key modifiers. Every
 * subscription and handler is handed to the activation callback, so it is released on
 * deactivation.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.ViewModels.DinPixieV2;
using ReactiveUI;

namespace RALBENOR.Views.DinPixie
{
    public partial class DinPixieV2StandaloneView : UserControl
    {
        public DinPixieV2StandaloneView()
        {
            InitializeComponent();
            _ = this.WhenActivated(d =>
            {
                // If the DataContext is not this view model when the view activates, nothing is
                // registered for that activation.
                if (DataContext is not DinPixieV2StandaloneViewModel vm)
                {
                    return;
                }
                d(vm.ScrollOutputIntoView.RegisterHandler(ctx =>
                {
                    Dispatcher.UIThread.Post(ScrollOutputIntoView, DispatcherPriority.Background);
                    // The interaction completes here, before the posted scroll has run.
                    ctx.SetOutput(Unit.Default);
                }));
                d(vm.FocusFilter.RegisterHandler(ctx =>
                {
                    // The FilterBox control is read into a local now, and the posted lambda uses
                    // that local.
                    RalbenorTextBox filterBox = FilterBox;
                    Dispatcher.UIThread.Post(
                        () => { filterBox.Focus(NavigationMethod.Unspecified, KeyModifiers.None); filterBox.SelectAll(); },
                        DispatcherPriority.Background);
                    ctx.SetOutput(Unit.Default);
                }));
                d(vm.BeautifyRequested.RegisterHandler(ctx =>
                {
                    Dispatcher.UIThread.Post(
                        () => BeautifySettings.IsOpen = true, DispatcherPriority.Background);
                    ctx.SetOutput(Unit.Default);
                }));
                // Disposing this subscription detaches the DragOver handler through the remove
                // delegate.
                d(Observable.FromEventPattern<DragEventHandler, DragEventArgs>(
                        h => AddDrop.DragOver += h,
                        h => AddDrop.DragOver -= h)
                    .Subscribe(p => RalbenorDragDrop.HandleDragOverGreen(AddDrop, p.EventArgs)));
                d(Observable.FromEventPattern<DragEventHandler, DragEventArgs>(
                        h => AddDrop.Drop += h,
                        h => AddDrop.Drop -= h)
                    .Subscribe(p =>
                    {
                        vm.OnDropText(RalbenorDragDrop.BuildText(p.EventArgs), p.EventArgs.KeyModifiers);
                        // Marking the drop handled stops the event from being processed any
                        // further.
                        p.EventArgs.Handled = true;
                    }));
                // These handlers are added with AddHandler and removed again on deactivation.
                EventHandler<DragEventArgs> outputDragOver = (_, a) => RalbenorDragDrop.HandleDragOverGreen(OutputHost, a);
                EventHandler<DragEventArgs> outputDrop = (_, a) =>
                {
                    vm.OnDropText(RalbenorDragDrop.BuildText(a), a.KeyModifiers);
                    a.Handled = true;
                };
                OutputHost.AddHandler(DragDrop.DragOverEvent, outputDragOver);
                OutputHost.AddHandler(DragDrop.DropEvent, outputDrop);
                d(Disposable.Create(() =>
                {
                    OutputHost.RemoveHandler(DragDrop.DragOverEvent, outputDragOver);
                    OutputHost.RemoveHandler(DragDrop.DropEvent, outputDrop);
                }));
            });
        }

        private void ScrollOutputIntoView()
        {
            if (DataContext is not DinPixieV2StandaloneViewModel vm)
            {
                return;
            }
            // The loop picks out visible Borders with the "card" class whose section layout key is
            // "source". Every such card is handled, not only the first one.
            foreach (Border card in OutputHost.GetVisualDescendants().OfType<Border>()
                .Where(b => b.Classes.Contains("card")
                    && ((b.DataContext as DinPixieV2SectionViewModel)?.Layout?.Key == "source")
                    && b.IsEffectivelyVisible))
            {
                card.BringIntoView();
                RalbenorTextBox ta = card.GetVisualDescendants().OfType<RalbenorTextBox>().FirstOrDefault();
                if (ta != null)
                {
                    // The first text box in the card is scrolled back to its top-left now, and
                    // again at Render priority. The second reset covers any scrolling left by the
                    // layout work that BringIntoView starts.
                    ta.TextPresenter.ScrollOffset = new Vector(0, 0);
                    Dispatcher.UIThread.Post(() => ta.TextPresenter.ScrollOffset = new Vector(0, 0),
                        DispatcherPriority.Render);
                }
            }
        }

        private static void SpotlightAddPanel(TabControl tabs)
        {
            // A null TabControl gives a null ItemCount, which is not 10, so the method returns
            // there too.
            if (tabs?.ItemCount != 10)
            {
                return;
            }
            // With exactly ten items, the item at index 8 is cast to Border. The cast throws if
            // that item is not a Border.
            Border addBorder = (Border)tabs.Items[8];
            Dispatcher.UIThread.Post(() => addBorder.Classes.Add("spotlit"), DispatcherPriority.Background);
        }
    }
}
