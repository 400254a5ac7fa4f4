/*
 * Turns left-button pointer input on DMX address cells into fixture selection and drag-and-drop. A
 * press resolves the cell's DmxAddressMappingViewModel and then does one of three things: it
 * clears the selection for an empty address, defers a plain press on an already-selected address
 * until release, or applies the selection at once through ApplyPressSelection. Moving past a
 * scaled distance starts a Move drag that carries the mapping view model. Release runs any
 * deferred click if no drag happened, clears preview and error flags on the parent's mappings, and
 * resets the per-gesture fields. The range anchor is static, so every instance of this behavior
 * shares it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactivity;
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Models.Selection;
using RALBENOR.ViewModels.Show;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RALBENOR.Behaviors
{
    /// <summary>
    /// Behavior that enables selection and drag and drop from DMX address mapping cells
    /// when the cell contains a fixture binding.
    /// </summary>
    public class DmxAddressDragBehavior : Behavior<Avalonia.RalbenorAddress>
    {
        /// <summary>
        /// When this stays null, ApplyPressSelection skips group selection and selects only the
        /// pressed address's fixture.
        /// </summary>
        public static readonly StyledProperty<RALBENOR.Data.Models.Selection.ISelectionManager?> SelectionManagerProperty = AvaloniaProperty.Register<DmxAddressDragBehavior, RALBENOR.Data.Models.Selection.ISelectionManager?>(nameof(SelectionManager));

        /// <summary>
        /// Attached selection manager used to apply group selection behaviors.
        /// </summary>
        public RALBENOR.Data.Models.Selection.ISelectionManager? SelectionManager
        {
            get => GetValue(SelectionManagerProperty);
            set => SetValue(SelectionManagerProperty, value);
        }

        /// <summary>
        /// Control that took the last left press. Null means no gesture is in progress, and
        /// PointerMoved then does nothing. It is paired with _pointerPressed, which DoDragDrop
        /// needs as the triggering event.
        /// </summary>
        private Control? _managedControl;
        private PointerPressedEventArgs? _pointerPressed;

        /// <summary>
        /// Taken with GetCurrentPoint(null), as PointerMoved does, so the two positions are
        /// measured against the same reference when they are subtracted.
        /// </summary>
        private Point _startPoint;
        // True once a drag actually began; prevents deferred click-state from triggering
        private bool _didDrag;
        /// <summary>
        /// Multiplied by the top level's RenderScaling before use. For example, a scaling of 1.5
        /// gives an effective distance of 9.0.
        /// </summary>
        private const double DragThreshold = 6.0;

        // Range-selection anchor (static so it persists across selection context changes)
        private static RALBENOR.ViewModels.Show.DmxAddressMappingViewModel? _addressAnchor;

        // Deferred click state: stores a mapped VM that was already selected but got a plain-click
        // press. Selection replacement is postponed to PointerReleased so dragging a
        // multi-selection does not collapse it.
        private RALBENOR.ViewModels.Show.DmxAddressMappingViewModel? _pendingClickMapping;

        /// <summary>
        /// If there is no associated object, no handlers are hooked and the behavior stays inert.
        /// </summary>
        protected override void OnAttached()
        {
            base.OnAttached();

            if (this.AssociatedObject is null)
            {
                return;
            }

            this.AssociatedObject.PointerPressed += this.AssociatedObject_PointerPressed;
            this.AssociatedObject.PointerMoved += this.AssociatedObject_PointerMoved;
            this.AssociatedObject.PointerReleased += this.AssociatedObject_PointerReleased;
        }

        /// <summary>
        /// Removes the same three handlers that OnAttached added, so the control no longer calls
        /// into a detached behavior.
        /// </summary>
        protected override void OnDetaching()
        {
            if (this.AssociatedObject is not null)
            {
                this.AssociatedObject.PointerPressed -= this.AssociatedObject_PointerPressed;
                this.AssociatedObject.PointerMoved -= this.AssociatedObject_PointerMoved;
                this.AssociatedObject.PointerReleased -= this.AssociatedObject_PointerReleased;
            }

            base.OnDetaching();
        }

        private void AssociatedObject_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            var point = e.GetCurrentPoint(null);
            // Only a left press starts a gesture. Other buttons leave the previous gesture's
            // fields as they were.
            if (!point.Properties.IsLeftButtonPressed)
            {
                return;
            }

            Control? control = sender as Control;
            if (control is null)
            {
                return;
            }

            // Drag tracking is armed before the view model is checked, so even a cell without a
            // mapping can start a drag attempt. In that case GetDragDataObject returns null and no
            // drag happens.
            this._managedControl = control;
            this._pointerPressed = e;
            this._startPoint = point.Position;
            this._didDrag = false;
            this._pendingClickMapping = null;

            // Resolve the DmxAddressMappingViewModel from the item container's DataContext
            var mappingVm = control.DataContext as DmxAddressMappingViewModel;
            if (mappingVm is null)
            {
                return;
            }

            var parent = mappingVm.Parent as RALBENOR.ViewModels.IFixturesViewModel;
            if (parent is null)
            {
                return;
            }

            // Empty address: clear selection unless modifiers are held
            if (!mappingVm.MappedFixtureId.HasValue)
            {
                // With a modifier held, a press on an empty address changes nothing, but the event
                // is still marked handled.
                if (e.KeyModifiers == KeyModifiers.None)
                {
                    parent.ClearFixtureSelection();
                }
                e.Handled = true;
                return;
            }

            // Press on an already-selected fixture address with no modifiers:
            // defer replacement until release so drags keep the multi-selection.
            if (mappingVm.IsSelected && e.KeyModifiers == KeyModifiers.None)
            {
                // A plain press on a selected address stores the mapping and returns.
                // PointerReleased applies it only if no drag began, so dragging keeps a
                // multi-selection whole.
                this._pendingClickMapping = mappingVm;
                e.Handled = true;
                return;
            }

            this.ApplyPressSelection(mappingVm, e.KeyModifiers);
            e.Handled = true;
        }

        private void ApplyPressSelection(DmxAddressMappingViewModel mappingVm, KeyModifiers mods)
        {
            var parent = mappingVm.Parent as RALBENOR.ViewModels.IFixturesViewModel;
            if (parent is null)
            {
                return;
            }

            // Translate Avalonia modifiers into the platform-agnostic KeyboardModifiers flags.
            var keyboardModifiers = default(KeyboardModifiers);
            // Control and Meta both map to Command, so either key gives the same selection
            // behavior.
            if (mods.HasFlag(KeyModifiers.Control))
            {
                keyboardModifiers |= KeyboardModifiers.Command;
            }
            if (mods.HasFlag(KeyModifiers.Shift))
            {
                keyboardModifiers |= KeyboardModifiers.Shift;
            }
            if (mods.HasFlag(KeyModifiers.Alt))
            {
                keyboardModifiers |= KeyboardModifiers.Alt;
            }
            if (mods.HasFlag(KeyModifiers.Meta))
            {
                keyboardModifiers |= KeyboardModifiers.Command;
            }

            // Range selection: Shift-select address range between anchor and this address.
            if (keyboardModifiers.HasFlag(KeyboardModifiers.Shift) && _addressAnchor != null)
            {
                // Addresses are human-readable numbers. Each one is converted to a Mappings
                // offset, and offsets outside the list are skipped. For example, an anchor at 10
                // and a press at 4 scan 4 through 10 in ascending order.
                int fromHr = _addressAnchor.Address;
                int toHr = mappingVm.Address;
                int loHr = Math.Min(fromHr, toHr);
                int hiHr = Math.Max(fromHr, toHr);

                // A fixture that spans several addresses in the range appears once, because the
                // HashSet drops duplicate ids.
                var rangeIds = new System.Collections.Generic.HashSet<System.Guid>();
                for (int hr = loHr; hr <= hiHr; hr++)
                {
                    // Convert human-readable address back to zero-based mapping offset
                    int offset = RALBENOR.Data.MidiUtils.ConvertHumanReadableIndexToOffset(hr);
                    if (offset >= 0 && offset < parent.Mappings.Count)
                    {
                        var fixtureId = parent.Mappings[offset].MappedFixtureId;
                        if (fixtureId.HasValue)
                        {
                            rangeIds.Add(fixtureId.Value);
                        }
                    }
                }

                // If no address in the range holds a fixture, nothing is selected and the anchor
                // stays where it was.
                if (rangeIds.Count > 0)
                {
                    parent.ApplyFixtureSelection(rangeIds.ToList(), true);
                    return;
                }
            }
            else
            {
                // Delegate to the parent fixture group selection logic
                var selectionManager = this.SelectionManager;
                if (selectionManager is not null)
                {
                    if (mappingVm.MappedFixtureId.HasValue)
                    {
                        object targetIdentifier = mappingVm.MappedFixtureId.Value;
                        // The current selection is passed to the manager as fixture ids boxed to
                        // object, matching the boxed Guid target.
                        IEnumerable<object> currentSelection = parent.SelectedFixtures.Select(f => f.FixtureId).Cast<object>();

                        var selectionResult = selectionManager.HandleGroupSelection(
                            targetIdentifier,
                            currentSelection,
                            keyboardModifiers);

                        // An empty result clears the selection, rather than passing an empty list
                        // to ApplyFixtureSelection.
                        var desiredIdSet = selectionResult.ToHashSet();
                        if (desiredIdSet.Count == 0)
                        {
                            parent.ClearFixtureSelection();
                        }
                        else
                        {
                            // Entries in the manager's result that are not Guids are dropped here.
                            List<System.Guid> desiredIds = desiredIdSet.OfType<System.Guid>().ToList();
                            parent.ApplyFixtureSelection(desiredIds, false);
                        }
                    }
                }
                else
                {
                    // Fallback: select only this mapping when no selection manager is wired
                    if (mappingVm.MappedFixtureId.HasValue)
                    {
                        parent.ApplyFixtureSelection(new List<System.Guid> { mappingVm.MappedFixtureId.Value }, false);
                    }
                }
                // Update anchor after any non-range selection.
                _addressAnchor = mappingVm;
            }
        }

        private async void AssociatedObject_PointerMoved(object? sender, PointerEventArgs e)
        {
            // Once _didDrag is set, later moves in the same press are ignored, so each press
            // starts at most one drag.
            if (this._managedControl is null || this._pointerPressed is null || this._didDrag)
            {
                return;
            }

            var currentPoint = e.GetCurrentPoint(null);
            // The left button is no longer down but no release arrived here, so the gesture is
            // abandoned.
            if (!currentPoint.Properties.IsLeftButtonPressed)
            {
                this.ResetState();
                return;
            }

            double scale = this.AssociatedObject?.GetVisualRoot() is TopLevel tl ? tl.RenderScaling : 1.0;
            double threshold = DragThreshold * scale;
            var diff = currentPoint.Position - this._startPoint;
            // This is the straight-line distance. For example, a move of (4, 5) gives √41 ≈ 6.4,
            // which reaches the threshold of 6.0 at scaling 1.0.
            if (Math.Sqrt(diff.X * diff.X + diff.Y * diff.Y) < threshold)
            {
                return;
            }

            // Set before the await, so moves that arrive while the drag runs return early at the
            // guard above.
            this._didDrag = true;

            try
            {
                var dataObject = GetDragDataObject(this._managedControl);
                if (dataObject is null)
                {
                    return;
                }

                // ConfigureAwait(false) means the finally block's ResetState is not required to
                // resume on the captured context.
                await DragDrop.DoDragDrop(this._pointerPressed, dataObject, DragDropEffects.Move).ConfigureAwait(false);
            }
            catch (System.Exception ex)
            {
                SerilogLogger.Instance.LogException(ex);
            }
            finally
            {
                // Runs whether the drag completed, threw, or never started because the data object
                // was null.
                this.ResetState();
            }
        }

        private void AssociatedObject_PointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            // Deferred click: finalize deselect/select here so drags leave selection intact.
            if (!this._didDrag && this._pendingClickMapping is not null)
            {
                // The deferred plain click goes through the normal press path with no modifiers,
                // and the address becomes the new anchor.
                this.ApplyPressSelection(this._pendingClickMapping, KeyModifiers.None);
            }

            // Clear preview and error highlighting on all mappings.
            var parentMappingVm = this._managedControl?.DataContext as DmxAddressMappingViewModel;
            if (parentMappingVm is not null)
            {
                var parent = parentMappingVm.Parent as RALBENOR.ViewModels.IFixturesViewModel;
                if (parent is not null)
                {
                    foreach (var child in parent.Mappings)
                    {
                        child.IsPreview = false;
                        child.HasError = false;
                    }
                }
            }

            this.ResetState();
        }

        /// <summary>
        /// Needs the mapped fixture to be a FixturePresenter and returns null otherwise. It raises
        /// OnGetInformation with the fixture's name, fader mapping names and id before packaging.
        /// Any exception is logged and yields null.
        /// </summary>
        private static DataObject? GetDragDataObject(Control managed)
        {
            try
            {
                var mappingVm = managed.DataContext as DmxAddressMappingViewModel;
                if (mappingVm is null)
                {
                    return null;
                }

                var sourceFixture = mappingVm.MappedFixture as FixturePresenter;
                if (sourceFixture is null)
                {
                    return null;
                }

                var args = new FixtureInformationEventArgs(
                    sourceFixture.FixtureName,
                    sourceFixture.DisplayFaders.Select(f => f.MappingName).ToArray(),
                    sourceFixture.FixtureId,
                    true);

                mappingVm.OnGetInformation(args);

                var obj = new DataObject();
                // The payload is the mapping view model itself under the "Mapping" key, and drop
                // targets read it from that key.
                obj.Set("Mapping", mappingVm);
                return obj;
            }
            catch (System.Exception ex)
            {
                SerilogLogger.Instance.LogException(ex);
            }

            return null;
        }

        /// <summary>
        /// Clears only the per-gesture fields. _startPoint is overwritten by the next press, and
        /// the static anchor stays in place.
        /// </summary>
        private void ResetState()
        {
            this._managedControl = null;
            this._pointerPressed = null;
            this._didDrag = false;
            this._pendingClickMapping = null;
        }
    }
}
