/*
 * Exposes the main window's bindable state for Live/Edit mode, blind output, the four automation
 * switches, the save and unsaved-changes pills, the MIDI-turned-on notice and the clear button.
 * Getters mostly compute values on each read from services such as the mode service, config store,
 * persistence service and localization. Setters route changes back into those services and then
 * raise change notifications by hand. Timers run on Services.Schedulers.Time and deliver their
 * results on RxApp.MainThreadScheduler. Each pending timer is held in a field whose Disposable is
 * reassigned to replace or drop it, and long-lived subscriptions are added to Disposables.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Windows.Input;
using RALBENOR.Avalonia.Views;
using RALBENOR.Mutations;
using RALBENOR.Mutations.Show;
using RALBENOR.Utils.Extensions;
using RalvoVo.Contracts.Analytics;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;

namespace RALBENOR.ViewModels
{
	public partial class MainWindowViewModel : RalbenorBaseViewModel, IMainWindowViewModel, RALBENOR.Data.Services.IPageNavigator, RALBENOR.Data.Services.IShowSessionParticipant
	{
		public FlexiblePanelOrder FlexiblePanelOrder
		{
			get => _panelOrder;
			set =>
				this.RaiseAndSetIfChanged(ref _panelOrder, value);
		}

		/// <summary>
		/// The value is pushed to every fader of the loaded show even when it is unchanged, because
		/// RaiseAndSetIfChanged only suppresses the notification. With no show loaded, the value is
		/// only stored.
		/// </summary>
		public bool ShowPercent
		{
			get => _showPercent;
			set
			{
				this.RaiseAndSetIfChanged(ref _showPercent, value);
				var faders = ShowManager?.LoadedShow?.Faders;
				if (faders != null)
				{
					foreach (var fader in faders)
					{
						fader.ShowPercent = value;
					}
				}
			}
		}

		public bool HideLedMappedFixtures
		{
			get => _hideLedMappedFixtures;
			set
			{
				// The guard makes sure the persisted setting and the layout service are touched
				// only on a real change. The layout service may be null, in which case only the
				// flag and the setting update.
				if (_hideLedMappedFixtures != value)
				{
					this.RaiseAndSetIfChanged(
						ref _hideLedMappedFixtures, value);

					AppSettings.HideLedMappedFixtures = value;

					_fixtureLayoutService
						?.UpdateHideLedMapped(value);
				}
			}
		}

		public RALBENOR.Data.IAppSettings AppSettings =>
			_appSettings;

		private RALBENOR.Services.ISentryContextManager
			SentryContextManager =>
				_sentryContextManager;

		private RALBENOR.Data.ITempoCalculator TempoCalculator =>
			_tempoCalculator;

		public RALBENOR.ViewModels.Controls.FaderAttributes.
			IFaderAttributeViewModel FaderAttributeViewModel =>
				_faderAttributeViewModel;

		// The 3-D visualiser is out of the build.

		public RALBENOR.ViewModels.Controls.IOscillationLibraryViewModel
			OscillationLibrary =>
			_oscillationLibraryViewModel;

		/// <summary>
		/// Returns false when there is no config store. Otherwise LiveOverride.IsHeld decides,
		/// using the current mode, a probe mutation, and the current and committed configurations.
		/// </summary>
		private bool IsLiveOverride(
			RALBENOR.Mutations.ILiveOverrideMutation mut) =>
			_configStore is { } store
			&& RALBENOR.Mutations.LiveOverride.IsHeld(Services.ModeService.CurrentMode, mut, store.Current, store.Committed);

		/// <summary>
		/// Each override flag builds a fresh probe mutation with the value true, so the question
		/// asked is whether enabling that feature counts as a held override.
		/// </summary>
		public bool IsOscillatorLiveOverride =>
			IsLiveOverride(new SetOscillatorEnabled(true));

		public bool IsAudioLiveOverride =>
			IsLiveOverride(new SetAudioEnabled(true));

		public bool IsMidiLiveOverride =>
			IsLiveOverride(new SetMidiEnabled(true));

		public bool IsVstLiveOverride =>
			IsLiveOverride(new SetVstEnabled(true));

		/// <summary>Sends an automation switch change as an undoable bundle.</summary>
		private void ApplyAutomationSwitch(
			RALBENOR.Mutations.Show.AutomationSwitch sw, bool enabled)
		{
			// The bundle goes through both the undoable dispatch and the plain dispatcher, so the
			// switch change lands on the undo stack.
			new RALBENOR.Mutations.Show.AutomationSwitchBundle(sw, enabled)
				.SendAsUndoable(
					Services.UndoableDispatch,
					Services.Dispatcher);
		}

		public bool IsOscillatorEnabled
		{
			// With no config store, the switch reads as enabled, and the setter below does
			// nothing.
			get => _configStore?.Current.IsOscillatorEnabled ?? true;
			set
			{
				if (_configStore is { } store
					&& store.Current.IsOscillatorEnabled != value)
				{
					ApplyAutomationSwitch(
						RALBENOR.Mutations.Show.AutomationSwitch.Oscillator,
						value
					);
					// The value lives in the config store rather than in a field, so the
					// notification is raised by hand after sending the bundle. The getter then
					// reports whatever store.Current holds at that moment.
					this.RaisePropertyChanged(nameof(IsOscillatorEnabled));
					// The analytics payload records which switch changed and its new value. The
					// other three switches follow the same pattern with their own type label.
					TrackEvent(AnalyticsEvents.AutomationToggled,
						"automation",
						new Dictionary<string, object?>
						{
							["type"] = "oscillator",
							["enabled"] = value
						},
						null);
				}
			}
		}

		/// <summary>
		/// Same flow as the oscillator switch, applied to AutomationSwitch.Audio.
		/// </summary>
		public bool IsAudioEnabled
		{
			get => _configStore?.Current.IsAudioEnabled ?? true;
			set
			{
				if (_configStore is { } store
					&& store.Current.IsAudioEnabled != value)
				{
					ApplyAutomationSwitch(
						RALBENOR.Mutations.Show.AutomationSwitch.Audio,
						value
					);
					this.RaisePropertyChanged(nameof(IsAudioEnabled));
					TrackEvent(AnalyticsEvents.AutomationToggled,
						"automation",
						new Dictionary<string, object?>
						{
							["type"] = "audio",
							["enabled"] = value
						},
						null);
				}
			}
		}

		/// <summary>
		/// Same flow as the oscillator switch, applied to AutomationSwitch.Midi.
		/// </summary>
		public bool IsMidiEnabled
		{
			get => _configStore?.Current.IsMidiEnabled ?? true;
			set
			{
				if (_configStore is { } store
					&& store.Current.IsMidiEnabled != value)
				{
					ApplyAutomationSwitch(
						RALBENOR.Mutations.Show.AutomationSwitch.Midi,
						value
					);
					this.RaisePropertyChanged(nameof(IsMidiEnabled));
					TrackEvent(AnalyticsEvents.AutomationToggled,
						"automation",
						new Dictionary<string, object?>
						{
							["type"] = "midi",
							["enabled"] = value
						},
						null);
				}
			}
		}

		/// <summary>
		/// Same flow as the oscillator switch, applied to AutomationSwitch.Vst.
		/// </summary>
		public bool IsVstEnabled
		{
			get => _configStore?.Current.IsVstEnabled ?? true;
			set
			{
				if (_configStore is { } store
					&& store.Current.IsVstEnabled != value)
				{
					ApplyAutomationSwitch(
						RALBENOR.Mutations.Show.AutomationSwitch.Vst,
						value
					);
					this.RaisePropertyChanged(nameof(IsVstEnabled));
					TrackEvent(AnalyticsEvents.AutomationToggled,
						"automation",
						new Dictionary<string, object?>
						{
							["type"] = "vst",
							["enabled"] = value
						},
						null);
				}
			}
		}

		public RALBENOR.Data.Services.IModeService ModeService =>
			Services.ModeService;

		public bool IsInEditMode =>
			ModeService.CurrentMode == RALBENOR.Data.Enums.RalbenorMode.Edit;

		public bool IsInLiveMode =>
			ModeService.CurrentMode == RALBENOR.Data.Enums.RalbenorMode.Live;

		/// <summary>Segment opacity for the Live option.</summary>
		public double LiveSegmentOpacity => IsInEditMode ? 0.4 : 1.0;

		/// <summary>Segment opacity for the Edit option.</summary>
		public double EditSegmentOpacity => IsInEditMode ? 1.0 : 0.4;

		/// <summary>
		/// The Live segment counts as selected whenever the mode is not Edit, which is broader than
		/// IsInLiveMode.
		/// </summary>
		public string LiveSegmentAutomationName =>
			AutomationName("RalbenorModeLive", !IsInEditMode);

		public string EditSegmentAutomationName =>
			AutomationName("RalbenorModeEdit", IsInEditMode);

		/// <summary>
		/// The semantic name is looked up by key. When the segment is selected, that name is passed
		/// as argument 0 into the localized "selected" format string; otherwise it is returned
		/// unchanged.
		/// </summary>
		private string AutomationName(string semanticKey, bool selected)
		{
			var semantic = Localization.FindLocalizedStringOrReturnTheKey(semanticKey);
			return selected
				? string.Format(
					CultureInfo.CurrentCulture,
					Localization.FindLocalizedStringOrReturnTheKey(
						"LiveEditPillSelected"
					),
					semantic)
				: semantic;
		}

		/// <summary>
		/// Blind toggle for the header pill. Only a real change of the flag notifies.
		/// </summary>
		public bool IsBlind
		{
			get => ModeService.IsBlind;
			set
			{
				// Returning early keeps SetBlind and the notification from firing when the flag
				// already matches.
				if (ModeService.IsBlind == value)
				{
					return;
				}

				ModeService.SetBlind(value);
				this.RaisePropertyChanged(nameof(IsBlind));
			}
		}

		/// <summary>
		/// Number of dirty program documents.
		/// </summary>
		public int DirtyProgramCount =>
			Services.Dispatcher.DirtyPrograms().Count;

		/// <summary>
		/// Recounted from the dispatcher on every read; nothing is cached.
		/// </summary>
		public bool HasDirtyPrograms =>
			DirtyProgramCount > 0;

		/// <summary>
		/// The setter is private, so only this class can assign the command, and it stays null
		/// until then. The same holds for the other nullable command properties below.
		/// </summary>
		public ICommand? ToggleModeCommand
		{
			get => _toggleModeCommand;
			private set => _toggleModeCommand = value;
		}

		public ICommand? SaveCommand
		{
			get => _saveCommand;
			private set => _saveCommand = value;
		}

		public ICommand? EnterEditCommand
		{
			get => _enterEditCommand;
			private set => _enterEditCommand = value;
		}

		public ICommand? EnterLiveCommand
		{
			get => _enterLiveCommand;
			private set => _enterLiveCommand = value;
		}

		public ICommand? ToggleBlindCommand
		{
			get => _toggleBlindCommand;
			private set => _toggleBlindCommand = value;
		}

		/// <summary>
		/// Each tooltip combines a localized key with its keyboard gesture through
		/// FormatShortcutTooltip.
		/// </summary>
		public string LiveTooltip =>
			FormatShortcutTooltip(
				"LiveEditPillLiveTooltip",
				RALBENOR.Services.ShortcutService.Gestures.EnterLive
			);

		public string EditTooltip =>
			FormatShortcutTooltip(
				"LiveEditPillEditTooltip",
				RALBENOR.Services.ShortcutService.Gestures.EnterEdit
			);

		public string BlindTooltip =>
			FormatShortcutTooltip(
				"LiveEditBlindTooltip",
				RALBENOR.Services.ShortcutService.Gestures.ToggleBlind
			);

		/// <summary>
		/// _saveFailedReason fills argument 0 of the localized format. ShowSaveFailedPill sets the
		/// reason before raising this property's change.
		/// </summary>
		public string SaveFailedTooltip =>
			string.Format(CultureInfo.CurrentCulture,
				Localization.FindLocalizedStringOrReturnTheKey("LiveEditSaveFailedTooltip"),
				_saveFailedReason);

		public ICommand? DismissSaveFailedCommand
		{
			get => _dismissSaveFailedCommand;
			private set => _dismissSaveFailedCommand = value;
		}

		public string? SavedPillTooltip
		{
			get
			{
				// Outside Live mode there is no tooltip, so null is returned.
				if (ModeService.CurrentMode != RALBENOR.Data.Enums.RalbenorMode.Live)
				{
					return null;
				}

				return Localization.FindLocalizedStringOrReturnTheKey("LiveEditSaveLiveTooltip");
			}
		}

		public string? SaveButtonTooltip
		{
			get
			{
				var baseTip = Localization.FindLocalizedStringOrReturnTheKey("SaveProgramButtonToolTip");
				// Until ShowSavedPill has set LastSavedText, only the base tooltip shows. After
				// that, the formatted last-saved time is appended in parentheses after two spaces.
				if (LastSavedText == null)
				{
					return baseTip;
				}
				var lastSaved = string.Format(CultureInfo.CurrentCulture,
					Localization.FindLocalizedStringOrReturnTheKey("LiveEditLastSaved"),
					LastSavedText);
				return $"{baseTip}  ({lastSaved})";
			}
		}

		/// <summary>
		/// The command is created on first read and cached in its field, so every later read
		/// returns the same instance.
		/// </summary>
		public ICommand DismissMidiTurnedOnNotice =>
			_dismissMidiTurnedOnNotice ??= ReactiveCommand.Create(
				DismissNotice
			);

		/// <summary>
		/// The command's bool parameter is forwarded to PauseOrResumeMidiNotice.
		/// </summary>
		public ICommand HoldMidiTurnedOnNotice =>
			_holdMidiTurnedOnNotice ??= ReactiveCommand.Create<bool>(
				PauseOrResumeMidiNotice
			);

		private void SetupVstLearnWorkaroundSubscription()
		{
			// Without a learn service, nothing is subscribed. Refused maps are handled on the UI
			// thread, and the subscription is disposed together with Disposables.
			var learnService = Services.VstLearnService;
			if (learnService == null)
			{
				return;
			}

			learnService.MapsRefused
				.ObserveOn(ReactiveUI.RxApp.MainThreadScheduler)
				.Subscribe(NotifyRefusedMaps)
				.AddToCompositeDisposable(Disposables);
		}

		private void SetupBundledVstIntroductionSubscription()
		{
			// GetRequiredService throws if the deployment service is not registered. A null
			// bundled source id means no introduction is watched.
			var sourceId = App.ServiceProvider
				.GetRequiredService<RALBENOR.Data.Services.IVstDeploymentService>()
				.BundledSourceId;
			if (sourceId == null)
			{
				return;
			}

			// Take(1) means only the first introduction of the bundled plugin publishes the
			// curated mappings; later introductions are ignored.
			VstConnector.PluginIntroduced
				.Where(p => p.SourceId == sourceId)
				.Take(1)
				.ObserveOn(ReactiveUI.RxApp.MainThreadScheduler)
				.Subscribe(_ => PublishCuratedLocalMappings())
				.AddToCompositeDisposable(Disposables);
		}

		private void ShowMidiTurnedOnNotice()
		{
			// Showing the notice always resets the remaining time to the full duration before the
			// countdown starts.
			IsMidiTurnedOnNoticeShown = true;
			_midiNoticeRemaining = MidiNoticeDuration;
			StartNoticeCountdown();
		}

		/// <summary>
		/// Starts (or restarts) the self-dismissing notice's countdown with the remaining duration.
		/// </summary>
		private void StartNoticeCountdown()
		{
			// A remaining time at or below zero becomes a zero delay, so the timer fires at once.
			// For example, -0.5 s gives a delay of 0.
			var delay = _midiNoticeRemaining > TimeSpan.Zero
				? _midiNoticeRemaining
				: TimeSpan.Zero;
			// The start time comes from the same scheduler that drives the timer, so both share
			// one clock.
			_midiNoticeStartedAt = Services.Schedulers.Time.Now;
			_midiNoticeCountdown.Disposable = Observable
				.Timer(delay, Services.Schedulers.Time)
				.ObserveOn(ReactiveUI.RxApp.MainThreadScheduler)
				.Subscribe(OnMidiTurnedOnNoticeTimerElapsed);
		}

		private void DismissNotice()
		{
			// The countdown is dropped before the notice is hidden, so its callback cannot arrive
			// for a dismissed notice.
			_midiNoticeCountdown.Disposable = Disposable.Empty;
			IsMidiTurnedOnNoticeShown = false;
		}

		/// <summary>
		/// Shows the brief confirmation pill, then reverts it after two seconds.
		/// </summary>
		private void ShowSavedPill(bool progSelected, int savedCount)
		{
			// If no program is selected, the text is the setup-saved string. Otherwise 1 uses the
			// _One key, 3 formats the _Many key with 3, and 0 uses the plain string.
			SavedPillText = !progSelected
				? Localization.FindLocalizedStringOrReturnTheKey("LiveEditSetupSaved")
				: savedCount > 0
					? string.Format(
						CultureInfo.CurrentCulture,
						Localization.FindLocalizedStringOrReturnTheKey(savedCount == 1
							? "LiveEditSaved_One"
							: "LiveEditSaved_Many"),
						savedCount)
					: Localization.FindLocalizedStringOrReturnTheKey("LiveEditSavedPlain");
			// The tooltip depends on the mode, so it is refreshed each time the pill appears.
			this.RaisePropertyChanged(nameof(SavedPillTooltip));

			// The scheduler's time is converted to local time and formatted with the "t"
			// short-time pattern for the current culture.
			var savedTime = Services.Schedulers.Time.Now;
			savedTime = savedTime.ToLocalTime();
			LastSavedText = savedTime.ToString("t", CultureInfo.CurrentCulture);
			// The failure pill is hidden so that the two pills never show together.
			IsSaveFailedPillVisible = false;
			IsSavedPillVisible = true;
			// The two-second revert timer takes the place of any earlier one held in
			// _savedPillRevert.
			_savedPillRevert.Disposable = Observable.Timer(
					TimeSpan.FromSeconds(2), Services.Schedulers.Time)
				.ObserveOn(ReactiveUI.RxApp.MainThreadScheduler)
				.Subscribe(
					OnSavedPillTimerElapsed
				);
		}

		private void ShowSaveFailedPill(string reason)
		{
			// A failure drops the pending revert and hides the saved pill. The reason is stored
			// before the tooltip notification so that bindings read the new text.
			_savedPillRevert.Disposable = Disposable.Empty;
			IsSavedPillVisible = false;
			_saveFailedReason = reason;
			this.RaisePropertyChanged(nameof(SaveFailedTooltip));
			IsSaveFailedPillVisible = true;
		}

		public ICommand DismissLiveJumpNoticeCommand
		{
			get => _dismissLiveJumpNoticeCommand;
			private set => _dismissLiveJumpNoticeCommand = value;
		}

		public ICommand DiscardAllCommand
		{
			get => _discardAllCommand;
			private set => _discardAllCommand = value;
		}

		public ICommand ReviewChangesCommand
		{
			get => _reviewChangesCommand;
			private set => _reviewChangesCommand = value;
		}

		/// <summary>
		/// Formatted unsaved-changes count displayed in the pill. When IsAnyDirty is false
		/// the count is zero and the pill shows only the label.
		/// </summary>
		public string UnsavedPillText
		{
			get
			{
				// When nothing is dirty, the count is forced to zero even if the mode service
				// reports changes. For example, dirty with a count of 1 uses the _One key, and
				// dirty with 4 formats the _Many key with 4.
				var count = IsAnyDirty
					? Services.ModeService.UnsavedChangeCount
					: 0;

				if (count == 0)
				{
					return Localization.FindLocalizedStringOrReturnTheKey("LiveEditUnsavedChanges_NoCount");
				}

				var key = count == 1
					? "LiveEditUnsavedChanges_One"
					: "LiveEditUnsavedChanges_Many";

				var message = Localization.FindLocalizedStringOrReturnTheKey(key);
				return string.Format(CultureInfo.CurrentCulture, message, count);
			}
		}

		/// <summary>True when any program document is dirty. Drives pill visibility.</summary>
		public bool IsAnyDirty =>
			_showPersistenceService.IsAnyDirty;

		/// <summary>
		/// Unsaved pill visible whenever there are dirty programs in edit mode.
		/// </summary>
		public bool IsUnsavedPillVisible =>
			IsInEditMode && IsAnyDirty;

		/// <summary>
		/// True when the unsaved pill is visible and there are changes to review.
		/// </summary>
		public bool CanReviewChanges =>
			IsUnsavedPillVisible &&
			ModeService.UnsavedChangeCount > 0;

		/// <summary>
		/// True while any DinPixie firmware update is running.
		/// </summary>
		// The DinPixie V2 / firmware types are out of the build.
		public bool IsDinPixieFirmwareUpdateRunning =>
			false;

		public ICommand ClearOrHomeCommand
		{
			get => _clearOrHomeCommand;
			private set => _clearOrHomeCommand = value;
		}

		/// <summary>
		/// Number of fixtures currently selected.
		/// </summary>
		public int SelectedFixtureCount =>
			_fixturePresenterCache
				?.SelectedFixtureIds.Count
			?? 0;

		/// <summary>
		/// SelectedFixtureCount is zero when the presenter cache is null, so this is then false.
		/// </summary>
		public bool IsSingleFixtureSelected =>
			SelectedFixtureCount == 1;
		/// <summary>Clear button label for none, one or many selected fixtures.</summary>
		public string? ClearButtonLabel
		{
			get
			{
				// With 0 selected the label targets all fixtures, 1 uses the _One key, and 2 or
				// more format the _Many key with the count, such as 5.
				var count = SelectedFixtureCount;
				if (count == 0)
				{
					return Localization.FindLocalizedStringOrReturnTheKey("ClearHeader_All");
				}
				if (count == 1)
				{
					return Localization.FindLocalizedStringOrReturnTheKey("ClearHeader_One");
				}
				var format = Localization.FindLocalizedStringOrReturnTheKey("ClearHeader_Many");
				return string.Format(CultureInfo.CurrentCulture, format, count);
			}
		}

		/// <summary>
		/// Tooltip for the clear-or-home button.
		/// </summary>
		public string ClearButtonTooltipText =>
			Localization.FindLocalizedStringOrReturnTheKey(
				IsInEditMode ? "LiveEditClearTooltipEdit" : "ClearButtonTooltip");
	}
}
