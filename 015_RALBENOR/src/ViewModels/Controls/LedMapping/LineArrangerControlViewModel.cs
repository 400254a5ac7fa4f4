/*
 * View model that moves and rotates a line-shaped arrangement by building a modified copy of the
 * arranger's last state and passing it to Move. The four move commands each shift one relative
 * center coordinate by a fixed step. Rotation flows from the bound Rotate property through a
 * subscription that executes the update command. FillUiProperties copies the arranger's current
 * angle back into Rotate, so the UI shows state that was set elsewhere.
 */
using System;
using RALBENOR.Data;
using RALBENOR.Data.Models.State.LedMapping;
using RALBENOR.Utils.LedMapping.Arrange;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;

namespace RALBENOR.ViewModels.Controls.LedMapping
{
	public sealed partial class LineArrangerControlViewModel : ArrangerControlViewModel<LinePositionDescription>
	{
		private readonly ICommand _moveLeftCommand;
		private readonly ICommand _moveRightCommand;
		private readonly ICommand _moveUpCommand;
		private readonly ICommand _moveDownCommand;
		private readonly ICommand _flipXCommand;
		private readonly ICommand _flipYCommand;

		/// <summary>
		/// Bounds and step for Rotate, exposed to the UI through RotateMin, RotateMax and
		/// RotateStep.
		/// </summary>
		private readonly int _rotateMin = 0;
		private readonly int _rotateMax = 360;
		private readonly int _rotateStep = 1;

		private readonly ILineArranger _lineArranger;

		private readonly ICommand _updateRotateCommand;

		/// <summary>
		/// One press moves the center by this amount in relative units, e.g. a center X of 0.50
		/// becomes 0.48 after MoveLeft.
		/// </summary>
		private static double MoveStep => 0.02;

		public LineArrangerControlViewModel()
		{
			_lineArranger = Fabric.GetPixelLineArranger();

			// Sharing the same instance through the base field keeps the base class and this class
			// working on one arranger.
			_baseArranger = _lineArranger;

			_updateRotateCommand = BuildReactiveCommand(UpdateRotateAction);

			_moveLeftCommand = BuildReactiveCommand(MoveLeftAction);
			_moveRightCommand = BuildReactiveCommand(MoveRightAction);
			_moveUpCommand = BuildReactiveCommand(MoveUpAction);
			_moveDownCommand = BuildReactiveCommand(MoveDownAction);

			// Skip(1) drops the value WhenAnyValue emits on subscribing, so only later changes to
			// Rotate reach the arranger.
			this.WhenAnyValue(vm => vm.Rotate)
				.Skip(1)
				.Subscribe(OnRotateChanged)
				.DisposeWith(Disposables);
		}

		/// <summary>
		/// Only one center coordinate changes; the other fields are carried over unchanged by the
		/// with-copy.
		/// </summary>
		private void MoveAction(bool isPositive, bool isVertical)
		{
			var state = _lineArranger.LastState;
			var sign = isPositive ? 1 : -1;

			var newCenter = isVertical
				? state.RelativeCenterY + sign * MoveStep
				: state.RelativeCenterX + sign * MoveStep;

			var newState = isVertical
				? state with { RelativeCenterY = newCenter }
				: state with { RelativeCenterX = newCenter };

			_lineArranger.Move(newState);
		}

		public override ICommand MoveLeftCommand => _moveLeftCommand;

		private void MoveLeftAction()
		{
			MoveAction(false, false);
		}

		public override ICommand MoveRightCommand => _moveRightCommand;

		private void MoveRightAction()
		{
			MoveAction(true, false);
		}

		public override ICommand MoveUpCommand => _moveUpCommand;

		private void MoveUpAction()
		{
			// Up subtracts MoveStep from RelativeCenterY and Down adds it.
			MoveAction(false, true);
		}

		public override ICommand MoveDownCommand => _moveDownCommand;
		private void MoveDownAction()
		{
			MoveAction(true, true);
		}

		public override ICommand FlipXCommand => _flipXCommand;

		public override ICommand FlipYCommand => _flipYCommand;

		private void OnRotateChanged(int _)
		{
			Fabric.ExecuteCommand(UpdateRotateCommand);
		}

		public int RotateMin => _rotateMin;
		public int RotateMax => _rotateMax;
		public int RotateStep => _rotateStep;

		[Reactive]
		public partial int Rotate { get; set; }

		public new IPointArranger<LinePositionDescription> Arranger => _lineArranger;

		public ICommand UpdateRotateCommand => _updateRotateCommand;

		/// <summary>
		/// Replaces only the angle, so the center set by the move commands is kept.
		/// </summary>
		private void UpdateRotateAction()
		{
			var newState = _lineArranger.LastState with
			{
				RotateAngle = Rotate
			};

			_lineArranger.Move(newState);
		}

		/// <summary>
		/// When the stored angle differs from Rotate, this assignment fires the Rotate
		/// subscription, which sends a Move carrying the angle the arranger already has.
		/// </summary>
		protected override void FillUiProperties()
		{
			Rotate = _lineArranger.LastState.RotateAngle;
		}
	}

}
