/*
 * Lets a list item's control act both as a drag source and as a selectable entry. When the item's
 * DataContext is an LED mapping target (a fixture logical group with points, or an LED fixture
 * card), a left press selects it through the page view model. A move past a scaled threshold then
 * starts a copy drag of fixture IDs, and a release with no drag may repeat the selection. Any
 * other DataContext starts a drag as soon as it is pressed, packed under a per-type key. The three
 * pointer handlers share the pending item, the start position and two flags, and every press
 * resets them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactivity;
using RALBENOR.Avalonia.Automation;
using RALBENOR.Avalonia.ViewModels.Show;
using RALBENOR.Data.Logger;
using RALBENOR.Data.ViewModels;
using RALBENOR.Models.Devices;
using RALBENOR.Models.LedMapping;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Show;
using System;
using System.Linq;

namespace RALBENOR.Behaviors
{
    public class ListItemDragBehavior : Behavior<Control>, ISelectableItem
    {
        #region Dependency Properties

        /// <summary>
        /// Page view model that receives all LED mapping selection and drag calls; when it is null,
        /// those calls are skipped through the null-conditional operator and selection checks read
        /// as false.
        /// </summary>
        public static readonly StyledProperty<ILedMappingPageViewModel> LedMappingPageViewModelProperty =
            AvaloniaProperty.Register<ListItemDragBehavior, ILedMappingPageViewModel>(nameof(LedMappingPageViewModel));

        public ILedMappingPageViewModel LedMappingPageViewModel
        {
            get => GetValue(LedMappingPageViewModelProperty);
            set => SetValue(LedMappingPageViewModelProperty, value);
        }

        #endregion

        /// <summary>
        /// Item captured on an LED press and held until a drag starts or the pointer is released;
        /// while it is non-null, a move can still begin a drag.
        /// </summary>
        private object draggedLedMappingItem;
        private Point startLedMappingDragPos;
        /// <summary>
        /// Whether the item was already selected when pressed; this decides whether the release
        /// repeats the select call.
        /// </summary>
        private bool isLedMappingItemSelected;
        private bool ledMappingDragStarted;
        /// <summary>
        /// Base drag distance, multiplied by the top level's render scaling each time the pointer
        /// moves.
        /// </summary>
        private const double LedMappingDragThresholdDeviceIndependent = 6.0D;

        protected override void OnAttached()
        {
            base.OnAttached();
            Control associatedObject = this.AssociatedObject;
            if (associatedObject == null)
                return;
            associatedObject.PointerPressed += new EventHandler<PointerPressedEventArgs>(this.OnLedMappingPointerPressed);
            associatedObject.PointerReleased += new EventHandler<PointerReleasedEventArgs>(this.OnLedMappingPointerReleased);
            associatedObject.PointerMoved += new EventHandler<PointerEventArgs>(this.OnLedMappingPointerMoved);
            UiSelection.SetItem(associatedObject, this);
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            Control associatedObject = this.AssociatedObject;
            if (associatedObject == null)
                return;
            associatedObject.PointerPressed -= new EventHandler<PointerPressedEventArgs>(this.OnLedMappingPointerPressed);
            associatedObject.PointerReleased -= new EventHandler<PointerReleasedEventArgs>(this.OnLedMappingPointerReleased);
            associatedObject.PointerMoved -= new EventHandler<PointerEventArgs>(this.OnLedMappingPointerMoved);
            // The registration is cleared only if it still points to this behavior, so a later
            // registration on the same control is left in place.
            if (UiSelection.GetItem(associatedObject) != this)
                return;
            UiSelection.SetItem(associatedObject, null);
        }

        private async void OnLedMappingPointerPressed(object sender, PointerPressedEventArgs e)
        {
            try
            {
                // Resetting the shared state first means nothing left from an earlier gesture can
                // start a drag or trigger the re-select on release.
                this.draggedLedMappingItem = null;
                this.ledMappingDragStarted = false;
                this.isLedMappingItemSelected = false;
                PointerPoint currentPoint = e.GetCurrentPoint(null);
                if (currentPoint.Properties.IsLeftButtonPressed && sender is Control control)
                {
                    object dataContext = control.DataContext;
                    if (IsAssignableLedMappingTarget(dataContext))
                    {
                        this.draggedLedMappingItem = dataContext;
                        this.startLedMappingDragPos = currentPoint.Position;
                        // An item not yet selected is selected at once. An item already selected
                        // is left alone, so pressing one member of a multi-selection keeps the
                        // whole selection for the drag, and its select call waits for the release.
                        this.isLedMappingItemSelected = this.LedMappingPageViewModel?.IsLedMappingItemSelected(dataContext) ?? false;
                        if (!this.isLedMappingItemSelected)
                            this.LedMappingPageViewModel?.SelectLedMappingItem(dataContext);
                    }
                    else
                    {
                        // Non-LED items start a drag right on press, with no threshold; the
                        // DataObject key tells drop targets what kind of item is carried.
                        DataObject draggedItem = new DataObject();
                        DragDropEffects dragDropEffects = DragDropEffects.Move;
                        switch (dataContext)
                        {
                            // Banks and programs are dragged only when their validation function
                            // accepts the current name, and dragging also makes them the parent's
                            // selected entry; if the guard fails, matching goes on to the later
                            // cases.
                            case BankViewModel bank when bank.ValidationFunc != null && bank.ValidationFunc(bank.Name):
                                draggedItem.Set("Bank", bank);
                                IBanksProgramsViewModel banksPrograms = bank.Parent;
                                if (banksPrograms != null && !bank.Equals((object)banksPrograms.SelectedBank))
                                {
                                    banksPrograms.SelectedBank = bank;
                                }
                                break;
                            case ProgramViewModel program when program.ValidationFunc != null && program.ValidationFunc(program.Name):
                                draggedItem.Set("Program", program);
                                IBankViewModel parentBank = program.ParentBank;
                                if (parentBank != null && !program.Equals((object)parentBank.SelectedProgram))
                                {
                                    parentBank.SelectedProgram = program;
                                }
                                break;
                            case IFaderInFixtureViewModel fader:
                                draggedItem.Set("IFaderInFixtureViewModel", fader);
                                break;
                            case IDeviceListItemViewModel deviceListItemViewModel:
                                draggedItem.Set(ConstStrings.DeviceListItemViewModel, deviceListItemViewModel);
                                break;
                            // Any other non-null DataContext is keyed by its runtime type name and
                            // offered as a link, not a move; a null DataContext starts no drag.
                            default:
                                if (dataContext == null)
                                    return;
                                draggedItem.Set(dataContext.GetType().Name, dataContext);
                                dragDropEffects = DragDropEffects.Link;
                                break;
                        }
                        // Because the handler is async void, exceptions from the awaited drag
                        // would otherwise reach the UI dispatcher; the catch logs them instead.
                        await DragDrop.DoDragDrop(e, draggedItem, dragDropEffects);
                    }
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error in ListItemDragBehavior.OnPointerPressed");
            }
        }

        private async void OnLedMappingPointerMoved(object sender, PointerEventArgs e)
        {
            try
            {
                if (this.draggedLedMappingItem != null)
                {
                    PointerPoint currentPoint = e.GetCurrentPoint(null);
                    if (currentPoint.Properties.IsLeftButtonPressed)
                    {
                        // The threshold is 6 times the render scaling. At scaling 1.5 it is 9, so
                        // a move from (10, 10) to (16, 16), about 8.5 away, does not yet start a
                        // drag.
                        double threshold = (this.AssociatedObject?.GetVisualRoot() is TopLevel visualRoot ? visualRoot.RenderScaling : 1.0) * LedMappingDragThresholdDeviceIndependent;
                        if (GetDistance(this.startLedMappingDragPos, currentPoint.Position) >= threshold)
                        {
                            this.ledMappingDragStarted = true;
                            this.LedMappingPageViewModel?.HandleLedMappingDragStart(this.draggedLedMappingItem);
                            object dragSource = this.draggedLedMappingItem;
                            // Clearing the pending item before the await stops further move events
                            // during the drag from starting a second one, and makes the release
                            // skip the re-select.
                            this.draggedLedMappingItem = null;
                            DataObject draggedItem = new DataObject();
                            // A selected group or selected card drags every selected group's or
                            // card's fixture IDs from the page view model. An unselected group
                            // drags its own fixtures, an unselected card its single fixture ID,
                            // and anything else an empty array.
                            Guid[] fixtureIds = dragSource is IFixtureLogicalGroupWithPoints { Group: { IsSelected: true } }
                                ? this.LedMappingPageViewModel?.GetSelectedGroupFixtureIds() ?? Array.Empty<Guid>()
                                : dragSource is IFixtureLogicalGroupWithPoints groupWithPoints
                                    ? groupWithPoints.Group.Fixtures.ToArray()
                                    : dragSource is LedFixtureCard { Presenter.IsSelected: true }
                                        ? this.LedMappingPageViewModel?.GetSelectedFixtureCardIds() ?? Array.Empty<Guid>()
                                        : dragSource is LedFixtureCard card
                                            ? [card.Presenter.FixtureId]
                                            : [];
                            draggedItem.Set("com.dormerel.ralbenor.led-drag-fixture-ids", fixtureIds);
                            // Any drop effect other than None counts as completed.
                            // HandleLedMappingDragComplete runs either way, pairing with the
                            // earlier HandleLedMappingDragStart.
                            bool moveCompleted = await DragDrop.DoDragDrop(e, draggedItem, DragDropEffects.Copy) != DragDropEffects.None;
                            this.LedMappingPageViewModel?.HandleLedMappingDragComplete(dragSource, moveCompleted);
                            dragSource = null;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SerilogLogger.Instance.LogException(ex);
            }
        }

        private void OnLedMappingPointerReleased(object sender, PointerReleasedEventArgs e)
        {
            // A press on an already-selected item that ended without a drag gets its deferred
            // select call here.
            if (this.draggedLedMappingItem != null && !this.ledMappingDragStarted && this.isLedMappingItemSelected)
                this.LedMappingPageViewModel?.SelectLedMappingItem(this.draggedLedMappingItem);
            this.draggedLedMappingItem = null;
            this.ledMappingDragStarted = false;
            this.isLedMappingItemSelected = false;
        }

        bool ISelectableItem.IsSelectable =>
            LedMappingPageViewModel != null &&
            IsAssignableLedMappingTarget(this.AssociatedObject?.DataContext);

        bool ISelectableItem.IsSelected
        {
            get
            {
                object dataContext = this.AssociatedObject?.DataContext;
                return dataContext is not null &&
                       (LedMappingPageViewModel?.IsLedMappingItemSelected(dataContext) ?? false);
            }
        }

        void ISelectableItem.Select()
        {
            object dataContext = this.AssociatedObject?.DataContext;
            if (dataContext is null || !IsAssignableLedMappingTarget(dataContext))
                return;

            LedMappingPageViewModel?.SelectLedMappingItem(dataContext);
        }

        /// <summary>
        /// The single test for LED mapping targets, shared by the press handler and the
        /// ISelectableItem members.
        /// </summary>
        private static bool IsAssignableLedMappingTarget(object dataContext) =>
            dataContext is IFixtureLogicalGroupWithPoints or LedFixtureCard;

        private static double GetDistance(Point point1, Point point2)
        {
            double dx = point2.X - point1.X;
            double dy = point2.Y - point1.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
