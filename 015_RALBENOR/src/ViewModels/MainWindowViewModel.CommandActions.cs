/*
 * Holds the handlers behind the main window's commands and the code that builds those commands:
 * oscillation speed and playback, favourites, breadcrumb navigation, group selection and deletion,
 * select-all and escape, footswitch wiring, the preferences dialog, output debug logging and tempo
 * updates. Most handlers read shared state first, chiefly ShowManager.LoadedShow,
 * ProgramViewModel, _fixturePresenterCache and _fixtureSelection, and return quietly when a needed
 * part is null. Show changes are sent as mutations through Services.Dispatcher, and group removal
 * goes through Services.UndoableDispatch so it can be undone. InitializeCommands must run before
 * any command property is bound or executed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using DynamicData;
using DynamicData.Aggregation;
using DynamicData.Binding;
using RALBENOR.Audio;
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.ViewModels.Show;
using RALBENOR.Avalonia.Views;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Commands.Core;
using RALBENOR.Data;
using RALBENOR.Data.Footswitch;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Data.Services;
using RALBENOR.Dialogs;
using RALBENOR.Models;
using RALBENOR.Midi;
using RALBENOR.Mutations;
using RALBENOR.Output;
using RALBENOR.Output.Footswitch;
using RALBENOR.Output.OutputDevices;
using RALBENOR.Services;
using RALBENOR.Utils;
using RALBENOR.Utils.Extensions;
using RALBENOR.ViewModels.Show;
using Microsoft.Extensions.DependencyInjection;
using Projektanker.Icons.Avalonia;
using ReactiveUI;
using Serilog;
using SkiaSharp;
namespace RALBENOR.ViewModels
{
    public partial class MainWindowViewModel : RalbenorBaseViewModel, IMainWindowViewModel, INotifyPropertyChanged, IPageNavigator, IShowSessionParticipant
    {
		private void SaveOutputConfigs()
		{
			// Serializes the current device patch to XML output configs and appends them, with the
			// known device ids from the same state, to the loaded show; with no loaded show the
			// work is done but nothing is stored.
			DevicePatchState devicePatchState = Services.DevicePatchStore.Current;
			OutputConfig[] outputConfigs = RALBENOR.Data.Adapters.OutputConfigXmlAdapter.ToXmlDtos(devicePatchState);

			RALBENOR.ViewModels.Show.IShowViewModel loadedShow = ShowManager?.LoadedShow;
			loadedShow?.AppendOutputSettings(outputConfigs, RALBENOR.Data.Adapters.OutputConfigXmlAdapter.KnownDeviceIds(devicePatchState));
		}

		private void OpenDeviceDetailInPreferences(OutputConfig config)
		{
			// A ReactiveUI command's Execute returns an observable that does nothing until
			// subscribed, so Subscribe is what triggers the navigation; it runs before the dialog
			// is shown or refocused.
			_preferencesViewModelView?.NavigateToDeviceDetailCommand.Execute(config).Subscribe();
			OpenPreferencesOnTab(0);
		}

		private void OpenPreferencesOnTab(int tabIndex)
		{
			// Sets the tab when the dialog is already open; a newly opened dialog is given the tab
			// through its view-model constructor (which the dialog's close also needs).
			IDialogService dialogService = App.ServiceProvider.GetRequiredService<IDialogService>();

			// When the dialog is already open, its view-model's tab is changed directly, because
			// the constructor argument below only reaches a newly built dialog.
			if (dialogService.IsSingletonOpen("preferences"))
			{
				IPreferencesModelView preferencesView = PreferencesViewModel;
				if (preferencesView != null)
				{
					preferencesView.TabSelectedIndex = tabIndex;
				}
			}

			// The returned task is not awaited, so this method returns while the dialog is still
			// open.
			dialogService.ShowSingletonAsync<object>(
				"preferences",
				() => new PreferencesDialog(PreferencesViewModel, tabIndex));
		}

		private void SetOutputDeviceLoggerToOutputService()
		{
			// Stays null unless debug output is on and a folder is set, so turning debugging off
			// or clearing the folder also removes any logger set earlier.
			IOutputDeviceLogger outputDeviceLogger = null;
			Preferences preferences = Preferences;

			if (preferences != null
				&& (preferences.OutputDebugActive && !string.IsNullOrEmpty(preferences.OutputDebugFolder)))
			{
				outputDeviceLogger = new FolderOutputDeviceLogger(Services.TimingProvider, Services.FilesystemProvider, preferences.OutputDebugFolder);
			}

			IOutputService outputService = OutputService;
			if (outputService != null)
			{
				outputService.OutputDeviceLogger = outputDeviceLogger;
			}
		}

		public IProgramViewModel GetCurrentProgram()
		{
			// Null when there is no program view-model, no selected bank or no selected program in
			// that bank.
			return ProgramViewModel?.SelectedBank?.SelectedProgram;
		}

		private void InitializeFootswitch()
		{
			IFootswitchService footswitchService = OutputService?.FootswitchService;

			if (footswitchService != null)
			{
				// The timing values are copied before ConfigureService so both footswitches are
				// configured with the current click-and-hold and double-click times.
				footswitchService.FootswitchClickAndHoldTimeMs = AppSettings.FootswitchClickAndHoldTimeMs;
				footswitchService.FootswitchDoubleClickTimeMs = AppSettings.FootswitchDoubleClickTimeMs;

				IFootswitchActionsContainer footswitchActionsContainer = Services.FootswitchActionsContainer;
				// The bank and program actions must be in the shared container before
				// ConfigureService runs for footswitch A and B, which both read the same
				// container.
				SetBankFootswitchActions(footswitchActionsContainer);
				SetProgramFootswitchActions(footswitchActionsContainer);

				// ActionType has no Menu, Step or Pref entry (nor the menu placeholder they used), so
				// those footswitch actions are not set.

				footswitchService.ConfigureService(AppSettings.FootswitchA, footswitchActionsContainer);
				footswitchService.ConfigureService(AppSettings.FootswitchB, footswitchActionsContainer);
			}
		}

		private void SetProgramFootswitchActions(IFootswitchActionsContainer footswitchActionsContainer)
		{
			IBanksProgramsViewModel banksProgramsViewModel = ProgramViewModel;
			if (banksProgramsViewModel != null)
			{
				// Each footswitch action wraps the view-model's existing navigation command, so a
				// footswitch press runs the same logic as the matching button; with no program
				// view-model nothing is registered.
				footswitchActionsContainer.SetAction(ActionType.LoadNextPreset, new FootswitchReactiveCommandAction(banksProgramsViewModel.NextProgramCommand));
				footswitchActionsContainer.SetAction(ActionType.LoadPreviousPreset, new FootswitchReactiveCommandAction(banksProgramsViewModel.PrevProgramCommand));
				footswitchActionsContainer.SetAction(ActionType.LoadFirstPreset, new FootswitchReactiveCommandAction(banksProgramsViewModel.FirstProgramCommand));
				footswitchActionsContainer.SetAction(ActionType.LoadLastPreset, new FootswitchReactiveCommandAction(banksProgramsViewModel.LastProgramCommand));
				footswitchActionsContainer.SetAction(ActionType.LoadRandomPreset, new FootswitchReactiveCommandAction(banksProgramsViewModel.RandomProgramCommand));
			}
		}

		private void SetBankFootswitchActions(IFootswitchActionsContainer footswitchActionsContainer)
		{
			IBanksProgramsViewModel banksProgramsViewModel = ProgramViewModel;
			if (banksProgramsViewModel != null)
			{
				// Same wrapping as the program actions, for bank navigation.
				footswitchActionsContainer.SetAction(ActionType.LoadNextBank, new FootswitchReactiveCommandAction(banksProgramsViewModel.NextBankCommand));
				footswitchActionsContainer.SetAction(ActionType.LoadPreviousBank, new FootswitchReactiveCommandAction(banksProgramsViewModel.PrevBankCommand));
				footswitchActionsContainer.SetAction(ActionType.LoadFirstBank, new FootswitchReactiveCommandAction(banksProgramsViewModel.FirstBankCommand));
				footswitchActionsContainer.SetAction(ActionType.LoadLastBank, new FootswitchReactiveCommandAction(banksProgramsViewModel.LastBankCommand));
				footswitchActionsContainer.SetAction(ActionType.LoadRandomBank, new FootswitchReactiveCommandAction(banksProgramsViewModel.RandomBankCommand));
			}
		}

		private void InitializeTogglesAndDefaults()
		{
			// The handlers are attached here, and this method calls no detach. Calling it twice
			// subscribes OnLockToggleChanged and OnInvertToggleChanged twice.
			Toggles[ToggleInstance.IsLocked].Changed += OnLockToggleChanged;
			Toggles[ToggleInstance.Invert].Changed += OnInvertToggleChanged;
			FlexiblePanelOrder = FlexiblePanelOrder.ByFillingSpace;
			OscillationSpeedIndex = 7;
		}

		private void OnLockToggleChanged(bool isLocked)
		{
			// With no loaded show the toggle change has no effect on any fader.
			RALBENOR.ViewModels.Show.IShowViewModel loadedShow = ShowManager?.LoadedShow;
			if (loadedShow != null)
			{
				// A fader's group and presenter are the fixture that holds it.
				var owners = FaderFixtureIds();
				if (SelectedFader != null)
				{
					// Locks the selected fader and every fader whose owning fixture matches the
					// selected fader's owner; if the selected fader is not in a materialised
					// presenter it has no owner, so only that fader is changed.
					loadedShow.Faders.Where((IFaderViewModel x) => x == SelectedFader || (owners.GetValueOrDefault(SelectedFader) is { } group && owners.GetValueOrDefault(x) == group)).ForEach(delegate (IFaderViewModel x)
					{
						x.IsLocked = isLocked;
					});
				}
				// Fixture presenters are only touched when the selection anchor is a fixture and
				// not a fader. Otherwise, locking a fader group would also lock every
				// selected fixture.
				if (_fixtureSelection.Anchor.HasValue
					&& !loadedShow.Faders.Any((IFaderViewModel x) => x.Id == _fixtureSelection.Anchor))
				{
					_fixturePresenterCache?.SelectedFixtures.ForEach(delegate (FixturePresenter fp)
					{
						// Applies the lock to every display fader of every selected fixture
						// presenter.
						fp.DisplayFaders.ForEach(f => f.IsLocked = isLocked);
					});
				}
			}
		}

		private void OnInvertToggleChanged(bool invert)
		{
			RALBENOR.ViewModels.Show.IShowViewModel loadedShow = ShowManager?.LoadedShow;
			if (loadedShow != null)
			{
				// A fader's group and presenter are the fixture that holds it.
				var owners = FaderFixtureIds();
				if (SelectedFader != null)
				{
					// Same rule as the lock handler: the selected fader plus all faders that share
					// its owning fixture get the new inversion.
					loadedShow.Faders.Where((IFaderViewModel x) => x == SelectedFader || (owners.GetValueOrDefault(SelectedFader) is { } group && owners.GetValueOrDefault(x) == group)).ForEach(delegate (IFaderViewModel x)
					{
						x.Inverted = invert;
					});
				}
				// As in the lock handler, presenters are only changed when the selection anchor is
				// a fixture id and not a fader id.
				if (_fixtureSelection.Anchor.HasValue
					&& !loadedShow.Faders.Any((IFaderViewModel x) => x.Id == _fixtureSelection.Anchor))
				{
					_fixturePresenterCache?.SelectedFixtures.ForEach(delegate (FixturePresenter fp)
					{
						fp.DisplayFaders.ForEach(f => f.Inverted = invert);
					});
				}
			}
		}

		// The fixture id of each materialised fader, from the presenter that holds it.
		private Dictionary<IFaderViewModel, Guid?> FaderFixtureIds()
		{
			var owners = new Dictionary<IFaderViewModel, Guid?>();
			foreach (FixturePresenter presenter in _fixturePresenterCache?.Presenters.Values ?? Enumerable.Empty<FixturePresenter>())
			{
				// Presenters whose faders are not materialised are skipped, so their faders are
				// absent from the map and count as having no owner.
				if (!presenter.AreFadersMaterialized)
				{
					continue;
				}
				foreach (IFaderViewModel fader in presenter.Faders)
				{
					// If a fader is listed by more than one presenter, the last presenter visited
					// overwrites the earlier entry.
					owners[fader] = presenter.FixtureId;
				}
			}
			return owners;
		}

		/// <summary>
		/// MemberNotNull tells nullable analysis that the listed command properties are assigned
		/// once this method returns, so later code can use them without null checks.
		/// </summary>
		[MemberNotNull(new string[] { "IncreaseSpeedCommand", "DecreaseSpeedCommand", "AddToFavouriteCommand", "RemoveFromFavouriteCommand", "OpenPreferences", "PlayOscillation", "StopOscillation", "DeleteOscillation", "StopAllOscillation", "ShowPatchCommand", "GroupDeleteCommand", "UnselectAllCommand", "ApplyPreferencesCommand", "InitializeFootswitchCommand", "MidiLearnCommand", "OpenDevicesIfRequiredCommand", "SelectTabCommand", "SetOutputDeviceLoggerToOutputServiceCommand" })]
		private void InitializeCommands()
		{
			IncreaseSpeedCommand = BuildReactiveCommand(IncreaseSpeed);
			DecreaseSpeedCommand = BuildReactiveCommand(DecreaseSpeed);
			AddToFavouriteCommand = this.BuildReactiveCommand<Tuple<Guid, int, string, string, string>>(AddToFavourite);
			RemoveFromFavouriteCommand = this.BuildReactiveCommand<string>(RemoveFromFavourite);
			SelectBankFromBreadcrumbCommand = this.BuildReactiveCommand<IBankViewModel>(SelectBankFromBreadcrumb);
			SelectProgramFromBreadcrumbCommand = this.BuildReactiveCommand<IProgramViewModel>(SelectProgramFromBreadcrumb);
			OpenPreferences = this.BuildReactiveCommand<int>(OpenPreferencesOnTab);
			PlayOscillation = this.BuildReactiveCommand<Unit, bool>(PlaySelectedOscillation);
			StopOscillation = this.BuildReactiveCommand<Unit, bool>(StopSelectedOscillation);
			DeleteOscillation = this.BuildReactiveCommand<Unit, bool>(DeleteSelectedOscillation);
			StopAllOscillation = BuildReactiveCommand(StopAllOscillations);
			ShowPatchCommand = BuildReactiveCommand(ToggleShowPatch);
			GroupDeleteCommand = BuildReactiveCommand(DeleteSelectedGroups);
			UnselectAllCommand = BuildReactiveCommand(UnselectAll);
			// Undo and Redo are created from tasks, and each can run only when the command
			// manager's CanUndo or CanRedo stream, passed through WhileStructureEditable, yields
			// true.
			UndoCommand = ReactiveCommand.CreateFromTask(Undo, WhileStructureEditable(_commandManager.WhenAnyValue(x => x.CanUndo)));
			RedoCommand = ReactiveCommand.CreateFromTask(Redo, WhileStructureEditable(_commandManager.WhenAnyValue(x => x.CanRedo)));
			SelectAllFixturesCommand = BuildReactiveCommand(SelectAllFixtures);
			EscapeCommand = BuildReactiveCommand(HandleEscape);
			MoveFadersUpCommand = BuildReactiveCommand(MoveFadersUp);
			MoveFadersDownCommand = BuildReactiveCommand(MoveFadersDown);
			// The Preferences argument is ignored; ApplyPreferences reads the current preferences
			// itself.
			ApplyPreferencesCommand = this.BuildReactiveCommand<Preferences>(_ => ApplyPreferences());
			InitializeFootswitchCommand = BuildReactiveCommand(InitializeFootswitch);
			// The remaining commands are built by their own initializers, which must run here so
			// the MemberNotNull promise for MidiLearnCommand, OpenDevicesIfRequiredCommand,
			// SelectTabCommand and SetOutputDeviceLoggerToOutputServiceCommand holds.
			InitializeMidiLearnCommand();
			InitializeOpenDevicesIfRequiredCommand();
			InitializeSelectTabCommand();
			InitializeSetOutputDeviceLoggerToOutputServiceCommand();
		}

		private void IncreaseSpeed()
		{
			// Steps the speed index forward and wraps to 0 past the last entry: with 10 speeds,
			// index 3 becomes 4 and index 9 becomes 0.
			int index = ((OscillationSpeedIndex >= AppConstraints.OscillationSpeeds.Count - 1) ? (OscillationSpeedIndex = 0) : (OscillationSpeedIndex + 1));
			OscillationSpeedIndex = index;
			IOscillatorViewModel oscillatorViewModel = OscillationManager?.Selected;
			if (oscillatorViewModel != null)
			{
				// The speed is looked up by the same index in OscillationSpeedCalculated, so that
				// list must be at least as long as OscillationSpeeds; without a selected
				// oscillator only the index changes.
				oscillatorViewModel.Speed = AppConstraints.OscillationSpeedCalculated[index];
			}
		}

		private void DecreaseSpeed()
		{
			// Steps backward and wraps to the last entry: with 10 speeds, index 0 becomes 9 and
			// index 4 becomes 3.
			int index = ((OscillationSpeedIndex <= 0) ? (AppConstraints.OscillationSpeeds.Count - 1) : (OscillationSpeedIndex - 1));
			OscillationSpeedIndex = index;
			IOscillatorViewModel oscillatorViewModel = OscillationManager?.Selected;
			if (oscillatorViewModel != null)
			{
				oscillatorViewModel.Speed = AppConstraints.OscillationSpeedCalculated[index];
			}
		}

		private void AddToFavourite(Tuple<Guid, int, string, string, string> fvm)
		{
			Log.Debug("AddToFavouriteCommand");
		}

		private void SelectBankFromBreadcrumb(IBankViewModel bank)
		{
			if (ProgramViewModel == null)
			{
				// Without a program view-model the breadcrumb click is ignored.
				return;
			}
			ProgramViewModel.SelectedBank = bank;
		}

		private void SelectProgramFromBreadcrumb(IProgramViewModel program)
		{
			if (ProgramViewModel?.SelectedBank == null)
			{
				// A program can only be chosen inside the currently selected bank, so with no
				// selected bank the click is ignored.
				return;
			}
			ProgramViewModel.SelectedBank.SelectedProgram = program;
		}

		private void RemoveFromFavourite(string favouriteKey)
		{
			// The key is groupId_id_name_presenterName; name is taken between the second and the
			// last underscore, so it may itself contain underscores, but the presenter name may
			// not.
			int firstUnderscore = favouriteKey.IndexOf("_");
			int secondUnderscore = favouriteKey.IndexOf("_", firstUnderscore + 1);
			int lastUnderscore = favouriteKey.LastIndexOf("_");
			// For example "G_3_Front_Wash_Left" gives groupId G, id 3, name "Front_Wash" and
			// presenter "Left". A key with no underscore makes the span length -1 and throws, and
			// a non-Guid or non-integer part throws from Parse.
			Guid groupId = Guid.Parse(favouriteKey.AsSpan(0, firstUnderscore));
			int id = int.Parse(favouriteKey.Substring(firstUnderscore + 1, secondUnderscore - firstUnderscore - 1));
			string name = favouriteKey.Substring(secondUnderscore + 1, lastUnderscore - secondUnderscore - 1);
			string presenterName = favouriteKey.Substring(lastUnderscore + 1);
			FixturesViewModel.OnRemoveFromFavourite(groupId, id, name, presenterName);
			Log.Debug("RemoveFromFavouriteCommand");
		}

		private bool StopSelectedOscillation(Unit a)
		{
			// True only when a selected program exists and its group manager reports that it
			// stopped the selection; any missing link gives false.
			return ProgramViewModel?.SelectedBank?.SelectedProgram?.GroupManager.StopSelected() == true;
		}

		private bool PlaySelectedOscillation(Unit a)
		{
			return ProgramViewModel?.SelectedBank?.SelectedProgram?.GroupManager.PlaySelected() == true;
		}

		private bool DeleteSelectedOscillation(Unit a)
		{
			ProgramViewModel?.SelectedBank?.SelectedProgram?.GroupManager.DeleteSelected();
			// Returns true even when there is no selected program and nothing was deleted.
			return true;
		}

		private void StopAllOscillations()
		{
			// Sets every group in the selected program to not running; does nothing without a
			// selected program.
			ProgramViewModel?.SelectedBank?.SelectedProgram?.GroupManager.RunAll(isRunning: false);
		}

		/// <summary>
		/// Toggles between the fixtures tab and the faders tab. Entering the fixtures tab clears the
		/// node filter and selection, so the patch view opens unfiltered.
		/// </summary>
		private void ToggleShowPatch()
		{
			if (TabSelectedIndex != (int)TabsType.Fixtures)
			{
				TabSelectedIndex = (int)TabsType.Fixtures;
				// The filter and selected node are reset only when switching to the fixtures tab;
				// switching back to faders leaves them as they are.
				FixturesViewModel.NodeBrowserProvider.NameFilter = string.Empty;
				FixturesViewModel.NodeBrowserProvider.SelectedNode = null;
			}
			else
			{
				TabSelectedIndex = (int)TabsType.Faders;
			}
		}

		private void DeleteSelectedGroups()
		{
			GroupsPanel.DeleteSelectedGroups();
		}

		private void ConfirmGroupDelete(IReadOnlyList<IFixturesLogicalGroupViewModel> groups)
		{
			// An empty list shows no confirmation dialog.
			if (groups.Count == 0)
			{
				return;
			}
			string okBtnText = Localization.FindLocalizedStringOrReturnTheKey("DeleteGroups");
			// The message lists the group names joined by commas on the line after the localized
			// question; a missing localization key shows the key itself.
			string content = Localization.FindLocalizedStringOrReturnTheKey("AreYouSureYouWantToDeleteSelectedGroup") + Environment.NewLine + string.Join(", ", groups.Select((IFixturesLogicalGroupViewModel x) => x.Name));
			DialogManager.ShowConfirmation(okBtnText, content, delegate
			{
				// Deletion only happens on confirm; the cancel delegate does nothing.
				GroupDelete(groups);
			}, delegate
			{
			}, null, "Delete");
		}

		public void GroupDelete(IEnumerable<IFixturesLogicalGroupViewModel> groups)
		{
			List<Guid> ids = groups.Select((IFixturesLogicalGroupViewModel x) => x.Id).ToList();
			// All ids go into one undoable bundle, so one undo restores every removed group; an
			// empty selection sends nothing.
			if (ids.Count != 0)
			{
				new RALBENOR.Mutations.Fixture.RemoveGroupsBundle(ids).SendAsUndoable(Services.UndoableDispatch, Services.Dispatcher);
			}
		}

        private void ClearHighlightsAndMidiSelection()
        {
            // Leaves the fixture selection itself unchanged, unlike UnselectAll.
            ClearFaderHighlights();
            // A group's IsSelected is read-only: it follows the fixture selection (GroupSelectionProjection).

            // Revert all buttons
            foreach (RalbenorKnob knob in _midiControls.Values)
            {
                // Null entries in the knob and button maps are skipped.
                if (knob != null)
                {
                    knob.IsSelected = false;
                }
            }

            foreach (RalbenorButton button in _midiButtons.Values)
            {
                if (button != null)
                {
                    button.IsSelected = false;
                }
            }
        }

		private void ClearFaderHighlights()
        {
            IReadOnlyList<IFaderViewModel> faders = ShowManager?.LoadedShow?.Faders;
            if (faders != null)
            {
                foreach (IFaderViewModel item in faders)
                {
                    item.IsHighlighted = false;
                }
            }
        }

        /// <summary>
        /// Unlike ClearHighlightsAndMidiSelection, this also clears the fixture selection itself,
        /// not just highlights, groups and knob or button states.
        /// </summary>
        private void UnselectAll()
        {
            // Clearing the presenter cache selection is the step that separates this from
            // ClearHighlightsAndMidiSelection; the rest repeats that method's steps.
            _fixturePresenterCache?.ClearSelection();
            ClearFaderHighlights();
            // A group's IsSelected is read-only: it follows the fixture selection (GroupSelectionProjection).

            // Revert all buttons
            foreach (RalbenorKnob knob in _midiControls.Values)
            {
                if (knob != null)
                {
                    knob.IsSelected = false;
                }
            }

            foreach (RalbenorButton button in _midiButtons.Values)
            {
                if (button != null)
                {
                    button.IsSelected = false;
                }
            }
        }

        private void SelectAllFixtures()
        {
            if (_fixturePresenterCache == null)
            {
                return;
            }
            // On the fixtures tab, with a real universe selected, select-all is limited to presenters
            // live in that universe. int.MaxValue marks a universe entry that does not filter, so in that
            // case every address is kept in address order.
            IReadOnlyList<Guid> readOnlyAddressOrder = _fixtureSelection.AddressOrder;
            // Filtering needs the concrete FixturesViewModel for SelectedUniverse; through any
            // other implementation the full address order is used.
            if (TabSelectedIndex == (int)TabsType.Fixtures && _fixturesViewModel is FixturesViewModel fixturesViewModel)
            {
                RALBENOR.Models.Universe.FixturesUniverseDescription selectedUniverse = fixturesViewModel.SelectedUniverse;
                if (selectedUniverse != null && selectedUniverse.UniverseNumber != int.MaxValue)
                {
                    // Ids without a cached presenter are dropped here, along with presenters in
                    // other universes; the original address order is kept.
                    readOnlyAddressOrder = (from x in readOnlyAddressOrder
                                            where _fixturePresenterCache.Presenters.TryGetValue(x, out var presenter) && presenter.Record.Universe == selectedUniverse.UniverseNumber
                                            select x).ToList();
                }
            }
            _fixtureSelection.SelectAll(readOnlyAddressOrder);
        }

		public bool ReturnToStepSet()
		{
			// Delegates to the fixture selection, which decides and reports whether it returned to
			// the step set.
			return _fixtureSelection.ReturnToStepSet();
		}

        /// <summary>
        /// The first escape only turns off active display routings. A second escape clears the
        /// selection, and on the LED mapping tab also clears the LED mapping selection.
        /// </summary>
        private void HandleEscape()
        {
            // When routings were on, this press only turns them off and the selection is kept.
            if (TryDisableDisplayRoutings())
            {
                return;
            }
            UnselectAll();
            if (TabSelectedIndex == (int)TabsType.LedMapping)
            {
                // The LED mapping selection is cleared only on that tab and only after the general
                // unselect.
                LedMappingPageViewModel?.ClearAllSelection();
            }
        }

		private bool TryDisableDisplayRoutings()
		{
			IConfigurationStore rawConfigStore = _configStore;
			// No configuration store counts as no routing to disable, so escape goes on to clear
			// the selection.
			if (rawConfigStore == null)
				return false;

			var current = rawConfigStore.Current;
			// Builds a full copy of the list in the same order, turning off each enabled routing
			// and keeping the rest: [A on, B off] becomes [A off, B off] and returns true.
			var disabled = new List<DisplayRouting>(current.DisplayRoutings.Count);
			bool anyEnabled = false;

			foreach (var routing in current.DisplayRoutings)
			{
				if (routing.Enabled)
				{
					disabled.Add(routing with { Enabled = false });
					anyEnabled = true;
				}
				else
				{
					disabled.Add(routing);
				}
			}

			// When nothing was enabled no mutation is dispatched and false lets the caller
			// continue.
			if (!anyEnabled)
				return false;

			// The whole updated list is dispatched as one mutation rather than one per routing.
			Services.Dispatcher.Dispatch(new RALBENOR.Mutations.Show.SetDisplayRoutings(
				new ImmutableListWithValueSemantics<DisplayRouting>(disabled)));
			return true;
		}

		private void MoveFadersUp()
		{
			MoveSelectedFaders(1);
		}

		private void MoveFadersDown()
		{
			MoveSelectedFaders(-1);
		}

		private void MoveSelectedFaders(int delta)
		{
			IEnumerable<IFaderViewModel> faders = FixturesViewModel?.SelectedFaders;
			if (faders != null)
			{
				foreach (IFaderViewModel item in faders)
				{
					// Each selected fader's user value moves by delta, +1 for up and -1 for down,
					// through the user-action path.
					item.SetFaderValueByUserAction(item.UserValue + delta);
				}
			}
		}

        public void OnListPointerPressed()
        {
            // A click on empty list space is passed to the selection model as an empty click.
            _fixtureSelection.ClickEmpty();
        }

        private void ToggleGroupSelection(IFixturesLogicalGroupViewModel group)
        {
            if (_fixturePresenterCache == null)
            {
                return;
            }
            // The clicked group becomes the range start before its selection flips, so a later
            // range selection begins from it.
            GroupsPanel?.SetRangeStart(group);
            // The group's IsSelected reflects the current fixture selection, so selected groups
            // are deselected and the rest selected.
            if (group.IsSelected)
            {
                _fixturePresenterCache.DeselectGroup(group.Id);
            }
            else
            {
                _fixturePresenterCache.SelectGroup(group.Id);
            }
            // After each group selection change the LED mapping page is told to reselect from the
            // fixtures.
            CommandExecutor.ExecuteCommand(LedMappingPageViewModel.SelectFromFixturesCommand);
        }

        private void RenameGroup(Guid groupId, string name)
        {
            // Only the name is changed; the null argument is passed for the remaining metadata.
            Services.Dispatcher.Dispatch(new RALBENOR.Mutations.Fixture.UpdateGroupMetadataMutation(groupId, name, null));
        }

        private void SelectGroups(IReadOnlyCollection<IFixturesLogicalGroupViewModel> groups)
        {
            if (_fixturePresenterCache == null)
            {
                return;
            }
            // Clearing first makes the given groups replace the selection instead of adding to it;
            // an empty collection leaves nothing selected.
            _fixturePresenterCache.ClearSelection();
            foreach (IFixturesLogicalGroupViewModel group in groups)
            {
                _fixturePresenterCache.SelectGroup(group.Id);
            }
            CommandExecutor.ExecuteCommand(LedMappingPageViewModel.SelectFromFixturesCommand);
        }

        private void SelectOnlyGroup(IFixturesLogicalGroupViewModel group)
        {
            // With no presenter cache nothing is selected, but the LED mapping command still runs.
            _fixturePresenterCache?.SelectOnlyGroup(group.Id);
            CommandExecutor.ExecuteCommand(LedMappingPageViewModel.SelectFromFixturesCommand);
        }

        public IEnumerable<FixturePresenter> GetFixturesFromGroup(IFixturesLogicalGroupViewModel group)
        {
            if (_fixturePresenterCache != null)
            {
                // Fixtures without a presenter are dropped by OfType, and ToArray returns a
                // snapshot that later cache changes do not alter.
                return group.Fixtures.Select(FindPresenter).OfType<FixturePresenter>().ToArray();
            }
            return Array.Empty<FixturePresenter>();
        }

		private void OnTempoTimeUpdated(TimeInfo time)
		{
			// A tempo of zero or below is ignored, so a stopped or unknown clock leaves the master
			// speed unchanged.
			if (time.bpm > 0.0)
			{
				Services.Dispatcher.Dispatch(new RALBENOR.Mutations.Show.SetMasterSpeed(time.bpm));
			}
		}

        public void OnVstTimeUpdate(TimeInfo time)
        {
            // Here the tempo is passed to the DAW tempo source rather than dispatched as a
            // mutation; it is ignored when zero or below or when that service or its DawTempo is
            // null.
            if (time.bpm > 0)
            {
                Services.MergeInitializationService?.DawTempo?.Play(time.bpm);
            }
        }
    }
}
