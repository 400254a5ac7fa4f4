using System;
using System.Collections.Generic;
using System.Reactive;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Splat;
using RALBENOR.DependencyInjection;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.ViewModels;

namespace RALBENOR.Models.Universe
{
    /// <summary>Class UniverseCellViewModel.</summary>
    /// <seealso cref="RalbenorBaseViewModel" />
    public sealed partial class UniverseCellViewModel : RalbenorBaseViewModel
    {
        private readonly ushort _universeNumber;
        private readonly string _universeName;

        [Reactive]
        private bool _isEnabled = true;

        [Reactive]
        private bool _isUsed;

        [Reactive]
        private CellDisplayState _displayState;

        [Reactive]
        private int _gridColumn;

        [Reactive]
        private int _gridRow;

        [Reactive]
        private IEnumerable<SelectableDeviceOutputUniverseDescription> _outputUniverses = Array.Empty<SelectableDeviceOutputUniverseDescription>();

        /// <summary>Initializes a new instance of the <see cref="UniverseCellViewModel" /> class.</summary>
        /// <param name="services">The services.</param>
        /// <param name="universeNumber">The universe number.</param>
        public UniverseCellViewModel(ViewModelServices services, ushort universeNumber)
            : base(services)
        {
            _universeNumber = universeNumber;
            // The name is built once in the constructor, so later changes to the language are not
            // reflected in it.
            _universeName = $"{FindLocalizedStringOrReturnTheKey("RalbenorUniverse")}: {universeNumber}";
        }

        /// <summary>Gets the universe number.</summary>
        /// <value>The universe number.</value>
        public ushort UniverseNumber => _universeNumber;

        /// <summary>Gets the name of the universe.</summary>
        /// <value>The name of the universe.</value>
        public string UniverseName => _universeName;

        /// <summary>Updates from state.</summary>
        /// <param name="cellState">The cell state.</param>
        public void UpdateFromState(UniverseCellState cellState)
        {
            IsEnabled = cellState.IsEnabled;
            // A cell counts as used when it has at least one device binding; an empty binding list
            // marks it unused.
            IsUsed = cellState.DeviceBindings.Count > 0;
            GridColumn = cellState.GridColumn;
            GridRow = cellState.GridRow;
        }
    }
}
