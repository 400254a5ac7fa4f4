/*
 * Holds two kinds of LED-mapping state: named scene states keyed by name, and a snapshot array of
 * fixture mementos. Storing a selected scene through UpdateState first clears the selection flag
 * on every other stored scene, so SelectedLedMappingSceneState finds the one just marked.
 * UpdateState with fixtures captures a memento from each fixture, and RestoreState later asks the
 * assistant to match each fixture against that snapshot before applying it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using RALBENOR.Avalonia.Utils.LedMapping;
using RALBENOR.Data;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Utils.LedMapping;

namespace RALBENOR.Utils.LedMapping
{
    public sealed class LedMappingStatesContainer
        : ILedMappingStatesContainer
    {
        private readonly ConcurrentDictionary<string, LedMappingSceneState> _ledMappingSceneStates = new();         // Key = Name
        private readonly ILedMappingAssistant _ledMappingAssistant;                                                 // Service d'application des états
        private FixtureLedMappingState[] _fixturesLedMappingStates = Array.Empty<FixtureLedMappingState>();         // Snapshot courant de tous les LedPoint

        public LedMappingStatesContainer(ILedMappingAssistant ledMappingAssistant)
        {
            _ledMappingAssistant = ledMappingAssistant;
        }

        public LedMappingSceneState? FindLedMappingSceneState(string scene)
        {
            LedMappingSceneState? result = null;
            // A null or empty name returns null without a lookup, which also keeps a null key away
            // from the dictionary.
            if (!string.IsNullOrEmpty(scene))
            {
                _ledMappingSceneStates.TryGetValue(scene, out result);
            }

            return result;
        }

        public void UpdateState(LedMappingSceneState state)
        {
            // Exclusif : on met la scène sélectionnée à true et toutes les autres à false.
            if (state.IsSelected)
            {
                foreach (var s in _ledMappingSceneStates.Values)
                {
                    // Records are replaced by copies with the flag off rather than changed in
                    // place; the incoming scene's own old entry is also reset here, then
                    // overwritten below.
                    var clone = s with { IsSelected = false };
                    _ledMappingSceneStates.AddOrUpdate(clone.Name, clone, (_, _) => clone);
                }
            }

            _ledMappingSceneStates.AddOrUpdate(state.Name, state, (_, _) => state);
        }

        public IEnumerable<LedMappingSceneState> GetLedMappingSceneStates() => _ledMappingSceneStates.Values;

        /// <summary>
        /// When no scene is selected, the default pair gives a null Value.
        /// </summary>
        public LedMappingSceneState? SelectedLedMappingSceneState
            => _ledMappingSceneStates.FirstOrDefault(p => p.Value.IsSelected).Value;

        public IEnumerable<FixtureLedMappingState> GetFixturesLedMappingStates() => _fixturesLedMappingStates;

        public void SetFixturesLedMappingStates(IEnumerable<FixtureLedMappingState> states)
            => _fixturesLedMappingStates = states.ToArray();

        public void UpdateState(IEnumerable<ILedMappedFixture> fixtures)
        {
            // The snapshot is replaced, not merged, so fixtures left out of this call lose any
            // stored memento.
            _fixturesLedMappingStates = fixtures.Select(f => f.CreateMemento()).ToArray();
        }

        public void RestoreState(IEnumerable<ILedMappedFixture> fixtures)
        {
            foreach (var fixture in fixtures)
            {
                var memento = _ledMappingAssistant.FindState(fixture.Fixture, _fixturesLedMappingStates);
                // A fixture with no matching memento keeps its state, except that all its points
                // are made visible.
                if (memento is not null)
                {
                    fixture.SetMemento(memento);
                }
                else
                {
                    foreach (var point in fixture.Points)
                        point.IsVisible = true;
                }
            }
        }
    }
}
