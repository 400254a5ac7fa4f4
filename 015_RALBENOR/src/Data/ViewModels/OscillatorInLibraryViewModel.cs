/*
 * Holds one library oscillator's settings as reactive properties and converts them to and from an
 * OscillatorInLibraryState snapshot. CreateMemento copies all seven values into a new state
 * object. SetMemento writes them back through the generated setters, one at a time, so each change
 * can raise its own notification.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.DependencyInjection;
using RALBENOR.Models;
using RALBENOR.ViewModels;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.Data.ViewModels
{
    public partial class OscillatorInLibraryViewModel : RalbenorBaseViewModel, IOscillatorInLibraryViewModel, IMemento<OscillatorInLibraryState>
    {
        [Reactive] private double amount;

        [Reactive] private double chase;
        /// <summary>
        /// Starts empty rather than null, so the name is a usable string before any memento is
        /// applied.
        /// </summary>
        [Reactive] private string name = String.Empty;

        [Reactive] private double phase;

        [Reactive] private double shape;

        [Reactive] private double speed;

        [Reactive] private OscillationFunc func;

        public OscillatorInLibraryViewModel(ViewModelServices services) : base(services)
        { }

        public OscillatorInLibraryState CreateMemento()
        {
            return new OscillatorInLibraryState
            {
                Amount = Amount,
                Chase = Chase,
                Name = Name,
                Phase = Phase,
                Shape = Shape,
                Speed = Speed,
                Func = Func
            };
        }

        public void SetMemento(OscillatorInLibraryState state)
        {
            // Throws before any property is assigned, so a null state leaves the current values
            // unchanged.
            Guard.IsNotNull(state);

            Amount = state.Amount;
            Chase = state.Chase;
            Name = state.Name;
            Phase = state.Phase;
            Shape = state.Shape;
            Speed = state.Speed;
            Func = state.Func;
        }
    }
}
