/*
 * Reacts to events from the rest of the view model by updating its bindable state: a universe
 * picked on the map becomes the selected universe, and patch, fader-height, show-state and
 * selection changes raise property notifications or refresh faders. Fixture information updates
 * re-run the command that loads the fixture editor. Output failures share the outputErrorShown
 * flag with the notification's cancel callback. Custom fixtures go through a dialog whose result
 * is passed on for further handling.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.Patch;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Dialogs;
using Sentry;
using RALBENOR.Midi;
using RALBENOR.Models;
using RALBENOR.Models.Enums;
using RALBENOR.Models.Universe;
using RALBENOR.ViewModels.Show;
using RALBENOR.VstPlugin;
using ReactiveUI;
using Velopack;
using CommandExecutor = RALBENOR.Utils.CommandExecutor;

namespace RALBENOR.ViewModels
{
	public partial class FixturesViewModel : RalbenorBaseViewModel, IFixturesViewModel
	{
		private int GetPatchedUniverseCount()
		{
			return jc.GetPatchedUniverseCount();
		}

        private void HandleUniversesUpdatedByMap(FixturesUniverseDescription universe)
        {
            SelectedUniverse = universe;
        }

		private void HandlePatchChanged() => UpdateFaderViewModelFaders();

		private void HandleFaderHeightChanged(double height)
		{
			this.RaisePropertyChanged(nameof(FaderHeight));
		}

		private void HandleShowStateChanged(ShowState state) => RaisePropertyChangedDirect(nameof(MasterLevel));

		private void HandleFixtureInformationUpdated(FixtureInformationEventArgs args)
		{
			CommandExecutor.ExecuteCommand(SetFixtureToFixtureEditorCommand);
		}

		private void HandleSelectedFixturesChanged()
		{
			this.RaisePropertyChanged(nameof(SelectedFixtures));
			this.RaisePropertyChanged(nameof(SelectedFaders));

			// The property notifications are raised before the patch-side selection handler runs.
			OnFixtureSelectionOnPatchChanged();
			// The other version's cue chip selection (SelectChipInCurrentTopCue) exists in no file; cue chips are not part of this page.
		}

        private void HandleOutputError()
		{
			// Repeated output errors show only one notification; the flag stays set until
			// OnNodeOutputUnavailableCancelled clears it when that notification is dismissed.
			if (outputErrorShown) return;

			DialogManager.ShowNotification(
				Localization.FindLocalizedStringOrReturnTheKey("OutputErrorTitle"),
				Localization.FindLocalizedStringOrReturnTheKey("OutputErrorMessage"),
				OnNodeOutputUnavailableCancelled);

			outputErrorShown = true;

			// Both USB and Art-Net output are switched off together, so the user has to re-enable
			// them.
			MainWindowViewModel.UsbEnabled = false;
			MainWindowViewModel.ArtNetEnabled = false;
		}

		private void OnNodeOutputUnavailableCancelled()
		{
			outputErrorShown = false;
		}

		/// <summary>
		/// True only when both fixtures list the same channel functions in the same order with the
		/// same count. For example, functions A,B against A,B give true, while A,B against B,A or
		/// against A alone give false. Two fixtures with no channels also give true.
		/// </summary>
		internal static bool HasChannelTypeSequenceCollision(FixtureRecord a, FixtureRecord b)
		{
			return a.Channels.Select(ch => ch.Metadata.Function)
				.SequenceEqual(b.Channels.Select(ch => ch.Metadata.Function));
		}

        /// <summary>
        /// A non-null toEdit opens the dialog with the fixtures matching it by name, otherwise an
        /// empty dialog opens. The same flag tells the result handler whether this is an edit.
        /// ConfigureAwait(true) resumes on the captured context, usually the UI thread.
        /// </summary>
        private async Task<CustomFixtureV2> HandleOpenCustomFixtureAsync(CustomFixtureV2? toEdit, CancellationToken cancellationToken)
        {
            var vm = toEdit is not null
                ? await Services.DialogManager.ShowCustomFixtureDialogAsync(
                    CustomFixtureProvider, FindFixturesByName(toEdit), cancellationToken).ConfigureAwait(true)
                : await Services.DialogManager.ShowCustomFixtureDialogAsync(
                    CustomFixtureProvider, cancellationToken).ConfigureAwait(true);

            return await HandleCustomFixtureDialogResultAsync(
                vm, toEdit is not null, cancellationToken).ConfigureAwait(true);
        }
    }
}
