/*
 * Holds what one output row shows in standalone slot mode. The two pill flags are computed from
 * PlaysShow and IsPlaying and raise no change notice of their own, so after either of those
 * changes, RaisePillsChanged must be called for bound views to update.
 */
using RALBENOR.Output.ProManaged.DinPixie.V2;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.ViewModels.DinPixieV2
{
    /// <summary>
    /// One output in standalone slot mode: its name, what is loaded, and
    /// whether it is running.
    /// </summary>
    public sealed partial class DinPixieV2StandaloneOutputViewModel : ReactiveObject
    {
        public byte Output { get; }

        /// <summary>
        /// At most one pill shows, and none unless PlaysShow is set: PlaysShow true with IsPlaying
        /// false gives only the stopped pill.
        /// </summary>
        public bool ShowsPlayingPill => PlaysShow && IsPlaying;
        public bool ShowsStoppedPill => PlaysShow && !IsPlaying;

        [Reactive] private bool _isPlaying;

        [Reactive] private string _title = string.Empty;

        [Reactive] private bool _isChosen = true;

        [Reactive] private string _rowLabel = string.Empty;

        [Reactive] private bool _playsShow;

        public DinPixieV2StandaloneOutputViewModel(byte output)
        {
            Output = output;
        }

        internal void RaisePillsChanged()
        {
            this.RaisePropertyChanged(nameof(ShowsPlayingPill));
            this.RaisePropertyChanged(nameof(ShowsStoppedPill));
        }
    }
}
