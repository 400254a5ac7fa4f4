/*
 * Abstract base view model that drives a point arranger and exposes its result to the UI. Arrange
 * hands the points and canvas size to the arranger, then calls FillUiProperties so subclasses can
 * copy the arranger's new state into bindable properties. Subclasses supply the move and flip
 * commands.
 */
using System.Collections.Generic;
using System.Windows.Input;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Models.State.LedMapping;
using RALBENOR.Utils.LedMapping.Arrange;

namespace RALBENOR.ViewModels.Controls.LedMapping
{
    public abstract class ArrangerControlViewModel<T> : RalbenorBaseViewModel, IPointArrangerControlViewModel where T : IPositionDescription
    {
        protected IPointArranger<T> _baseArranger;

        public abstract ICommand MoveUpCommand { get; }
        public abstract ICommand MoveDownCommand { get; }
        public abstract ICommand MoveLeftCommand { get; }
        public abstract ICommand MoveRightCommand { get; }
        public abstract ICommand FlipXCommand { get; }
        public abstract ICommand FlipYCommand { get; }

        /// <summary>
        /// Null when no arranger is set; otherwise the arranger's last state, cast explicitly.
        /// </summary>
        public IPositionDescription LastState => (IPositionDescription) _baseArranger?.LastState;

        protected virtual void FillUiProperties()
        {
        }

        public virtual void Arrange(IEnumerable<ILedPoint> points, double canvasWidth, double canvasHeight)
        {
            _baseArranger?.Arrange(points, canvasWidth, canvasHeight);
            // Runs after arranging so overrides read the updated state, and runs even when no
            // arranger is set.
            FillUiProperties();
        }
    }
}
