/*
 * Handles the custom fixture editor, adds fixtures, selects the custom fixtures node, shows an
 * import notice, clears faders and applies the custom fixture edit permission. Opening the editor
 * shows a dialog whose result goes to HandleCustomFixtureDialogResultAsync. That method may open a
 * second dialog for an existing family, and then hands the chosen dialog to
 * HandleOpenNewFamilyV2DialogResultAsync. That method saves the family, unpatches deleted modes,
 * refreshes the panel and records analytics. ClearFaders asks for confirmation, then zeroes faders
 * on the UI thread.
 */
using Avalonia;
using Avalonia.Media;
using RalvoVo.Contracts.Analytics;
using RALBENOR.Commands.Core;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Logger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using RALBENOR.Commands;
using RALBENOR.Commands.Fixtures;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Models.Patch;
using RALBENOR.Data.Services;
using RALBENOR.Dialogs;
using RALBENOR.Utils;
using RALBENOR.ViewModels.Show;
using RALBENOR.Fixtures.DBNew;
using RALBENOR.Fixtures.DBNew.Tables;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using System.Collections.Immutable;
using System.Threading;

namespace RALBENOR.ViewModels
{
	public partial class FixturesViewModel : RalbenorBaseViewModel,
		IFixturesViewModel,
		IFixturePatcher
	{
		[ReactiveCommand]
		private async Task OpenCustomFixturesEditor(CancellationToken ct)
		{
			// The analytics event is recorded before the dialog opens, so it is sent even if the
			// user cancels.
			TrackFaderGroupEvent(AnalyticsEvents.CustomFixtureEditorOpened, "patch", null);

			CustomFixtureDialogViewModel dialogViewModel = await Services.DialogManager.ShowCustomFixtureDialogAsync(CustomFixtureProvider, ct).ConfigureAwait(true);
			await HandleCustomFixtureDialogResultAsync(dialogViewModel, false, ct).ConfigureAwait(true);
		}

		private async Task<CustomFixtureV2> HandleCustomFixtureDialogResultAsync(
			CustomFixtureDialogViewModel dialogViewModel,
			bool wasAdded,
			CancellationToken ct)
		{
			// When the dialog asks to open an existing family and that name matches fixtures, a
			// second dialog edits them. Only that dialog's result is saved, and the first dialog's
			// result is dropped.
			string requestedExistingName = dialogViewModel.RequestedOpenExistingName;
			if (requestedExistingName != null)
			{
				var requestedFixtures = FindFixturesByName(requestedExistingName);
				// With no match, control falls through and the first dialog's own result is
				// handled.
				if (requestedFixtures.Count > 0)
				{
					CustomFixtureDialogViewModel editDialogViewModel = await Services.DialogManager.ShowCustomFixtureDialogAsync(CustomFixtureProvider, requestedFixtures, ct).ConfigureAwait(true);
					await HandleOpenNewFamilyV2DialogResultAsync(editDialogViewModel, true, ct).ConfigureAwait(true);
					// Returns the first mode of the saved family, or null when there is no family
					// result.
					return editDialogViewModel.FamilyResult?.Modes.FirstOrDefault();
				}
			}

			await HandleOpenNewFamilyV2DialogResultAsync(dialogViewModel, wasAdded, ct).ConfigureAwait(true);
			return dialogViewModel.FamilyResult?.Modes.FirstOrDefault();
		}

		private async Task HandleOpenNewFamilyV2DialogResultAsync(
			CustomFixtureDialogViewModel dialogViewModel,
			bool wasAdded,
			CancellationToken ct = default(CancellationToken))
		{
			// Nothing is saved, unpatched or tracked unless the dialog was saved and produced a
			// family.
			if (dialogViewModel.WasSaved && dialogViewModel.FamilyResult != null)
			{
				var result = dialogViewModel.FamilyResult;
				// Modes are saved before deleted definitions are unpatched. A null command means
				// there is nothing to execute.
				CustomFixtureProvider.SaveFamilyV2(result.Modes, result.DeletedModeIds);
				var v2DeleteCmd = UnpatchFixtureDefinitions.CreateCommand(Services.FixtureStore, result.DeletedModeIds, Services.Dispatcher);
				if (v2DeleteCmd != null)
					await _commandManager.ExecuteAsync(v2DeleteCmd, ct).ConfigureAwait(true);
				// The list is refreshed after the save and the unpatch, so it shows both.
				CustomFixturesPanel.RefreshList();

				// One saved event is tracked per mode, so a family with three modes sends three
				// events.
				foreach (var mode in result.Modes)
				{
					TrackCustomFixtureSaved(mode, wasAdded);
				}
			}
		}

		public async Task AddFixtures(FixtureRecord searchItem, int qty, global::Avalonia.Media.Color color)
		{
			// The added command runs only after the fixtures have been added.
			await AddFinalFixtureAsync(searchItem, qty, color);
			CommandExecutor.ExecuteCommand(FixturesAddedCommand);
		}

		[ReactiveCommand]
		private async Task ShowHideCustomFixtures(bool show)
		{
			NameFilter = string.Empty;
			// Every manufacturer node except the custom fixtures node is deselected. This runs
			// whether show is true or false.
			foreach (Node manufacture in Manufactures)
			{
				manufacture.IsSelected = CustomFixtureProvider.IsCustomFixturesNode(manufacture);
				if (manufacture.IsSelected)
					NodeBrowserProvider.SelectedManufactureNode = manufacture;
			}

			// Only when showing does the browser switch to lights and refresh its bindings.
			if (show)
			{
				NodeBrowserProvider.CurrentDisplayMode = FixturesControlDisplayMode.Lights;
				await CommandExecutor.ExecuteCommandAsync(NodeBrowserProvider.UpdateBindingsCommand).ConfigureAwait(false);
			}
		}

		private async Task<string> ShowCustomFixturesImportedNotificationAsync(int importedCount, CancellationToken ct)
		{
			string title = Localization.FindLocalizedStringOrReturnTheKey("CustomFixtures");
			// Choosing the plural: 1 gives "Fixture", while 0 or 2 gives "Fixtures".
			string fixtureWordKey = importedCount == 1 ? "Fixture" : "Fixtures";
			string fixtureWord = Localization.FindLocalizedStringOrReturnTheKey(fixtureWordKey);
			string message = string.Format(Localization.FindLocalizedStringOrReturnTheKey("CustomFixturesHasBeenImportedFormatString"), importedCount, fixtureWord);
			await Services.DialogManager.ShowNotificationAsync(title, message, ct).ConfigureAwait(false);
			return title;
		}

		[ReactiveCommand]
		private async Task ClearFaders(CancellationToken ct)
		{
			// A missing presenter cache or an empty selection gives 0, and 0 means every fader is
			// cleared.
			var count = ((RALBENOR.Data.Models.LedMapping.ISelectionView?)_fixturePresenterCache)?.SelectedFixtureIds.Count ?? 0;
			bool clearSelectedOnly = count > 0;
			string clearTitle;
			string clearPrompt;
			string clearSubPrompt;
			// The dialog text depends on the count. With 1 it uses the _One texts, with 3 it
			// formats the _Many texts with 3, and with 0 it uses the _All texts.
			if (count == 1)
			{
				clearTitle = FindLocalizedStringOrReturnTheKey("ClearConfirmationDialogTitle_One");
				clearPrompt = FindLocalizedStringOrReturnTheKey("ClearConfirmationDialogMessage_One");
				clearSubPrompt = FindLocalizedStringOrReturnTheKey("ClearConfirmationDialogSubMessage_One");
			}
			else if (count > 1)
			{
				clearTitle = string.Format(FindLocalizedStringOrReturnTheKey("ClearConfirmationDialogTitle_Many"), count);
				clearPrompt = string.Format(FindLocalizedStringOrReturnTheKey("ClearConfirmationDialogMessage_Many"), count);
				clearSubPrompt = FindLocalizedStringOrReturnTheKey("ClearConfirmationDialogSubMessage_Many");
			}
			else
			{
				clearTitle = FindLocalizedStringOrReturnTheKey("ClearConfirmationDialogTitle_All");
				clearPrompt = FindLocalizedStringOrReturnTheKey("ClearConfirmationDialogMessage_All");
				clearSubPrompt = FindLocalizedStringOrReturnTheKey("ClearConfirmationDialogSubMessage_All");
			}

			bool clearConfirmed = await Services.DialogManager.ShowConfirmationAsync(clearTitle, clearPrompt,
				TimingProvider, ct, clearSubPrompt, true, "Ok").ConfigureAwait(true);
			if (clearConfirmed)
			{
				// Targets are collected after confirmation and copied to an array. They are the
				// faders of the selected presenters or of all presenters, and none when there is
				// no cache.
				IFaderViewModel[] targets = ((_fixturePresenterCache != null)
					? (clearSelectedOnly ? (IEnumerable<FixturePresenter>)_fixturePresenterCache.SelectedFixtures : _fixturePresenterCache.Presenters.Values)
					: Array.Empty<FixturePresenter>()).SelectMany<FixturePresenter, IFaderViewModel>(static p => p.Faders).ToArray();
				await TimingProvider.ExecuteInUIThreadAsync(delegate
				{
					for (int i = 0; i < targets.Length; i++)
					{
						// Faders already at 0 are skipped. The others go through the user-action
						// setter rather than a direct assignment.
						if (targets[i].UserValue > 0.0)
						{
							targets[i].SetFaderValueByUserAction(0.0);
						}
					}
				}, ct).ConfigureAwait(false);
			}
		}

		private async Task SetAllowCustomFixtureEdit(CancellationToken ct)
		{
			// The gate is read on the calling thread, and only the property assignment is
			// marshalled to the UI thread.
			bool gateResult = this.Services.LicenseGate.CanEditCustomFixtures;
			RALBENOR.Utils.ClaudeDebugLog.Write($"  [GateCheck] CanEditCustomFixtures={gateResult} caller=SetAllowCustomFixtureEdit");
			await this.TimingProvider.ExecuteInUIThreadAsync(() =>
			{
				this.AllowCustomFixturesEdit = gateResult;
			}, ct).ConfigureAwait(false);
		}
	}
}
