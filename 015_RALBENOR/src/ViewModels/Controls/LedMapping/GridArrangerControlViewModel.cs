/*
 * Connects the grid-arrangement controls to an IGridArranger obtained from Fabric. The constructor
 * subscribes to each bindable property (counts, spacings, rotation, row directions, pixel order).
 * When a value differs from the arranger's LastState, it passes Move a copy of that state with
 * only the one field replaced. FillUiProperties works the other way, copying LastState into the
 * properties. The move commands shift RelativeX or RelativeY through the mapping assistant. Every
 * path reads arranger.LastState as the current truth and writes only through Move.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Windows.Input;

using ReactiveUI;

using RALBENOR.Data.Enums;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State.LedMapping;
using RALBENOR.Avalonia.Utils.LedMapping;
using RALBENOR.Utils;
using RALBENOR.Utils.LedMapping.Arrange;

namespace RALBENOR.ViewModels.Controls.LedMapping;

/// <summary>
/// Grid-specific arranger view model; GridDescription is the state record that is copied with
/// 'with' expressions and handed to the arranger.
/// </summary>
public sealed class GridArrangerControlViewModel : ArrangerControlViewModel<GridDescription>
{
    private readonly IRotationViewModel rotation;
    /// <summary>
    /// Column and row counts are limited to 1..128 in steps of 1; these bounds are only exposed
    /// through properties for the UI to apply.
    /// </summary>
    private readonly uint columnRowCountMin;
    private readonly uint columnRowCountMax;
    private readonly uint columnRowCountStep;
    /// <summary>
    /// Spacing bounds 1..6, step 1, apply to the values held in ColumnSpacing and RowSpacing, which
    /// FillUiProperties fills from ToPercent.
    /// </summary>
    private readonly uint columnRowSpacingMin;
    private readonly uint columnRowSpacingMax;
    private readonly uint columnRowSpacingStep;
    /// <summary>
    /// Localized choices built once in the constructor; the selected values are looked up among
    /// these by InitialValue.
    /// </summary>
    private readonly IEnumerable<LocalizedValue<FirstRowDirection>> firstRowDirections;
    private readonly IEnumerable<LocalizedValue<NextRowsDirection>> nextRowsDirections;
    private readonly IEnumerable<LocalizedValue<Order>> pixelOrders;
    private readonly ILedMappingAssistant mappingAssistant;
    private readonly IGridArranger arranger;
    private readonly ICommand moveUpCommand;
    private readonly ICommand moveDownCommand;
    private readonly ICommand moveRightCommand;
    private readonly ICommand moveLeftCommand;
    private readonly ICommand flipXCommand;
    private readonly ICommand flipYCommand;
    /// <summary>
    /// Each backing field below is set from the UI or from FillUiProperties and observed by a
    /// subscription in the constructor.
    /// </summary>
    private uint colunmCount;
    private uint rowCount;
    private uint columnSpacing;
    private uint rowSpacing;
    private LocalizedValue<FirstRowDirection> firstRowDirection;
    private LocalizedValue<NextRowsDirection> nextRowsDirection;
    private LocalizedValue<Order> pixelOrder;
    
    public GridArrangerControlViewModel()
    {
        columnRowCountMin = 1U;
        columnRowCountMax = 128U;
        columnRowCountStep = 1U;
        columnRowSpacingMin = 1U;
        columnRowSpacingMax = 6U;
        columnRowSpacingStep = 1U;
        // The arranger is stored here and also given to the base class through _baseArranger.
        arranger = Fabric.GetPixelGridArranger();
        _baseArranger = Arranger;
        mappingAssistant = Fabric.GetLedMappingAssistant();
        rotation = Fabric.GetRotationViewModel();
        
        // The selections are set before any subscription exists, so these assignments cannot
        // trigger a Move.
        firstRowDirections = this.LocalizeAllValues<FirstRowDirection>(true);
        FirstRowDirection = FirstRowDirections.First();
        nextRowsDirections = this.LocalizeAllValues<NextRowsDirection>(true);
        NextRowsDirection = NextRowsDirections.First();
        pixelOrders = this.LocalizeAllValues<Order>(true);
        PixelOrder = PixelOrders.First();
        // FlipX and FlipY are not built here, unlike the four move commands.
        moveUpCommand = BuildReactiveCommand(PerformMoveUpCommand);
        moveDownCommand = BuildReactiveCommand(PerformMoveDownCommand);
        moveRightCommand = BuildReactiveCommand(PerformMoveRightCommand);
        moveLeftCommand = BuildReactiveCommand(PerformMoveLeftCommand);
        
        // WhenAnyValue also emits the current value on subscribe. If LastState already exists and
        // differs, a Move happens immediately.
        this
            .WhenAnyValue(x => x.ColunmCount)
            .Subscribe(e =>
            {
                // LastState is read fresh on each change, so edits made between notifications are
                // kept in the copy passed to Move.
                GridDescription lastState = arranger.LastState;
                // A null LastState means nothing is arranged yet; the change is kept only in the
                // property until FillUiProperties or a later edit.
                if (lastState != null && lastState.ColumnCount != e)
                    arranger.Move(lastState with { ColumnCount = e });
            })
            .DisposeWith(Disposables);

        this
            .WhenAnyValue(x => x.RowCount)
            .Subscribe(e =>
            {
                GridDescription lastState = arranger.LastState;
                if (lastState != null && lastState.RowCount != e)
                    arranger.Move(lastState with { RowCount = e });
            })
            .DisposeWith(Disposables);

        this
            .WhenAnyValue(x => x.ColumnSpacing)
            .Subscribe(e =>
            {
                GridDescription lastState = arranger.LastState;
                if (lastState != null && lastState.ColumnSpacing != e)
                {
                    // The UI value is converted with FromPercent before being stored in the state;
                    // FillUiProperties applies ToPercent in the reverse direction.
                    double newSpacing = e.FromPercent();
                    arranger.Move(lastState with { ColumnSpacing = newSpacing });
                }
            })
            .DisposeWith(Disposables);
        
        this
            .WhenAnyValue(x => x.RowSpacing)
            .Subscribe(e =>
            {
                GridDescription lastState = arranger.LastState;
                if (lastState != null && lastState.RowSpacing != e)
                {
                    double newSpacing = e.FromPercent();
                    arranger.Move(lastState with { RowSpacing = newSpacing });
                }
            })
            .DisposeWith(Disposables);

        // Rotation lives in a separate view model, so its Degrees property is observed instead of
        // a property on this class.
        Rotation
            .WhenAnyValue(x => x.Degrees)
            .Subscribe(e =>
            {
                GridDescription lastState = arranger.LastState;
                if (lastState != null && lastState.RotationDegrees != e)
                    arranger.Move(lastState with { RotationDegrees = e });
            })
            .DisposeWith(Disposables);
        
        this
            .WhenAnyValue(x => x.FirstRowDirection)
            .Subscribe(e =>
            {
                GridDescription lastState = arranger.LastState;
                // The state stores the raw enum value, so the comparison and the copy both use
                // InitialValue, not the localized wrapper.
                if (lastState != null && lastState.FirstRowDirection != e.InitialValue)
                    arranger.Move(lastState with { FirstRowDirection = e.InitialValue });
            })
            .DisposeWith(Disposables);
        
        this
            .WhenAnyValue(x => x.NextRowsDirection)
            .Subscribe(e =>
            {
                GridDescription lastState = arranger.LastState;
                if (lastState != null && lastState.NextRowsDirection != e.InitialValue)
                    arranger.Move(lastState with { NextRowsDirection = e.InitialValue });
            })
            .DisposeWith(Disposables);
        
        this
            .WhenAnyValue(x => x.PixelOrder)
            .Subscribe(e =>
            {
                GridDescription lastState = arranger.LastState;
                if (lastState != null && lastState.Order != e.InitialValue)
                    arranger.Move(lastState with { Order = e.InitialValue });
            })
            .DisposeWith(Disposables);
    }
    
    public IRotationViewModel Rotation => rotation;

    public uint ColumnRowCountMin => columnRowCountMin;
    
    public uint ColumnRowCountMax => columnRowCountMax;
    
    public uint ColumnRowStep => columnRowCountStep;
    
    /// <summary>
    /// The spelling ColunmCount is the bound property name; the subscription and FillUiProperties
    /// both refer to it.
    /// </summary>
    public uint ColunmCount
    {
        get => colunmCount;
        set => this.RaiseAndSetIfChanged(ref colunmCount, value);
    }
    
    public uint RowCount
    {
        get => rowCount;
        set => this.RaiseAndSetIfChanged(ref rowCount, value);
    }

    public uint ColumnRowSpacingMin => columnRowSpacingMin;
    
    public uint ColumnRowSpacingMax => columnRowSpacingMax;
    
    public uint ColumnRowSpacingStep => columnRowSpacingStep;
    
    public uint ColumnSpacing
    {
        get => columnSpacing;
        set => this.RaiseAndSetIfChanged(ref columnSpacing, value);
    }
    
    public uint RowSpacing
    {
        get => rowSpacing;
        set => this.RaiseAndSetIfChanged(ref rowSpacing, value);
    }

    public IEnumerable<LocalizedValue<FirstRowDirection>> FirstRowDirections => firstRowDirections;

    public LocalizedValue<FirstRowDirection> FirstRowDirection
    {
        get => firstRowDirection;
        set => this.RaiseAndSetIfChanged(ref firstRowDirection, value);
    }
    
    public IEnumerable<LocalizedValue<NextRowsDirection>> NextRowsDirections => nextRowsDirections;

    public LocalizedValue<NextRowsDirection> NextRowsDirection
    {
        get => nextRowsDirection;
        set => this.RaiseAndSetIfChanged(ref nextRowsDirection, value);
    }
    
    public IEnumerable<LocalizedValue<Order>> PixelOrders => pixelOrders;

    public LocalizedValue<Order> PixelOrder
    {
        get => pixelOrder;
        set => this.RaiseAndSetIfChanged(ref pixelOrder, value);
    }

    public IGridArranger Arranger => arranger;

    public override ICommand MoveUpCommand => moveUpCommand;
    
    /// <summary>
    /// Up passes true and down passes false as the mirrored flag. Left and right below do the same,
    /// with left passing true.
    /// </summary>
    private void PerformMoveUpCommand()
    {
        PerformVerticalMove(true);
    }

    public override ICommand MoveDownCommand => moveDownCommand;
    
    private void PerformMoveDownCommand()
    {
        PerformVerticalMove(false);
    }

    public override ICommand MoveRightCommand => moveRightCommand;
    
    private void PerformMoveRightCommand()
    {
        PerformHorizontalMove(false);
    }

    public override ICommand MoveLeftCommand => moveLeftCommand;
    
    private void PerformMoveLeftCommand()
    {
        PerformHorizontalMove(true);
    }

    /// <summary>
    /// These return the fields as they are; nothing in the constructor assigns them.
    /// </summary>
    public override ICommand FlipXCommand => flipXCommand;

    public override ICommand FlipYCommand => flipYCommand;

    /// <summary>
    /// Reads LastState without a null check, so a grid state must exist before a move command runs.
    /// </summary>
    private void PerformVerticalMove(bool mirrored)
    {
        GridDescription lastState = Arranger.LastState;
        double lastY = lastState.RelativeY;
        // The mapping assistant decides the new coordinate from the direction flag and the old
        // value; this class only stores the result.
        double newY = mappingAssistant.GetNewPosition(mirrored, lastY);
        // The 'with' copy keeps every other field, such as counts, spacing and rotation, so only
        // the Y position changes.
        GridDescription newState = lastState with { RelativeY = newY };
        Arranger.Move(newState);
    }
    
    /// <summary>
    /// Same as the vertical move, but it replaces RelativeX.
    /// </summary>
    private void PerformHorizontalMove(bool mirrored)
    {
        GridDescription lastState = Arranger.LastState;
        double lastX = lastState.RelativeX;
        double newX = mappingAssistant.GetNewPosition(mirrored, lastX);
        GridDescription newState = lastState with { RelativeX = newX };
        Arranger.Move(newState);
    }

    /// <summary>
    /// Copies the arranger's current state into the UI. Each assignment raises a change that
    /// reaches the matching subscription. For counts, directions and order, the value now equals
    /// LastState, so the guard skips Move.
    /// </summary>
    protected override void FillUiProperties()
    {
        // Dereferenced without a null check; this must only run once the arranger has a state.
        GridDescription state = Arranger.LastState;
        
        ColunmCount = state.ColumnCount;
        RowCount = state.RowCount;
        
        // The state's spacing is converted with ToPercent, for example so the stepped UI control
        // can show it.
        ColumnSpacing = state.ColumnSpacing.ToPercent();
        RowSpacing = state.RowSpacing.ToPercent();

        // Degrees is an int, so any fractional part of RotationDegrees is truncated by the cast.
        Rotation.Degrees = (int)state.RotationDegrees;
        
        // First throws InvalidOperationException if no localized entry has a matching
        // InitialValue. The localized lists must therefore cover every enum value the state can
        // hold.
        FirstRowDirection = FirstRowDirections.First(a => a.InitialValue == state.FirstRowDirection);
        NextRowsDirection = NextRowsDirections.First(a => a.InitialValue == state.NextRowsDirection);
        PixelOrder = PixelOrders.First(a => a.InitialValue == state.Order);
    }
}
