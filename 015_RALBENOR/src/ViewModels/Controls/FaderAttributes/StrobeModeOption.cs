using RALBENOR.Data.Fixtures;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.ViewModels.Controls.FaderAttributes
{
    /// <summary>
    /// Represents a selectable strobe mode in the animation control.
    /// </summary>
    public sealed partial class StrobeModeOption : ReactiveObject
    {
        /// <summary>
        /// Gets or sets the display name of the strobe mode (e.g., "Strobe Slow", "Strobe Fast").
        /// </summary>
        public required string Name { get; init; }

        /// <summary>
        /// Gets or sets the underlying ChannelFunctionCategory.
        /// </summary>
        public required RALBENOR.Data.Fixtures.ChannelFunctionCategory Category { get; init; }

        /// <summary>
        /// The generator exposes this as a notifying IsSelected property so the option's selected
        /// state can drive the animation control's display.
        /// </summary>
        [Reactive]
        private bool _isSelected;
    }
}
