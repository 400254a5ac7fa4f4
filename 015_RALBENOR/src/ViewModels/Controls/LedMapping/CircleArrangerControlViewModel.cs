/*
 * Connects UI controls to a circle-shaped LED arrangement. Rotation, radius and the four move
 * commands each copy the arranger's last CirclePositionDescription, replace one or two fields and
 * pass the copy to the arranger's Move. A change to Rotation.Degrees or RadiusPercent after
 * subscription executes UpdateCommand. Update folds those two values into the description and
 * keeps the center as it was. FillUiProperties works the other way and copies the arranger's state
 * back into those two UI values.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using RALBENOR.Avalonia.Utils.LedMapping;
using RALBENOR.Data.Models.State.LedMapping;
using RALBENOR.Utils;
using RALBENOR.Utils.LedMapping.Arrange;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using System.Reactive.Linq;
using System.Windows.Input;

namespace RALBENOR.ViewModels.Controls.LedMapping;

public sealed partial class CircleArrangerControlViewModel : ArrangerControlViewModel<CirclePositionDescription>
{
    private readonly IRotationViewModel _rotation;
    private readonly ILedMappingAssistant _ledMappingAssistant;

    public CircleArrangerControlViewModel()
    {
        RadiusMin = 0;
        RadiusMax = 127;
        RadiusStep = 0;
        _arranger = Fabric.GetPixelCircleArranger();
        // Both fields end up holding the same arranger instance, so they share one state.
        _baseArranger = _arranger;
        _ledMappingAssistant = Fabric.GetLedMappingAssistant();
        _updateCommand = BuildReactiveCommand(Update);

        _moveLeftCommand = BuildReactiveCommand(MoveLeft);
        _moveRightCommand = BuildReactiveCommand(MoveRight);
        _moveUpCommand = BuildReactiveCommand(MoveUp);
        _moveDownCommand = BuildReactiveCommand(MoveDown);


        _rotation = Fabric.GetRotationViewModel();

        // WhenAnyValue emits the current value when subscribed, and Skip(1) drops that first value
        // so that the constructor does not run an update. Later changes execute UpdateCommand
        // until Disposables is disposed.
        Rotation.WhenAnyValue(x => x.Degrees)
            .Skip(1)
            .Subscribe(Rotation_OnPropertyChanged)
            .DisposeWith(Disposables);

        this.WhenAnyValue(x => x.RadiusPercent)
            .Skip(1)
            .Subscribe(RadiusOnPropertyChanged)
            .DisposeWith(Disposables);
    }

    public IRotationViewModel Rotation => _rotation;

    public uint RadiusMin { get; }
    public uint RadiusMax { get; }
    public uint RadiusStep { get; }

    [Reactive]
    public partial uint RadiusPercent { get; set; }

    private double GetNewPosition(bool rightOrDown, double currentPosition)
    {
        return _ledMappingAssistant.GetNewPosition(rightOrDown, currentPosition);
    }

    /// <summary>
    /// Only the center's X is replaced; the other fields come from the last state. MoveRight passes
    /// true and MoveLeft passes false, and the assistant computes the new coordinate. If the last
    /// state is not a CirclePositionDescription, X becomes 0.
    /// </summary>
    private void MoveX(bool rightOrDown)
    {
        var posDsc = _arranger.LastState;
        var newPositionX = posDsc is not CirclePositionDescription linePositionDescr
            ? 0
            : GetNewPosition(rightOrDown, linePositionDescr.RelativeCenterX);

        var newPos = _arranger.LastState with { RelativeCenterX = newPositionX };
        _arranger.Move(newPos);
    }

    /// <summary>
    /// This is the same as MoveX but for the center's Y, with MoveDown passing true and MoveUp
    /// passing false.
    /// </summary>
    private void MoveY(bool rightOrDown)
    {
        var posDsc = _arranger.LastState;
        var newPositionY = posDsc is not CirclePositionDescription linePositionDescr
            ? 0
            : GetNewPosition(rightOrDown, linePositionDescr.RelativeCenterY);

        var newPos = _arranger.LastState with { RelativeCenterY = newPositionY };
        _arranger.Move(newPos);
    }


    private readonly ICommand _moveLeftCommand;
    public override ICommand MoveLeftCommand => _moveLeftCommand;

    private void MoveLeft() => MoveX(false);

    private readonly ICommand _moveRightCommand;
    public override ICommand MoveRightCommand => _moveRightCommand;

    private void MoveRight() => MoveX(true);

    private readonly ICommand _moveUpCommand;
    public override ICommand MoveUpCommand => _moveUpCommand;

    private void MoveUp() => MoveY(false);

    private readonly ICommand _moveDownCommand;
    public override ICommand MoveDownCommand => _moveDownCommand;

    private void MoveDown() => MoveY(true);

    private readonly ICommand _flipXCommand;
    public override ICommand FlipXCommand => _flipXCommand;

    private readonly ICommand _flipYCommand;
    public override ICommand FlipYCommand => _flipYCommand;

    private void Rotation_OnPropertyChanged(int degrees)
    {
        Fabric.ExecuteCommand(UpdateCommand);
    }

    private void RadiusOnPropertyChanged(uint value)
    {
        Fabric.ExecuteCommand(UpdateCommand);
    }

    public IPointArranger<CirclePositionDescription> Arranger => _arranger;

    private readonly ICircleArranger _arranger;

    private readonly ICommand _updateCommand;
    public ICommand UpdateCommand => _updateCommand;

    /// <summary>
    /// Only rotation and radius are replaced, so a center set by the move commands is kept.
    /// RadiusPercent goes through FromPercent to the relative radius that the description stores.
    /// </summary>
    private void Update()
    {
        var positionDsc = _arranger.LastState with
        {
            RotateAngle = Rotation.Degrees,
            RelativeRadius = RadiusPercent.FromPercent()
        };
        _arranger.Move(positionDsc);
    }

    /// <summary>
    /// If a value written here differs from the current one, the subscriptions set up in the
    /// constructor fire and execute UpdateCommand using the state just read.
    /// </summary>
    protected override void FillUiProperties()
    {
        var state = _arranger.LastState;
        Rotation.Degrees = state.RotateAngle;
        RadiusPercent = state.RelativeRadius.ToPercent();
    }
}
