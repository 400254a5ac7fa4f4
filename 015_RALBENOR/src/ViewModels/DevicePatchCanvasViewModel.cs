using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;

using CommunityToolkit.Diagnostics;

using RALBENOR.Data;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Data.Services;
using RALBENOR.DependencyInjection;
using RALBENOR.Models.Devices;
using RALBENOR.Models.Universe;
using RALBENOR.Mutations;
using RALBENOR.Mutations.DevicePatch;

using ReactiveUI;
using ReactiveUI.SourceGenerators;

using Splat;

namespace RALBENOR.ViewModels;

/// <summary>
/// Device patch canvas: a fixed grid of universe cells, the device spans computed
/// from the current bindings, and patch/move operations dispatched as mutations.
/// </summary>
public sealed partial class DevicePatchCanvasViewModel : RalbenorBaseViewModel
{
    private readonly IDevicePatchStore patchStore;

    // Internal mutable collections
    private readonly ObservableCollection<UniverseCellViewModel> cellsInternal = [];
    private readonly ObservableCollection<DeviceSpanViewModel> spansInternal = [];

    // Read-only wrappers for AXAML binding
    private readonly ReadOnlyObservableCollection<UniverseCellViewModel> cellsReadOnly;
    private readonly ReadOnlyObservableCollection<DeviceSpanViewModel> spansReadOnly;

    public DevicePatchCanvasViewModel(ViewModelServices services,
                                      IDevicePatchStore patchStore)
        : base(services)
    {
        Guard.IsNotNull(patchStore, nameof(patchStore));
        this.patchStore = patchStore;

        // The wrappers are views over the internal collections, so later mutations show up through
        // Cells and DeviceSpans without reassigning them.
        cellsReadOnly = new ReadOnlyObservableCollection<UniverseCellViewModel>(cellsInternal);
        spansReadOnly = new ReadOnlyObservableCollection<DeviceSpanViewModel>(spansInternal);

        // Cells are seeded before the subscriptions, so the first state update finds all 32 cells
        // to update.
        BootstrapCells();

        // Sync selection indices <-> view model refs
        this.WhenAnyValue(x => x.SelectedSpanIndex)
            .Subscribe(SyncSelectedSpan)
            .DisposeWith(Disposables);

        this.WhenAnyValue(x => x.SelectedCellIndex)
            .Subscribe(SyncSelectedCell)
            .DisposeWith(Disposables);

        // Bind to DevicePatchStore state changes
        patchStore.StateChanged
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(OnStateChanged)
            .DisposeWith(Disposables);
    }

    /// <summary>All 32 universe cells — fixed grid foundation.</summary>
    public ReadOnlyObservableCollection<UniverseCellViewModel> Cells => cellsReadOnly;

    /// <summary>All computed device spans across the grid.</summary>
    public ReadOnlyObservableCollection<DeviceSpanViewModel> DeviceSpans => spansReadOnly;

    // ------------------------------------------------------------------
    // Bootstrap
    // ------------------------------------------------------------------

    /// <summary>
    /// Seeds all 32 cells at startup; updated from store snapshot on each state change.
    /// </summary>
    private void BootstrapCells()
    {
        for (int i = 0; i < 32; i++)
        {
            // Cells are keyed by the human-readable universe number, not the zero-based offset;
            // OnStateChanged matches store cells on this number.
            ushort ralbenorNum = Convert.ToUInt16(MidiUtils.ConvertOffsetToHumanReadableIndex(i));
            // Read each iteration from the current snapshot, so the layout uses the column count
            // present at construction; later state changes do not re-flow rows and columns.
            int columns = patchStore.Current.GridColumns;
            var cellVM = new UniverseCellViewModel(Services, ralbenorNum)
            {
                GridColumn = i % columns,
                GridRow = i / columns
            };
            cellsInternal.Add(cellVM);
        }
    }

    private void OnStateChanged(DevicePatchState state)
    {
        // Update cell VMs from endpoint states
        var epMap = new Dictionary<ushort, UniverseCellState>(state.UniverseCells.Count);
        foreach (var ep in state.UniverseCells)
        {
            // The indexer is used rather than Add, so a duplicate universe number keeps the last
            // entry instead of throwing.
            epMap[ep.UniverseNumber] = ep;
        }

        foreach (var cell in cellsInternal)
        {
            if (epMap.TryGetValue(cell.UniverseNumber, out var ep))
            {
                cell.UpdateFromState(ep);
            }
            else
            {
                // No endpoint — clear to idle
                cell.IsUsed = false;
            }
        }

        // Compute device spans
        RecomputeSpans(state);
    }

    private void RecomputeSpans(DevicePatchState state)
    {
        var deviceNameMap = new Dictionary<string, string>(state.Devices.Count);
        var hostnameMap = new Dictionary<string, string>(state.Devices.Count);
        foreach (var d in state.Devices)
        {
            deviceNameMap[d.DeviceId] = d.DisplayName;
            hostnameMap[d.DeviceId] = d.Address;
        }

        var spans = DeviceSpanViewModel.ComputeSpans(
            state.Bindings,
            id => deviceNameMap.TryGetValue(id, out var name) ? name : id,
            id => hostnameMap.TryGetValue(id, out var ip) ? ip : ""
        );

        // Spans are rebuilt wholesale on each state change, so the span instances change.
        // SelectedSpan keeps the old instance until SelectedSpanIndex changes again.
        spansInternal.Clear();
        foreach (var s in spans)
        {
            spansInternal.Add(s);
        }
    }

    // ------------------------------------------------------------------
    // Visibility helpers (pure functions — fully testable)
    // ------------------------------------------------------------------

    /// <summary>
    /// Calculates visible columns given available width, cell size, gap, zoom.
    /// Pure function; no Avalonia dependency.
    /// </summary>
    public static int CalculateVisibleColumns(double availableWidth, double cellBaseSize,
                                                double cellGap, double zoomLevel, int maxColumns)
    {
        double cellOuter = cellBaseSize * zoomLevel + cellGap;
        // A zero or negative cell pitch would divide by zero or go negative, so one column is
        // returned instead.
        if (cellOuter <= 0) return 1;
        // Floor counts only whole cells, and the clamp keeps at least one column even when the
        // width is smaller than one cell. Example: width 500, cell 50 at zoom 1.5 plus gap 5 gives
        // 80 per cell, so 6 columns.
        return System.Math.Clamp((int)System.Math.Floor(availableWidth / cellOuter), 1, maxColumns);
    }

    /// <summary>
    /// Calculates RALBENOR candidate universes for patching.
    /// Returns up to <paramref name="count"/> available RALBENOR universes starting at <paramref name="startUniverse"/>.
    /// </summary>
    public static ushort[] CalculatePatchCandidates(ushort startUniverse, int count, ushort maxUniverse)
    {
        // A start past the last universe yields an empty array, which callers treat as "nothing
        // fits".
        if (startUniverse > maxUniverse) return [];
        // Computed in int so that start = max still counts one slot and ushort arithmetic cannot
        // wrap. Example: start 30, max 32 gives 3 slots, 30..32.
        int available = maxUniverse - startUniverse + 1;
        // A zero or negative count leaves take at or below zero; count is not guarded here.
        int take = System.Math.Min(count, available);
        var result = new ushort[take];
        for (int i = 0; i < take; i++)
        {
            result[i] = Convert.ToUInt16(startUniverse + i);
        }
        return result;
    }

    /// <summary>
    /// Sets a preview ghost for the given device at the given start universe.
    /// </summary>
    public void SetPreview(ushort startUniverse, int count, bool isValid = true)
    {
        // The preview uses the same 32-universe ceiling as patching, so the ghost covers only what
        // a patch would actually bind.
        var candidates = CalculatePatchCandidates(startUniverse, count, 32);
        // If nothing fits, the preview is hidden instead of being drawn off the grid.
        if (candidates.Length == 0)
        {
            PreviewSpan = null;
            return;
        }

        // The preview carries no bindings and a fixed "preview" id. Its end is clipped to the
        // grid, so an oversized drag shows a shortened ghost.
        PreviewSpan = new DeviceSpanViewModel(
            "preview",
            isValid ? "Preview" : "Invalid",
            "",
            candidates[0],
            candidates[^1],
            [])
        {
            IsPreview = true,
            IsValid = isValid
        };
    }

    /// <summary>
    /// Clears the current preview ghost.
    /// </summary>
    public void ClearPreview()
    {
        PreviewSpan = null;
    }

    /// <summary>
    /// Applies sequential patch: each device output universe maps to consecutive RALBENOR universes.
    /// When device has more outputs than available RALBENOR universes, excess is ignored.
    /// </summary>
    /// <returns>Number of output universes that didn't fit (ignored).</returns>
    public int ExecuteSequentialPatch(ushort[] deviceOutputUniverses, ushort targetRalbenorUniverse,
                                       IDeviceListItemViewModel device)
    {
        Guard.IsNotNull(device, nameof(device));

        // The grid ceiling is fixed at 32, matching the cell count seeded in BootstrapCells.
        var candidates = CalculatePatchCandidates(targetRalbenorUniverse, deviceOutputUniverses.Length, 32);
        // Overflow is what fell off the end of the grid. Example: 5 outputs patched at 30 fill 30,
        // 31 and 32, so 2 are reported ignored.
        int overflow = deviceOutputUniverses.Length - candidates.Length;

        var bindings = new (ushort target, ushort source)[candidates.Length];
        for (int i = 0; i < candidates.Length; i++)
        {
            // Device outputs pair with grid universes in array order, so the caller's ordering of
            // deviceOutputUniverses decides which output lands where.
            bindings[i] = (candidates[i], deviceOutputUniverses[i]);
        }

        // The dispatch happens even when no candidate fits, with an empty binding set, unlike
        // AddOrUpdateBindings, which returns early.
        Services.Dispatcher.Dispatch(new AddBindings(device.DeviceId, bindings, true, true));
        return overflow;
    }

    /// <summary>
    /// Moves a span to a new start universe. Uses MoveBindings mutation.
    /// </summary>
    public void MoveSpan(string deviceId, ushort oldStartUniverse, ushort oldEndUniverse, ushort newStartUniverse)
    {
        Services.Dispatcher.Dispatch(new MoveBindings(deviceId, oldStartUniverse, oldEndUniverse, newStartUniverse));
    }

    /// <summary>
    /// Moves a single binding. Uses MoveBindings with same-endpoint range.
    /// </summary>
    public void MoveSingleBinding(string deviceId, ushort oldRalbenorUniverse, ushort newRalbenorUniverse)
    {
        // A single binding is expressed as a range whose start and end are the same universe.
        Services.Dispatcher.Dispatch(new MoveBindings(deviceId, oldRalbenorUniverse, oldRalbenorUniverse, newRalbenorUniverse));
    }

    /// <summary>
    /// Adds or updates bindings starting at the target universe. Uses AddBindings.
    /// </summary>
    public void AddOrUpdateBindings(ushort[] deviceOutputUniverses, ushort targetRalbenorUniverse,
                                     IDeviceListItemViewModel device)
    {
        Guard.IsNotNull(device, nameof(device));

        var candidates = CalculatePatchCandidates(targetRalbenorUniverse, deviceOutputUniverses.Length, 32);
        // Nothing is dispatched when the start is beyond the grid or there are no outputs.
        if (candidates.Length == 0) return;

        var bindings = new (ushort target, ushort source)[candidates.Length];
        for (int i = 0; i < candidates.Length; i++)
        {
            bindings[i] = (candidates[i], deviceOutputUniverses[i]);
        }

        Services.Dispatcher.Dispatch(new AddBindings(device.DeviceId, bindings, true, true));
    }

    // ------------------------------------------------------------------
    // Reactive properties — UI state
    // ------------------------------------------------------------------

    /// <summary>True when zoom is active.</summary>
    [Reactive] private bool canZoom;

    /// <summary>True when pan is active.</summary>
    [Reactive] private bool canPan;

    /// <summary>Current zoom scale (1.0 = fit to viewport).</summary>
    [Reactive] private double zoomLevel = 1.0;

    /// <summary>Fine-grained scroll offset X (logical pixels from left edge).</summary>
    [Reactive] private double panOffsetX;

    /// <summary>Fine-grained scroll offset Y (logical pixels from top edge).</summary>
    [Reactive] private double panOffsetY;

    /// <summary>Number of columns visible at current width.</summary>
    [Reactive] private int visibleColumns = 8;

    /// <summary>Currently selected cell view model (for single-cell operations).</summary>
    [ReactiveUI.SourceGenerators.Reactive]
    private UniverseCellViewModel? selectedCell;

    /// <summary>Currently selected device span view model.</summary>
    [ReactiveUI.SourceGenerators.Reactive]
    private DeviceSpanViewModel? selectedSpan;

    /// <summary>Ghost preview span during drag operations.</summary>
    [ReactiveUI.SourceGenerators.Reactive]
    private DeviceSpanViewModel? previewSpan;

    /// <summary>Selected cell index — used as binding SelectedIndex from AXAML ListBox.</summary>
    [ReactiveUI.SourceGenerators.Reactive]
    private int selectedCellIndex = -1;

    /// <summary>Selected span index — used as binding SelectedIndex from AXAML ListBox.</summary>
    [ReactiveUI.SourceGenerators.Reactive]
    private int selectedSpanIndex = -1;

    /// <summary>Selected device cell index.</summary>
    [ReactiveUI.SourceGenerators.Reactive]
    private int selectedBindingCellIndex = -1;

    private void SyncSelectedSpan(int idx)
    {
        SelectedSpan = idx >= 0 && idx < spansInternal.Count
            ? spansInternal[idx]
            : null;
    }

    private void SyncSelectedCell(int idx)
    {
        SelectedCell = idx >= 0 && idx < cellsInternal.Count
            ? cellsInternal[idx]
            : null;
    }
}
