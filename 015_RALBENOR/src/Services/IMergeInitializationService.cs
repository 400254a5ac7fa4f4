using System;
using RALBENOR.Audio;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Merge;
using RALBENOR.Merge.AudioClock;
using RALBENOR.Merge.Contributors;
using RALBENOR.Models;
using RALBENOR.Output.MidiInput;
using RALBENOR.Output.VstInput;
using RALBENOR.Rendering.Core;
using RALBENOR.ViewModels.Show;
using RALBENOR.VstPlugin;

namespace RALBENOR.Services
{
    /// <summary>
    /// Wires the merge service and its contributors. InitializeMergeService comes first, since the
    /// DMX-input and persisted-settings calls do nothing without it.
    /// </summary>
    public interface IMergeInitializationService : IDisposable
    {
        /// <summary>
        /// Supplies the count of patched universes to the merge setup through a provider.
        /// </summary>
        void SetPatchedUniverseCountProvider(Func<int> provider);
        /// <summary>
        /// Takes providers rather than instances, so each dependency is resolved only when it is
        /// needed.
        /// </summary>
        void InitializeMergeService(
            Func<IOscillationManagerViewModel> oscillationManagerProvider,
            Func<IShowManager> showManagerProvider);
        /// <summary>
        /// Registers the audio-level contributor, which reads its source through the given
        /// provider.
        /// </summary>
        void InitializeAudioContributor(Func<IAudioLevelSource> audioControlProvider);
        void InitializeLedMappingContributor(Func<LedMergeEngine> ledMergeEngineProvider);
        void InitializeProgrammerContributor(Func<IShowManager> showManagerProvider);
        void InitializeVstContributor(Func<IVstConnector> vstConnectorProvider, Func<IVstInputService> vstInputServiceProvider);
        /// <summary>
        /// Registers the MIDI-input contributor, which reads its service through the given
        /// provider.
        /// </summary>
        void InitializeMidiContributor(Func<IMidiInputService> midiInputServiceProvider);
        /// <summary>
        /// Registers the DMX-input contributor in a disabled, zero-source state.
        /// Must be called before <see cref="ApplyPersistedMergeContributorSettings"/>.
        /// No-op if <see cref="InitializeMergeService"/> has not been called yet.
        /// </summary>
        void InitializeDmxInputContributor(Func<IDmxInputSource> dmxInputSourceProvider);
        /// <summary>
        /// Applies the persisted <see cref="AppSettings"/> merge-contributor
        /// settings (priorities, enabled states) to the merge service. Call once,
        /// after all <c>Initialize*Contributor</c> calls and after the persisted
        /// LED-mapping settings have been loaded, so the preview store is populated.
        /// No-op if <see cref="InitializeMergeService"/> has not been called yet.
        /// </summary>
        void ApplyPersistedMergeContributorSettings();
        /// <summary>
        /// Shared handoff point for the LED mapping system.
        /// </summary>
        Func<LedMergeEngine> LedMergeEngineProvider { get; }
        /// <summary>
        /// Tempo sources shared with the merge contributors.
        /// </summary>
        IAudioTempoClock AudioTempoClock { get; }
        IRunningTempo RunningTempo { get; }
        DawTempo DawTempo { get; }
        /// <summary>
        /// Suppresses or restores LED mapping's own transition buffer. Set for a
        /// session assigned <see cref="RALBENOR.Data.Models.Hardware.SecondaryRole.Mergeable"/>
        /// so its transition buffer is not double-applied on top of this one's own.
        /// </summary>
        void SetLedMappingTransitionBufferSuppressed(bool suppressed);
    }

    /// <summary>
    /// Outcome of an uninstall request. Only Success means the app is quitting.
    /// </summary>
    public enum UninstallResult
    {
        /// <summary>Uninstall completed and quit.</summary>
        Success,
        /// <summary>User clicked No.</summary>
        UserCancelled,
        /// <summary>Velopack failed (UAC denied, file lock, exit non-zero).</summary>
        Failed,
        /// <summary>Launch timed out.</summary>
        TimedOut,
        /// <summary>No UninstallPath available (not a Velopack install).</summary>
        NoUninstallPath
    }
}
