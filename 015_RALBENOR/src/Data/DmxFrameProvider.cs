/*
 * Builds DMX frames in two offset-to-byte dictionaries. GetDmxFrameData refills the next frame
 * from every fader of the selected show, then swaps it in as the current frame. While a direct
 * write is pending or the selected program is changing, the last current frame is returned
 * unchanged.
 */
using RALBENOR.Models;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Show;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace RALBENOR.Data
{
    public sealed class DmxFrameProvider : IDmxFrameProvider
    {
        private readonly IFixturesViewModel _fixturesViewModel;
        private readonly IDmxFrameProvider _selfAssistant;

        public DmxFrameProvider(
            IFixturesViewModel fixturesViewModel,
            IDmxFrameProvider? selfAssistant = null)
        {
            this._fixturesViewModel = fixturesViewModel;
            // Fill and send go through this reference, which defaults to the provider itself but
            // can be another IDmxFrameProvider.
            this._selfAssistant = selfAssistant ?? this;
        }
        private ConcurrentDictionary<int, byte> _nextFrameAccumulator = new ConcurrentDictionary<int, byte>();
        private ConcurrentDictionary<int, byte> _currentFrameAccumulator = new ConcurrentDictionary<int, byte>();
        private bool _isFreezeFrame;
        public IDictionary<int, byte> GetDmxFrameData()
        {
            // Set by UpdateNextFrame and cleared only by SendNextFrame, so after a direct write
            // the current frame is served without refilling or swapping.
            if (this._isFreezeFrame)
                return this._currentFrameAccumulator;

            if (this._fixturesViewModel.GetSelectedProgramIsChanging())
                return this._currentFrameAccumulator;

            // Filling must come before sending, or the swap would publish a frame without this
            // pass's fader states.
            this._selfAssistant.FillNextFrame();
            this._selfAssistant.SendNextFrame();

            return this._currentFrameAccumulator;
        }
        public void FillNextFrame()
        {
            var manager = this._fixturesViewModel.MainWindowViewModel.ShowManager;

            if (manager == null)
                return;

            var show = manager.SelectedShow;

            IReadOnlyList<IFaderViewModel> programs = show?.Faders ?? new List<IFaderViewModel>();

            var programCount = programs.Count;
            for (int programId = 0; programId < programCount; ++programId)
            {
                var program = programs[programId];
                this._fixturesViewModel.UpdateDmxState(program);
            }
        }
        public void UpdateNextFrame(int offset, byte value)
        {
            this._nextFrameAccumulator.AddOrUpdate(offset, value, (key, existing) => value);
            this._isFreezeFrame = true;
        }

        public void SendNextFrame()
        {
            var accumulatorPointer = this._currentFrameAccumulator;
            this._currentFrameAccumulator = this._nextFrameAccumulator;
            this._nextFrameAccumulator = accumulatorPointer;
            this._isFreezeFrame = false;

            // Seeds the new next frame with the just-published values so unchanged offsets carry
            // over: next {1:255} and current {1:0, 2:10} become current {1:255} and next {1:255,
            // 2:10}. Entries are overwritten, never removed.
            foreach (var (offset,value) in this._currentFrameAccumulator)
            {
                this._nextFrameAccumulator[offset] = value;
            }
        }
        /// <summary>
        /// Clears both frames but leaves the freeze flag as it is.
        /// </summary>
        public void Reset()
        {
            this._nextFrameAccumulator.Clear();
            this._currentFrameAccumulator.Clear();
        }
    }
}
