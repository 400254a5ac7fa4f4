/*
 * Handles dragging onto a grid of DMX address mappings: while the drag hovers it marks cells as
 * preview or error, and on drop it either creates a fixture at the target address or moves
 * fixtures to new addresses. Each drag event is routed by its payload key: a "Node" is looked up
 * in the fixture cache by id, a "Fixture" is resolved to a cached or enriched presenter, and a
 * "Mapping" is an existing mapping being moved. The fields carry state from one event to the next:
 * the last address handled, the grab offset, and any selection captured when a drag starts. The
 * view model comes from DataContext changes, and most methods return early until it is set.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Xaml.Interactivity;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.ViewModels.Show;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Show;
using RALBENOR.Utils;
using System;
using RALBENOR.Avalonia.Utils;
using Microsoft.Extensions.DependencyInjection;
using SelectionMode = RALBENOR.Data.ViewModels.Show.SelectionMode;

namespace RALBENOR.Behaviors;

public class UniverseGridItemsControlDragDropBehavior : Behavior<Control>
{
    /// <summary>
    /// Mappings captured when a fixture drag starts with selection enabled. IsIntersectMappings
    /// compares them by position with the target range, and HandleMappingDrop copies them into the
    /// target cells in order.
    /// </summary>
    private readonly List<DmxAddressMappingViewModel> _selectedMappings;
    private FixturePresenter _selectedPresenter;
    private IFixturesViewModel _viewModel;
    private readonly IAssistant _assistant;

    /// <summary>
    /// Last hovered address that was handled. -1 means none yet, so the next DragOver always runs.
    /// </summary>
    private int _previousAddress;
    /// <summary>
    /// Number of cells between the hovered address and the start of the grabbed fixture. GetOffsets
    /// subtracts it so the fixture stays anchored at the cell it was grabbed by.
    /// </summary>
    private int _dragHoverPixelOffset;
    /// <summary>
    /// Address at which a selection drag began; dropping back onto it cancels the drop. It starts
    /// at -1, but ResetSelectedMappings sets it to 0.
    /// </summary>
    private int _initialMappingIndex;

    public UniverseGridItemsControlDragDropBehavior()
    {
        _selectedMappings = new List<DmxAddressMappingViewModel>();
        _previousAddress = -1;
        _initialMappingIndex = -1;
        // Resolved from the global service provider when the behaviour is built;
        // GetRequiredService throws if the service is not registered.
        _assistant = App.Services.GetRequiredService<IRalbenorAssistant>();
    }

    protected override void OnAttached()
    {
        base.OnAttached();

        if (AssociatedObject == null) return;
        AssociatedObject.DataContextChanged += ObjectDataContextChanged;
        // Direct and Bubble routing let drag events raised on child cells reach this handler,
        // where e.Source gives the cell whose DataContext is the target mapping.
        AssociatedObject.AddHandler(DragDrop.DropEvent, Drop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AssociatedObject.AddHandler(DragDrop.DragOverEvent, DragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    protected override void OnDetaching()
    {
        base.OnDetaching();

        if (AssociatedObject == null) return;
        AssociatedObject.DataContextChanged -= ObjectDataContextChanged;
        AssociatedObject.RemoveHandler(DragDrop.DropEvent, Drop);
        AssociatedObject.RemoveHandler(DragDrop.DragOverEvent, DragOver);
    }

    /// <summary>
    /// Only an IFixturesViewModel context replaces _viewModel. A null or other context keeps the
    /// previous one.
    /// </summary>
    private void ObjectDataContextChanged(object? sender, EventArgs e)
    {
        if (AssociatedObject?.DataContext == null)
            return;

        if (AssociatedObject.DataContext is not IFixturesViewModel viewModel) return;

        _viewModel = viewModel;
    }

    /// <summary>
    /// Marks the event handled and finds the target mapping through the source control's
    /// DataContext. Each payload key is checked on its own, so data carrying several keys triggers
    /// each matching path. Any exception is logged and the drag is refused.
    /// </summary>
    private void DragOver(object? sender, DragEventArgs e)
    {
        try
        {
            e.Handled = true;
            var dataContext = (e.Source as Control)?.DataContext;
            if (dataContext is not DmxAddressMappingViewModel dmxAddressMappingViewModel)
                return;

            if (_previousAddress == dmxAddressMappingViewModel.Address) return; //return if wasn't changed

            // Recorded before the preview is built, so a preview that fails is not retried until
            // the pointer moves to another address.
            _previousAddress = dmxAddressMappingViewModel.Address;
            if (e.Data.Get("Node") is Node node)
            {
                // A cache miss for the node id leaves the grid without a preview.
                var fixturePresenter = FixturesViewModel.GetFixtureFromCache(node.Id);

                if (fixturePresenter != null)
                {
                    HandleMappingDragOver(dmxAddressMappingViewModel, fixturePresenter);
                }
            }

            if (e.Data.Get("Fixture") is FixturePresenter fixture)
            {
                HandleMappingDragOver(dmxAddressMappingViewModel, ResolveCachedFixture(fixture));
            }

            if (e.Data.Get("Mapping") is DmxAddressMappingViewModel mapping)
            {
                HandleMappingDraggingMove(mapping, dmxAddressMappingViewModel, e);
            }
        }
        catch (Exception ex)
        {
            _viewModel?.LogException(ex);
            e.DragEffects = DragDropEffects.None;
        }
    }

    /// <summary>
    /// Uses the same payload dispatch as DragOver but without the same-address check and without
    /// marking the event handled. Failures are only logged.
    /// </summary>
    private void Drop(object? sender, DragEventArgs e)
    {
        try
        {
            var dataContext = (e.Source as Control)?.DataContext;
            if (dataContext is not DmxAddressMappingViewModel dmxAddressMappingViewModel)
                return;

            if (e.Data.Get("Node") is Node node)
            {
                var fixturePresenter = FixturesViewModel.GetFixtureFromCache(node.Id);

                if (fixturePresenter != null)
                {
                    HandleMappingDrop(dmxAddressMappingViewModel, fixturePresenter, e);
                }
            }

            if (e.Data.Get("Fixture") is FixturePresenter fixture)
            {
                HandleMappingDrop(dmxAddressMappingViewModel, ResolveCachedFixture(fixture), e);
            }

            if (e.Data.Get("Mapping") is DmxAddressMappingViewModel mapping)
            {
                HandleMappingDraggingDrop(mapping, dmxAddressMappingViewModel, e);
            }
        }
        catch (Exception ex)
        {
            _viewModel?.LogException(ex);
        }
    }

    /// <summary>
    /// Moves every selected fixture by the address difference between the dragged and dropped
    /// mapping. Remapping happens only when the location is valid and no moved fixture lands on
    /// busy cells; otherwise the drop is refused. Afterwards, mappings returned by RemapFixture
    /// that no moved fixture now owns are cleared, so the cells they vacated become free.
    /// </summary>
    private void HandleMappingDraggingDrop(
        DmxAddressMappingViewModel mapping,
        DmxAddressMappingViewModel dropMapping,
        DragEventArgs e)
    {
        _selectedPresenter = mapping.MappedFixture as FixturePresenter;

        var vm = _viewModel;
        if (vm == null) return;

        //stop the preview of the dragging
        vm.ResetMappingsPreview();

        // IsValidDraggingLocation resets the preview again and reads the view model's current
        // selection.
        var valid = IsValidDraggingLocation(mapping, dropMapping, out var mappingsOffsets, out var busyMappingsOffsets);
        var mappingsPresenters = new List<DmxAddressMappingViewModel>();
        var currentPresenters = new List<DmxAddressMappingViewModel>();
        //if some of the mappings consist trying to use the already taken mapping, dont let the mapping take place
        if (valid && busyMappingsOffsets.Any() != true)
        {
            try
            {
                foreach (var pair in mappingsOffsets)
                {
                    var selectedPresenter = pair.Value;
                    var res = vm.RemapFixture(pair.Key, selectedPresenter);
                    mappingsPresenters.AddRange(res);
                    currentPresenters.AddRange(selectedPresenter.Mappings.ToArray());
                }
            }
            catch (Exception exception)
            {
                vm.LogException(exception);
                e.DragEffects = DragDropEffects.None;
            }
        }
        else
        {
            e.DragEffects = DragDropEffects.None;
        }

        // When no remap ran, both lists are empty and nothing is cleared.
        foreach (var mappingsPresenter in mappingsPresenters)
        {
            if (!currentPresenters.Contains(mappingsPresenter))
                mappingsPresenter.Clear();
        }
    }

    /// <summary>
    /// Marks one cell per display fader starting at startIndex. If any index falls outside the
    /// mappings, every cell is marked as an error and marking stops. Example: 512 mappings,
    /// startIndex 510 and 4 faders mark 510 and 511, then 512 is out of range and the whole grid
    /// turns to error.
    /// </summary>
    private void PreviewIndexesWithPlaceDragging(int startIndex, FixturePresenter fixture, bool isHasErrors)
    {
        var vm = _viewModel;
        if (vm == null) return;

        var count = fixture.DisplayFaders.Count;
        var maximumIndex = startIndex + count;
        for (var i = startIndex; i < maximumIndex; ++i)
        {
            if (i >= 0 && i < vm.MappingsCount)
            {
                if (isHasErrors)
                    SetErrorPreview(i, isPreview: true);
                else
                    SetPreview(i, isPreview: true);
            }
            else //mark all as error
            {
                for (var b = 0; b < vm.MappingsCount; ++b)
                {
                    SetErrorPreview(b, isPreview: true);
                }

                break;
            }
        }
    }

    /// <summary>
    /// Previews a move of the selected fixtures. Placements on free cells show as preview and
    /// placements on busy cells show as error; any busy placement or an invalid location refuses
    /// the drag.
    /// </summary>
    private void HandleMappingDraggingMove(
        DmxAddressMappingViewModel mapping,
        DmxAddressMappingViewModel dragMapping,
        DragEventArgs e)
    {
        var sel = mapping.MappedFixture as FixturePresenter;
        _selectedPresenter = sel;

        var vm = _viewModel;
        if (vm == null) return;

        vm.ResetMappingsPreview();

        if (IsValidDraggingLocation(mapping, dragMapping, out var mappingsOffsets, out var errorMappings))
        {
            foreach (var pair in mappingsOffsets)
            {
                PreviewIndexesWithPlaceDragging(pair.Key, pair.Value, false);
            }

            foreach (var pair in errorMappings)
            {
                PreviewIndexesWithPlaceDragging(pair.Key, pair.Value, true);
                e.DragEffects = DragDropEffects.None;
            }
        }
        else
        {
            e.DragEffects = DragDropEffects.None;
        }
    }

    /// <summary>
    /// Shifts the first mapping address of each selected presenter by dropMapping.Address minus
    /// mapping.Address and converts the result to an offset. The out dictionaries are keyed by that
    /// target offset and split into free and busy placements using CheckMappingsBusy. Returns false
    /// as soon as one target offset is negative, leaving the dictionaries partly filled. Otherwise
    /// it returns true, including when there is no view model.
    /// </summary>
    private bool IsValidDraggingLocation(DmxAddressMappingViewModel mapping,
        DmxAddressMappingViewModel dropMapping,
        out IDictionary<int, FixturePresenter> mappingsOffsets,
        out IDictionary<int, FixturePresenter> errorMappings)
    {
        mappingsOffsets = new Dictionary<int, FixturePresenter>();
        errorMappings = new Dictionary<int, FixturePresenter>();
        const bool valid = true;
        var vm = _viewModel;
        if (vm == null)
            return valid;

        // The presenters come from the view model's own selection, not from _selectedMappings.
        vm.GetFreeSpaceOffsetForSelectedMappings(out var selectedPresenters, out var maximumOffset, out _);
        vm.ResetMappingsPreview();

        var selectedDiffAddress = dropMapping.Address - mapping.Address;

        foreach (var selectedPresenter in selectedPresenters)
        {
            var newMappingAddress =
                MidiUtils.ConvertHumanReadableIndexToOffset(selectedPresenter.Mappings.First().Address + selectedDiffAddress);
            if (newMappingAddress < 0)
            {
                return false;
            }

            var quantFaders = selectedPresenter.DisplayFaders.Count;
            var isBusy = vm.CheckMappingsBusy(newMappingAddress, quantFaders, selectedPresenters);
            if (isBusy)
            {
                errorMappings.Add(newMappingAddress, selectedPresenter);
            }
            else
            {
                mappingsOffsets.Add(newMappingAddress, selectedPresenter);
            }
        }

        return valid;
    }

    /// <summary>
    /// When selection is requested and none exists, this captures the dragged fixture: its grab
    /// offset, its starting drop address and its current cells. It then clears the old preview and
    /// colours the computed range as an error if it intersects busy cells, or as a preview if not.
    /// The inner catch logs preview failures; the outer one logs failures while capturing the
    /// selection.
    /// </summary>
    private void HandleMappingDragOver(DmxAddressMappingViewModel dropMapping, FixturePresenter fixture, bool isSelectMapping = false)
    {
        try
        {
            var vm = _viewModel;
            if (fixture == null || vm == null)
            {
                return;
            }

            if (isSelectMapping && _selectedPresenter == null)
            {
                _selectedMappings.Clear();
                var startAddress = fixture.DmxAddress?.Start ?? 0;
                var mouseIndexDiff = dropMapping.Address - startAddress;
                _dragHoverPixelOffset = mouseIndexDiff;
                _initialMappingIndex = dropMapping.Address;
                var startIndex = fixture.DmxAddress?.End ?? 0;
                // Runs from index Start-1 up to index End-1, which covers addresses Start through
                // End on the zero-based list. Example: Start 10 and End 13 capture indices 9
                // through 12, four mappings.
                for (var i = startAddress - 1; i < startIndex; ++i)
                {
                    var mapping = vm.Mappings[i];
                    _selectedMappings.Add(mapping);
                }

                _selectedPresenter = fixture;
            }

            //clear old preview
            vm.ResetMappingsPreview();
            try
            {
                int startIndex, endIndex;
                GetOffsets(dropMapping, fixture, out startIndex, out endIndex);

                var busy = IsIntersectMappings(startIndex, endIndex);
                if (busy)
                {
                    SetErrorPreviewOffset(startIndex, endIndex, isPreview: true);
                }
                else
                {
                    SetPreviewOffset(startIndex, endIndex, isPreview: true);
                }

                // Set again so a later DragOver at this address is skipped.
                _previousAddress = dropMapping.Address;
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug($"[ERROR] Unable to create preview for mapping: {ex}");
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug($"[ERROR] Unable to create preview for mapping: {ex}");
        }
    }

    /// <summary>
    /// Clears all preview and error flags, then cancels if the drop is on the starting address or
    /// the range is busy. When a captured selection is being moved, its mapping data is copied into
    /// the target cells, the fixture's address is updated and everything is saved. Otherwise a new
    /// fixture is created from a copy of the dragged record at the drop address.
    /// </summary>
    private void HandleMappingDrop(DmxAddressMappingViewModel dropMapping, FixturePresenter fixture,
        DragEventArgs e, bool isMapping = false)
    {
        try
        {
            var vm = _viewModel;
            if (fixture == null || dropMapping == null || vm == null)
            {
                return;
            }

            GetOffsets(dropMapping, fixture, out var startIndex, out var endIndex);

            var busy = IsIntersectMappings(startIndex, endIndex);

            //reset colors
            foreach (var m in vm.Mappings)
            {
                m.IsPreview = false;
                m.HasError = false;
            }

            if (dropMapping.Address == _initialMappingIndex || busy)
            {
                e.DragEffects = DragDropEffects.None;
                ResetSelectedMappings(isMapping);
                return;
            }

            var selectedFixture = _selectedPresenter;
            if (isMapping && selectedFixture != null)
            {
                var index = 0;
                DmxAddressMappingViewModel? firstMapping = null;
                for (var i = startIndex; i < endIndex && index < _selectedMappings.Count; ++i)
                {
                    var selectedMapping = _selectedMappings[index];
                    firstMapping = vm.Mappings[i];
                    // Read before Clear and written back afterwards so the vacated cell keeps its
                    // own address.
                    var address = _selectedMappings[index].Address;
                    firstMapping.Id = selectedMapping.Id;
                    firstMapping.FriendlyName = selectedMapping.FriendlyName;
                    firstMapping.Brush = selectedMapping.Brush;
                    firstMapping.MappedFixture = selectedMapping.MappedFixture;

                    selectedMapping.Clear();
                    selectedMapping.Address = address;
                    index++;
                    // Selects each moved cell in turn; firstMapping is the last cell written and
                    // is selected again after saving.
                    firstMapping.OnSelectEvent(new FixtureSelectionEventArgs(SelectionMode.Single));

                }

                selectedFixture.DmxAddress = new DmxAddress() { Start = startIndex + 1, End = endIndex };
                CommandExecutor.ExecuteReactiveCommandWithDefaultUnit(vm.SaveBanksAndFixturesCommand);

                var selectionMode = SelectionMode.Single;
                firstMapping?.OnSelectEvent(new FixtureSelectionEventArgs(selectionMode));
            }
            else
            {
                // The new fixture gets a random colour from the shared colour source.
                var brush = ConstColors.Instance.GetRandomColor();
                // The copied record gets a new Id so the new fixture does not share its identity
                // with the record it was dragged from.
                var recordCopy = fixture.Record with { Id = Guid.NewGuid() };
                vm.CreateFinalFixtureAndReinitializeFaders(recordCopy, dropMapping.Address, brush);
                // Cleared so the next drag-over is not skipped as a repeat of this address.
                _previousAddress = -1;
            }

            ResetSelectedMappings(isMapping);
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug($"[ERROR] Unable to create mapping: {ex}");
        }
    }

    /// <summary>
    /// Computes a zero-based inclusive range covering one cell per display fader, shifted back by
    /// the grab offset. Example: address 20, offset 2 and 4 faders give start 17 and end 20.
    /// </summary>
    private void GetOffsets(DmxAddressMappingViewModel dropMapping, FixturePresenter fixture, out int startIndex,
        out int endIndex)
    {
        var count = fixture.DisplayFaders.Count;
        var mapMappingIndex = dropMapping.Address - 1;
        startIndex = mapMappingIndex - _dragHoverPixelOffset;
        endIndex = startIndex + count - 1;
    }

    /// <summary>
    /// Returns true when the range spans two universe numbers, ends past index 16384, or hits a
    /// used cell that conflicts. A used cell conflicts when no selection has been captured, or when
    /// its fixture's InstanceId differs from that of the captured mapping at the same relative
    /// position. This lets a fixture overlap its own cells while moving. Returns false when there
    /// is no view model.
    /// </summary>
    private bool IsIntersectMappings(int startIndex, int endIndex)
    {
        var dmxIndex = 0;
        var vm = _viewModel;
        var selectedMappings = _selectedMappings;
        if (vm != null)
        {
            var universeStart = MidiUtils.ConvertOffsetToHumanReadableIndex(startIndex);
            var universeIndexStart = _assistant.GetUniverseNumber(universeStart);
            var universeEnd = MidiUtils.ConvertOffsetToHumanReadableIndex(endIndex);
            var universeIndexEnd = _assistant.GetUniverseNumber(universeEnd);
            if (universeIndexStart != universeIndexEnd || endIndex > 16384)
            {
                return true; // borders of universe
            }
            for (var i = startIndex; i <= endIndex; ++i)
            {
                if (vm.Mappings[i].IsUsing)
                {
                    if (_selectedMappings.Count == 0)
                    {
                        return true; // busy
                    }

                    if (vm.Mappings[i].MappedFixture != null)
                    {
                        Guid? valueA = (vm.Mappings[i]?.MappedFixture as FixturePresenter)?.InstanceId;
                        Guid? valueB = (selectedMappings[dmxIndex]?.MappedFixture as FixturePresenter)?.InstanceId;
                        if (valueA != valueB)
                        {
                            return true; //different fixtures // busy
                        }
                    }
                }

                // dmxIndex counts from the start of the range, so it lines up with the order of
                // _selectedMappings.
                dmxIndex++;
            }
        }

        return false;
    }


    /// <summary>
    /// Clamps the range to 0 through 16384; SetPreview also ignores indices beyond the current
    /// number of mappings.
    /// </summary>
    private void SetPreviewOffset(int startIndex, int endIndex, bool isPreview)
    {
        if (startIndex < 0) startIndex = 0;
        if (endIndex > 16384) endIndex = 16384;
        for (var i = startIndex; i <= endIndex; ++i)
        {
            SetPreview(i, isPreview);
        }
    }

    /// <summary>
    /// Uses the same clamping as SetPreviewOffset, but sets the error flag.
    /// </summary>
    private void SetErrorPreviewOffset(int startIndex, int endIndex, bool isPreview)
    {
        if (startIndex < 0) startIndex = 0;
        if (endIndex > 16384) endIndex = 16384;
        for (var i = startIndex; i <= endIndex; ++i)
        {
            SetErrorPreview(i, isPreview);
        }
    }

    /// <summary>
    /// Indices outside the mappings, or a missing view model, are silently ignored.
    /// </summary>
    private void SetPreview(int index, bool isPreview)
    {
        var vm = _viewModel;
        if (vm == null) return;
        if (index < 0 || index >= vm.MappingsCount) return;
        vm.Mappings[index].IsPreview = isPreview;
    }

    private void SetErrorPreview(int index, bool isPreview)
    {
        var vm = _viewModel;
        if (vm == null) return;
        if (index < 0 || index >= vm.MappingsCount) return;
        vm.Mappings[index].HasError = isPreview;
    }

    /// <summary>
    /// The captured selection is dropped only after a move of captured mappings. The hover state is
    /// always reset, so the next drag starts fresh.
    /// </summary>
    private void ResetSelectedMappings(bool isMapping)
    {
        if (isMapping)
        {
            _selectedMappings.Clear();
            _selectedPresenter = null;
        }

        _initialMappingIndex = 0;
        _previousAddress = -1;
        _dragHoverPixelOffset = 0;
    }

    /// <summary>
    /// Prefers a cached presenter with the same DatabaseId and Mode, then an enriched presenter
    /// from a concrete FixturesViewModel, and falls back to the fixture as given.
    /// </summary>
    private FixturePresenter ResolveCachedFixture(FixturePresenter fixture)
    {
        var presenter = FixturesViewModel.FindCachedPresenterByIdentity(fixture.DatabaseId, fixture.Mode);
        if (presenter != null)
        {
            return presenter;
        }

        if (_viewModel is FixturesViewModel fixtureViewModel)
        {
            var enrichedPresenter = fixtureViewModel.ResolveEnrichedPresenter(fixture);
            if (enrichedPresenter != null)
            {
                return enrichedPresenter;
            }
        }

        return fixture;
    }
}
