/*
 * Manages the favourites list, fader movement and subscriptions, DMX mapping restoration and the
 * response to fixture selection for the fixtures view model. Removing a favourite filters
 * Favourites into a new collection, writes it to the preferences file when preferences exist, and
 * regroups it by manufacturer. InitializeCommands and SubscribeToPropertyChanged connect commands
 * and observable streams (fader scale, store state, DMX selection, selected faders, fader user
 * values) to their handlers, with optional throttling. When a presenter cache and a tick service
 * are both present, a per-frame callback compares the cache version and diffs presenter snapshots
 * by reference. Presenters that left are detached and their mappings cleared, and new ones are
 * initialised.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Media.Immutable;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Models.Patch;
using RALBENOR.Data.Services;
using RALBENOR.Commands.Fixtures;
using RALBENOR.Models;
using RALBENOR.Models.Enums;
using RALBENOR.Models.Universe;
using RALBENOR.Services;
using RALBENOR.Utils;
using RALBENOR.Utils.Extensions;
using RALBENOR.ViewModels.Controls;
using RALBENOR.ViewModels.Show;
using ReactiveUI;
using Serilog;

namespace RALBENOR.ViewModels {
    /// <summary>
    /// View model for managing a collection of lighting fixtures and their associated controls within a universe.
    /// </summary>
    public partial class FixturesViewModel : RalbenorBaseViewModel,
        IFixturesViewModel,
        IFixturePatcher {
        public List<Node> Manufactures {
            get => field;
            set => field = value;
        } = [];

        /// <summary>
        /// Stores the event args in FixtureInformation, which SubscribeToPropertyChanged observes
        /// with WhenAnyValue and forwards to HandleFixtureInformationUpdated.
        /// </summary>
        public void OnGetInformation(object sender, FixtureInformationEventArgs e) {
            FixtureInformation = e;
        }

        public bool UpdateBindingsAllowed {
            get;
            set;
        }

        /// <summary>
        /// Async rebuild of the browser preview cache for the given mode nodes, used from the
        /// mode loader. The presenter cache of the show keeps itself current from the store.
        /// </summary>
        public async Task UpdateFixturesCacheAsync(IEnumerable<Node> nodes, CancellationToken cancellationToken = default) {
            ArgumentNullException.ThrowIfNull(nodes);
            // The token is checked only here and is not passed to the call below, so this method
            // does not observe a cancellation that comes later.
            cancellationToken.ThrowIfCancellationRequested();

            var sw = Stopwatch.StartNew();
            UiLogger.LogInfo("Starting async fixture cache rebuild.");

            await UpdateFixturesCacheAsync(nodes);

            sw.Stop();
            // The count is read after the rebuild, so it reflects the rebuilt
            // browserFixturesCache.
            UiLogger.LogInfo($"Fixture cache rebuilt in {sw.ElapsedMilliseconds}ms with {browserFixturesCache.Count} fixtures.");
        }

        /// <summary>
        /// Deletes the custom fixture through the undoable custom-fixture delete command, which
        /// refreshes the custom fixtures panel when done.
        /// </summary>
        public async Task DeleteCustomFixtureV2Async(CustomFixtureV2 fixture, CancellationToken cancellationToken) {
            // If the command throws, the exception propagates and the log line below is not
            // written.
            await _commandManager.ExecuteAsync(
                new DeleteCustomFixturesCommand(CustomFixtureProvider, [fixture], CustomFixturesPanel.RefreshList),
                cancellationToken);
            UiLogger.LogInfo($"Deleted custom fixture: {fixture.Name}");
        }

        public void FillSelectedNodePath(FixturePresenter fixture) {
            var manufacturer = fixture.Manufacturer;
            // A fixture with no manufacturer is labelled with the localized custom-fixtures text
            // if the custom provider recognises it, and with an empty string otherwise.
            if (string.IsNullOrEmpty(manufacturer))
                manufacturer = CustomFixtureProvider.IsCustomFixture(fixture)
                    ? Localization.FindLocalizedStringOrReturnTheKey("CustomFixtures")
                    : string.Empty;

            var mode = fixture.Mode;
            // An empty mode falls back to the fixture size. For example, a custom fixture with no
            // mode and size "2x1" gives the path parts (custom label, name, "2x1").
            if (string.IsNullOrEmpty(mode))
                mode = fixture.FixtureSize;

            string path = GetSelectedNodePath(manufacturer, fixture.FixtureName, mode);
            SetSelectedNodePath(path);
        }

        private void SetSelectedNodePath(string path) {
            string information = Localization.FindLocalizedStringOrReturnTheKey("FixtureInformation");
            // The localized prefix falls back to its key when no translation exists, so the result
            // reads "<FixtureInformation text>: <path>".
            var nodePath = $"{information}: {path}";

            SelectedNodePath = nodePath;
        }

        /// <summary>
        /// Handles the event when the value of a fader is moved, and applies value movement logic to all
        /// associated faders.
        /// </summary>
        /// <remarks>If multiple faders are selected, the movement applies to all of them. Inverted
        /// faders move in the opposite direction.</remarks>
        /// <param name="fader">The fader view model that triggered the value move event.</param>
        /// <param name="delta">The amount by which to move the fader's value. A negative value decreases the fader's value.</param>
        private void OnFaderValueMove(IFaderViewModel fader, double delta) {
            try {
                // Works on a copy of SelectedFaders. The fader that raised the event is added if
                // it is absent, so it moves even when unselected. When SelectedFaders is null, no
                // fader moves, including that one.
                List<IFaderViewModel>? selected = SelectedFaders?.ToList();
                if (selected is not null) {
                    if (!selected.Contains(fader))
                        selected.Add(fader);

                    for (int i = 0; i < selected.Count; i++) {
                        var current = selected[i];
                        // A failure on one fader is logged and the loop continues with the
                        // remaining faders.
                        try {
                            // Inverted faders receive the delta negated. For example, with delta
                            // 5, an inverted fader at UserValue 100 is asked for 95 and a normal
                            // one at 100 for 105. No clamping happens here.
                            int direction = current.Inverted ? -1 : 1;
                            double movedDelta = delta * direction;
                            double newValue = current.UserValue + movedDelta;

                            current.SetFaderValueByUserAction(newValue);

                        }
                        catch (Exception innerException) {
                            UiLogger.LogException(innerException);
                            UiLogger.LogInfo(innerException.Message);
                        }
                    }
                }
            }
            catch (Exception outerException) {
                UiLogger.LogException(outerException);
                UiLogger.LogInfo(outerException.Message);
            }
        }

        public void UnsubscribeFromAllTheFaders() {
            // Keys are copied to an array first because UnsubscribeFromFader removes entries from
            // faderSubscriptions, and changing a Dictionary while enumerating it throws.
            foreach (IFaderViewModel fader in faderSubscriptions.Keys.ToArray()) {
                UnsubscribeFromFader(fader);
            }
        }

        private void UnsubscribeFromFader(IFaderViewModel fader) {
            // Removing a handler that was never added is a no-op for C# events, so this is
            // harmless for faders without an entry.
            fader.OnClick -= HandleFaderClick;
            fader.OnDoubleClick -= OnPointerPressedDataTemplate;
            fader.ValueMoveEvent -= OnFaderValueMove;
            // The stored subscriptions are disposed only when the fader had an entry, and that
            // entry is dropped at the same time.
            if (faderSubscriptions.Remove(fader, out var subscriptions)) {
                subscriptions.Dispose();
            }
        }

        /// <summary>
        /// Marks the mapping as in use and links it to the fixture. It takes its name from the
        /// fader, its brush from the fixture colour and the fixture id, and gets Id 0.
        /// </summary>
        private static void ApplyMappingToFixture(DmxAddressMappingViewModel mapping, FixturePresenter fixture, IFaderViewModel fader) {
            mapping.FriendlyName = fader.MappingName;
            mapping.IsUsing = true;
            mapping.Brush = new ImmutableSolidColorBrush(fixture.Color);
            mapping.Id = 0;
            mapping.FriendlyName = fader.MappingName;
            mapping.MappedFixture = fixture;
            mapping.MappedFixtureId = fixture.FixtureId;
            mapping.IsUsing = true;
        }

        /// <summary>
        /// Restores the DMX address mappings for the specified fixture view model.
        /// </summary>
        /// <remarks>This method updates the fixture's internal mappings by clearing existing mappings and
        /// re-establishing them based on the current display faders and available UI mappings.</remarks>
        /// <param name="fixture">The fixture view model containing the DMX address mappings to restore.</param>
        public void RestoreFixtureMappings(FixturePresenter fixture) {
            // A null fixture or one without display faders leaves its mappings untouched.
            if (fixture?.DisplayFaders is null)
                return;

            // Clearing first keeps repeated calls from adding the same mapping twice.
            fixture.Mappings.Clear();
            foreach (var fader in fixture.DisplayFaders) {
                // The fader's DMX address is human-readable and goes through MidiUtils to get the
                // mapping offset. Faders whose offset is outside Mappings (unaddressed, or past the
                // end) get no mapping.
                int presentationIndex = MidiUtils.ConvertHumanReadableIndexToOffset(fader.DmxAddress);
                if (presentationIndex >= 0 && presentationIndex < Mappings.Count) {
                    var mapping = Mappings[presentationIndex];
                    ApplyMappingToFixture(mapping, fixture, fader);
                    // The fixture's list receives the same entry from the view model's Mappings
                    // that was just updated.
                    fixture.Mappings.Add(mapping);
                }
            }
        }

        public void SaveBanksAndFixtures() {
        }

        public void OnFavouriteClick(FixturePresenter fixture, PointerPressedEventArgs e) {
            // Selection goes to the presenter cache by instance id when a cache exists. The
            // favourite is set and the browser node cleared either way.
            _fixturePresenterCache?.Select([fixture.InstanceId]);
            SelectedFavouriteFixture = fixture;
            NodeBrowserProvider.SelectedNode = null;
        }

        public void OnRemoveFromFavourite(Guid guid, int id, string name, string mode) {
            Log.Debug($"OnRemoveFromFavourite({guid}, {id}, {name}, {mode})");

            // Stars are cleared on every cached presenter with the same FriendlyName and Mode,
            // while list entries are removed below by InstanceId, so the two use different
            // matching rules.
            _fixturePresenterCache
                ?.Presenters.Values.Where(f => f.FriendlyName == name && f.Mode == mode)
                .ForEach(f => f.IsFavourite = false);

            IEnumerable<FixturePresenter> favourites = Favourites.RemoveWhere(e => e.InstanceId == guid);
            // Favourites is replaced with a new collection built from the filtered result instead
            // of being edited in place.
            Favourites = [..favourites];

            var prefs = MainWindowViewModel?.Preferences;
            // Without preferences nothing is saved, but the manufacturer groups are still rebuilt.
            if (prefs is not null) {
                prefs.Favourites = Favourites.Select(r => r.ToFavouriteEntry()).ToList();
                SettingsFileService.Save(prefs, AppConstraints.PreferencesPath);
            }

            RebuildFavouriteGroups();
        }

        /// <summary>
        /// These attributes tell the compiler that the listed commands are non-null after this
        /// call. SaveBanksAndFixturesCommand is set through the helper, which carries the same
        /// attribute.
        /// </summary>
        [MemberNotNull(nameof(RemoveAllSliders))]
        [MemberNotNull(nameof(ResetAllSlidersCommand))]
        [MemberNotNull(nameof(SetFavouriteCommand))]
        [MemberNotNull(nameof(RemoveFromFavouritesCommand))]
        [MemberNotNull(nameof(DeleteFixtureCommand))]
        [MemberNotNull(nameof(SaveBanksAndFixturesCommand))]
        [MemberNotNull(nameof(DeleteFixturesInUniverseCommand))]
        private void InitializeCommands() {
            // SetFixturesToAverageSizeCommand: neither the command, its SetFixturesToAverageSize action nor a binding exists; leftover left out.

            RemoveAllSliders = BuildReactiveCommand(ResetAllSliders);
            // Resets only the currently selected faders. The parameterless ResetAllSliders goes
            // through HandleFaderOperationAsync instead.
            ResetAllSlidersCommand = BuildReactiveCommand(() => ResetAllSliders(SelectedFaders));
            SetFavouriteCommand = ReactiveCommand.Create<Node>(OnFavouriteClick);
            RemoveFromFavouritesCommand = ReactiveCommand.Create<FixturePresenter>(OnRemoveFromFavourite);
            DeleteFixtureCommand = ReactiveCommand.Create<FixturePresenter>(OnDeleteFixtureRequested);
            InitializeCreateNewFixtureFromSelectedDmxMappingsCommands();
            SelectUniverseCommand = ReactiveCommand.Create<FixturesUniverseDescription>(OnSelectUniverse);
            SelectUniverseViewCommand = BuildReactiveCommand(SwitchToUniverseView);
            // Picks the first view mode whose initial value is ChannelView, or null if there is
            // none.
            SelectChannelViewCommand = BuildReactiveCommand(() => SelectedViewMode = ViewModes.FirstOrDefault(v => v.Value?.InitialValue == FixturesViewMode.ChannelView));
            DeleteFixturesInUniverseCommand = BuildReactiveCommand(DeleteFixturesInUniverse);
        }

        [MemberNotNull(nameof(SaveBanksAndFixturesCommand))]
        private void InitializeCreateNewFixtureFromSelectedDmxMappingsCommands() {
            // The command is passed to LogExceptions before it is exposed through
            // SaveBanksAndFixturesCommand.
            var cmd = ReactiveCommand.Create(SaveBanksAndFixtures);
            LogExceptions(cmd);

            SaveBanksAndFixturesCommand = cmd;
        }

        private async void ResetAllSliders() {
            // Passes the public overload as a method group together with its operation name.
            await HandleFaderOperationAsync(ResetAllSliders, "ResetAllSliders");
        }

        private void DeleteFixturesInUniverse() {
            // Deletes the fixtures of the selected universe, after the confirmation.
            OnDeleteSelectedFixturesUniverseRequested();
        }

        public void ResetAllSliders(IEnumerable<IFaderViewModel> faders) {
            // Oscillation is removed from these faders before each one is reset. A null
            // OscillationManager skips that step, and the resets still run.
            MainWindowViewModel.OscillationManager?.RemoveAllOscillation(faders);

            foreach (IFaderViewModel fader in faders) {
                fader.ResetValue();
            }
        }

        private void OnFavouriteClick(Node node) {
            // Acts as a toggle: an unstarred node is added to favourites and a starred one is
            // removed.
            if (!node.IsFavourite)
                OnAddToFavourite(node);
            else
                RemoveFixtureFromFavourites(node);
        }

        private void RemoveFixtureFromFavourites(Node node) {
            // The node's star is cleared before the cached presenter is looked up by node.Id.
            node.IsFavourite = false;
            var fixture = browserFixturesCache[node.Id];
            OnRemoveFromFavourite(fixture);
        }

        private void OnRemoveFromFavourite(FixturePresenter fixture) {
            // A favourite is told by database id and mode, as the library marks its stars: the
            // favourites loaded from the preferences are copies with ids of their own.
            IEnumerable<FixturePresenter> favourites = Favourites.RemoveWhere(e => IsSameFavourite(e, fixture));

            var updatedFavourites = new ObservableCollection<FixturePresenter>(favourites);
            Favourites = updatedFavourites;
            List<FavouriteEntry> dtoList = Favourites.Select(r => r.ToFavouriteEntry()).ToList();

            // MainWindowViewModel is dereferenced directly here. Only Preferences is checked for
            // null.
            Preferences? prefs = MainWindowViewModel.Preferences;
            if (prefs is not null) {
                prefs.Favourites = dtoList;
                SettingsFileService.Save(prefs, AppConstraints.PreferencesPath);
            }

            RebuildFavouriteGroups();

            var nodes = NodeBrowserProvider.FixtureBrowser?.SourceNodes;

            // Browser stars are updated only while the browser shows modes. The loop stops at the
            // first match, so at most one node is unstarred.
            if (nodes is not null && NodeBrowserProvider.CurrentDisplayMode is FixturesControlDisplayMode.Modes) {
                foreach (var node in nodes) {
                    // Nodes with no cached presenter are skipped.
                    if (GetFixtureFromCache(node.Id) is { } cached && IsSameFavourite(cached, fixture)) {
                        node.IsFavourite = false;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Matching is on database id plus ordinal, case-sensitive mode. For example, id 42 with
        /// "8ch" and id 42 with "8CH" do not match.
        /// </summary>
        private static bool IsSameFavourite(FixturePresenter a, FixturePresenter b) =>
            a.DatabaseId == b.DatabaseId && string.Equals(a.Mode, b.Mode, StringComparison.Ordinal);

        public void RebuildFavouriteGroups() {
            foreach (var fixture in Favourites) {
                // Patchability is recomputed from the license gate for every favourite before
                // grouping.
                fixture.IsPatchable = Services.LicenseGate.CanPatchManufacturer(fixture.Manufacturer);
            }

            // Groups are ordered by manufacturer with the default string ordering, so a null
            // manufacturer forms its own group that sorts first.
            var grouped = Favourites
                .GroupBy(f => f.Manufacturer)
                .OrderBy(g => g.Key)
                .Select(g => new FavouriteManufacturerGroup(g.Key, new ObservableCollection<FixturePresenter>(g)))
                .ToList();

            FavouritesByManufacturer = new ObservableCollection<FavouriteManufacturerGroup>(grouped);
            // HasFavourites is raised explicitly after FavouritesByManufacturer has been replaced.
            this.RaisePropertyChanged(nameof(HasFavourites));
        }

        private void SubscribeToPropertyChanged(bool throttle) {
            // Skip(1) drops the value WhenAnyValue emits on subscription, so
            // HandleFaderHeightChanged runs only on later changes.
            this.WhenAnyValue(v => v.FaderScale).Skip(1).Subscribe(HandleFaderHeightChanged).DisposeWith(Disposables);
            // Store state changes are moved to the main thread scheduler before
            // HandleShowStateChanged runs.
            Services.ConfigurationStore.StateChanged.ObserveOn(RxApp.MainThreadScheduler).Subscribe(HandleShowStateChanged).DisposeWith(Disposables);

            var selectedDmxMappingsPropertyChangedObservable = dmxSelectionChanged.AsObservable();
            // With throttling, only the last DMX selection signal in a burst is delivered, after
            // AppConstraints.UiDelayForProcessingAfterAllEventsFinish passes with no new signal,
            // timed on Services.Schedulers.Time.
            if (throttle) {
                selectedDmxMappingsPropertyChangedObservable =
                    selectedDmxMappingsPropertyChangedObservable.Throttle(AppConstraints.UiDelayForProcessingAfterAllEventsFinish, Services.Schedulers.Time);
            }

            selectedDmxMappingsPropertyChangedObservable.Subscribe(OnSelectedDmxMappingsPropertyChanged).DisposeWith(Disposables);

            // The initial SelectedFaders value is not skipped, so the handler also runs once after
            // subscription (after the delay when throttled).
            var selectedFaderValueChangedObservable = this.WhenAnyValue(o => o.SelectedFaders);
            if (throttle) {
                selectedFaderValueChangedObservable =
                    selectedFaderValueChangedObservable.Throttle(AppConstraints.UiDelayForProcessingAfterAllEventsFinish, Services.Schedulers.Time);
            }

            selectedFaderValueChangedObservable
                .Subscribe(OnSelectedFadersValueChanged).DisposeWith(Disposables);

            var faderUserValueChangedObservable = faderUserValueChanged.AsObservable();
            if (throttle) {
                // Fader user value changes use their own throttle window, FaderUserValueThrottle.
                faderUserValueChangedObservable = faderUserValueChangedObservable.Throttle(FaderUserValueThrottle, Services.Schedulers.Time);
            }

            faderUserValueChangedObservable.Subscribe(OnFaderValueChanged).DisposeWith(Disposables);

            {
                // Selection events are hooked only when a presenter cache exists, and the
                // per-frame version check is added only if a tick service is present as well.
                if (_fixturePresenterCache is not null) {
                    _fixturePresenterCache.SelectionChanged += OnCacheSelectionChanged;
                    if (_uiTickService is not null) {
                        // Starting at -1 makes the first frame treat the cache version as new,
                        // unless that version is itself -1.
                        lastSelectionVersion = -1;
                        selectionEffectRegistration = _uiTickService.OnFrame(OnSelectionVersionChanged);
                    }
                }
            }

            this.WhenAnyValue(o => o.FixtureInformation).Subscribe(HandleFixtureInformationUpdated).DisposeWith(Disposables);
        }

        private void OnCacheSelectionChanged(FixtureSelectionChangedEventArgs e) {
            // Work is queued to the UI thread without being awaited or cancellable. Fader and
            // panel fields are updated before HandleSelectedFixturesChanged runs.
            Utils.Utils.FireAndForget(TimingProvider.ExecuteInUIThreadAsync(() => {
                UpdateFaderViewModelFaders();
                HandleSelectedFixturesChanged();
            }, CancellationToken.None));
        }

        private void UpdateFaderViewModelFaders() {
            // The first selected fixture drives the detail panel. With no selection, every panel
            // field is reset and the method returns.
            var primary = SelectedFixtures.FirstOrDefault();

            if (primary is null) {
                HasSelectedFixture = false;
                FixtureDisplayName = null;
                FixtureAddressDisplay = null;
                IsCustomFixture = false;
                ChannelItems = Array.Empty<FixtureChannelItemViewModel>();
                DuplicateFixtureDisplayName = null;
                DuplicateAmount = 1;
                return;
            }

            HasSelectedFixture = true;
            int selectedCount = SelectedFixtures.Count();
            // One selected fixture shows its FixtureName. Three show "3 fixtures".
            DuplicateFixtureDisplayName = selectedCount == 1
                ? primary.FixtureName
                : $"{selectedCount} fixtures";
            DuplicateAmount = 1;
            var fixture = primary.Record;
            // For example, FriendlyName "Spot" with 16 channels in universe 1 at start channel 101
            // gives "Spot (16CH)" and "U1:101".
            FixtureDisplayName = $"{primary.FriendlyName} ({fixture.ChannelCount}CH)";
            FixtureAddressDisplay = $"U{fixture.Universe}:{fixture.StartChannel}";
            // Only fixtures with a Manual source count as custom here.
            IsCustomFixture = fixture.Source == FixtureSource.Manual;
            ChannelItems = fixture.Channels.Select(c => new FixtureChannelItemViewModel(c)).ToList();
        }

        /// <summary>
        /// Runs on every UI frame. The version comparison makes frames with no cache change return
        /// immediately.
        /// </summary>
        private void OnSelectionVersionChanged() {
            if (_fixturePresenterCache is null)
                return;

            long version = _fixturePresenterCache.Version;
            if (version == lastSelectionVersion)
                return;

            lastSelectionVersion = version;

            // Diff snapshots: added/removed fixtures are those whose presenter reference differs or is absent.
            FixturePresenterSnapshot currentSnapshot = _fixturePresenterCache.CurrentSnapshot;

            // Both lists are created only when needed, so null means no entry of that kind.
            List<Guid>? removed = null;
            List<FixturePresenter>? addedPresenters = null;

            // Collects ids in the current snapshot that are new or whose presenter instance
            // changed. These are initialised further down.
            foreach ((Guid fixtureId, FixturePresenter presenter) in currentSnapshot.Presenters) {
                if (!lastSelectionSnapshot.TryGetValue(fixtureId, out FixturePresenter? previous) || !ReferenceEquals(previous, presenter))
                    (removed ??= []).Add(fixtureId);
            }

            // Collects previous presenters that are gone or replaced. A replaced id appears in
            // both lists, so its old presenter is torn down and its new one initialised.
            foreach ((Guid fixtureId, FixturePresenter presenter) in lastSelectionSnapshot) {
                if (!currentSnapshot.Presenters.TryGetValue(fixtureId, out FixturePresenter? current) || !ReferenceEquals(current, presenter))
                    (addedPresenters ??= []).Add(presenter);
            }

            // Update snapshot, reusing the same dictionary instance.
            lastSelectionSnapshot.Clear();
            foreach (KeyValuePair<Guid, FixturePresenter> kvp in currentSnapshot.Presenters) {
                lastSelectionSnapshot[kvp.Key] = kvp.Value;
            }

            // With no difference, neither UniverseFixtures nor UniverseMappings is touched.
            if (removed is null && addedPresenters is null)
                return;

            ReactiveUI.IReactiveObjectExtensions.RaisePropertyChanged(this, nameof(UniverseFixtures));

            if (addedPresenters is not null) {
                foreach (FixturePresenter presenter in addedPresenters) {
                    // Faders are detached only when the presenter reports them as materialized.
                    if (presenter.AreFadersMaterialized) {
                        foreach (IFaderViewModel fader in presenter.Faders)
                            UnsubscribeFromFader(fader);
                    }

                    UnsubscribeFixtureForDelete(presenter);
                }

                // A reference-equality set matches mappings to these exact presenter instances,
                // regardless of any Equals override.
                var referenceSet = new HashSet<FixturePresenter>(addedPresenters, ReferenceEqualityComparer.Instance);
                foreach (DmxAddressMappingViewModel mapping in Mappings) {
                    if (mapping.MappedFixture is FixturePresenter mappingPresenter && referenceSet.Contains(mappingPresenter)) {
                        mapping.Clear();
                    }
                }
            }

            if (removed is not null) {
                foreach (Guid fixtureId in removed) {
                    // Only presenters not yet UI-initialised go through InitFixture.
                    if (currentSnapshot.Presenters.TryGetValue(fixtureId, out FixturePresenter? original) && !original.IsUiInitialized) {
                        InitFixture(original);
                    }
                }
            }

            // Populate universe mappings from the selected universe
            UniverseMappings.ReplaceAll(SelectedUniverse?.Mappings ?? Array.Empty<DmxAddressMappingViewModel>());
        }

        private void OnFixtureSelectionOnPatchChanged() {
            // A missing cache, or one that is not an ISelectionView, leaves the mapping selection
            // unchanged.
            var selectionView = _fixturePresenterCache as ISelectionView;
            var selectedIds = selectionView?.SelectedFixtureIds;
            if (selectedIds is null)
                return;

            // An empty selection produces a null set, so every mapping ends up unselected.
            HashSet<Guid>? selectedSet = selectedIds.Count > 0 ? new HashSet<Guid>(selectedIds) : null;
            foreach (var m in Mappings) {
                // A mapping is selected only when it has a MappedFixtureId that appears in the
                // selected ids.
                m.IsSelected = m.MappedFixtureId.HasValue && selectedSet?.Contains(m.MappedFixtureId.Value) == true;
            }

            // After selection flags change, the command that decides whether a new fixture can be
            // built from the selected mappings is executed.
            CommandExecutor.ExecuteCommand(SetCanMakeNewFixtureFromSelectedDmxMappingsCommand);
        }

        private void OnSelectedFadersValueChanged(IEnumerable<IFaderViewModel> _) {
        }

        private void OnSelectedDmxMappingsPropertyChanged(Unit _) {
        }
    }
}
