/*
 * Edits a fixture's faders and their DMX value mappings. It holds the current FixturePresenter and
 * rebuilds an editable fader list from its DisplayFaders whenever Fixture changes. Fader order,
 * names, types and mappings are written back into the presenter's faders and their Settings. The
 * subscriptions in Setup chain the edits: a new Fixture resets SelectedFader, which reloads
 * FaderMappings and the fader name, while a new SelectedFaderType refreshes FaderNames and the
 * channel type. Most editing commands depend on the fixtures view model's AllowCustomFixturesEdit
 * flag, and the handlers check it again. Custom fixtures are saved, looked up and deleted through
 * a CustomFixtureProvider.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using RALBENOR.Services;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.Patch;
using RALBENOR.Data.ViewModels;
using RALBENOR.Utils;
using RALBENOR.Avalonia.Utils;
using RALBENOR.DependencyInjection;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.ViewModels.Controls;

public sealed partial class FixtureEditorViewModel : RalbenorBaseViewModel, IFixtureEditorViewModel
{
    /// <summary>
    /// Supplies the AllowCustomFixturesEdit flag, the custom fixtures panel to refresh after a
    /// delete, and the node to open after a save.
    /// </summary>
    readonly IFixturesViewModel fixturesViewModel;
    readonly IFilesystemProvider filesystem;
    readonly IRalbenorDataConverter converter;
    readonly IAssistant assistant;
    readonly ICustomFixtureProvider customFixtureProvider;
    /// <summary>
    /// Mutable backing list for FaderTypes. It starts from AppConstraints.FaderTypes and only
    /// grows, when a selected fader carries a type that is not listed yet.
    /// </summary>
    readonly ObservableCollection<string> faderTypes;

    /// <summary>
    /// The fader values which aren't within the 0-1 range, we're using 0-255, so the range is 0-255    
    /// </summary>
    readonly double maxFaderValue = 255;
    public FixtureEditorViewModel(ViewModelServices services, IFixturesViewModel fixturesViewModel) : base(services)
    {
        this.fixturesViewModel = fixturesViewModel;
        // The provider is built here from its own filesystem and converter instances rooted at the
        // preferences folder, not taken from Services.
        customFixtureProvider = new CustomFixtureProvider(new FilesystemProvider(), AppConstraints.PreferencesFolder, new RalbenorDataConverter(), null);
        assistant = Services.RalbenorAssistant;
        converter = Services.RalbenorDataConverter;
        filesystem = Services.FilesystemProvider;

        // Fixture is given a fresh presenter before Setup subscribes, so the first FixtureChanged
        // call already has faders to load.
        Fixture = assistant.CreateFixture(Localization, converter);
        faderTypes = new ObservableCollection<string>(AppConstraints.FaderTypes);
        FaderTypes = new ReadOnlyObservableCollection<string>(faderTypes);
        // Sets the mapping inputs to an empty name, 0 and 255 before canAddMapping is built on top
        // of them.
        ResetMappingFields();

        var allowCustomFixtures = FixturesViewModel.WhenAnyValue(o => o.AllowCustomFixturesEdit);
        // Example: name "Red", min 0, max 10, a selected fader and editing allowed gives true. Min
        // 20 with max 10, an empty name or no selected fader gives false. Equal min and max are
        // accepted.
        var canAddMapping = this
            .WhenAnyValue(
                o => o.NewFaderMappingName,
                o => o.MinFaderMappingValue,
                o => o.MaxFaderMappingValue,
                o => o.SelectedFader,
                (mapping, min, max, fader) =>
                    !string.IsNullOrEmpty(mapping) &&
                    max >= min &&
                    fader is not null)
            .CombineLatest(allowCustomFixtures, (mappingReady, allowEdit) => mappingReady && allowEdit);

        // Delete uses its own CanDeleteCustomFixture condition. Share and the three Set commands
        // have no condition, so they also run while editing is disallowed.
        AddAlphabeticalMappingCommand = BuildReactiveCommand(AddAlphabeticalMapping, canAddMapping);
        NewFixtureCommand = BuildReactiveCommand(NewFixture, allowCustomFixtures);
        var canDeleteCustomFixture = this.WhenAnyValue(o => o.CanDeleteCustomFixture);
        DeleteCustomFixtureCommand = BuildReactiveCommand(DeleteCustomFixtureAsync, canDeleteCustomFixture);
        ShareCommand = BuildReactiveCommand(ShareFixtureAsync);
        AddFaderCommand = BuildReactiveCommand(AddFader, allowCustomFixtures);
        RemoveFaderCommand = BuildReactiveCommand<IFaderInFixtureViewModel>(RemoveFader, allowCustomFixtures);
        RemoveMappingCommand = BuildReactiveCommand<DmxValueMappingViewModel>(RemoveMapping, allowCustomFixtures);
        SaveFixtureCommand = BuildReactiveCommand(SaveFixtureAsync, allowCustomFixtures);
        SetCanEditCustomFixtureCommand = BuildReactiveCommand(SetCanEditCustomFixture);
        SetFaderNamesCommand = BuildReactiveCommand(SetFaderNames);
        SetSelectedFaderNameCommand = BuildReactiveCommand(SetSelectedFaderName);

        // Setup runs after all commands exist, because WhenAnyValue emits the current value on
        // subscription and the handlers call SetCanEditCustomFixtureCommand, SetFaderNamesCommand
        // and SetSelectedFaderNameCommand straight away.
        Setup();
    }

    IFixturesViewModel FixturesViewModel => fixturesViewModel;
    IFilesystemProvider Filesystem => filesystem;
    IRalbenorDataConverter Converter => converter;
    IAssistant Assistant => assistant;
    ICustomFixtureProvider CustomFixtureProvider => customFixtureProvider;

    void Setup()
    {
        FixturesViewModel
            .WhenAnyValue(o => o.AllowCustomFixturesEdit)
            .Subscribe(AllowCustomFixturesEditChanged)
            .DisposeWith(Disposables);

        this.WhenAnyValue(o => o.SelectedFaderType)
            .Subscribe(SelectedFaderTypeChanged)
            .DisposeWith(Disposables);

        this.WhenAnyValue(o => o.SelectedFader)
            .Subscribe(SelectedFaderChanged)
            .DisposeWith(Disposables);

        this.WhenAnyValue(o => o.SelectedFaderName)
            .Subscribe(SelectedFaderNameChanged)
            .DisposeWith(Disposables);

        // Subscribed after SelectedFader, so the SelectedFader assignments made inside
        // FixtureChanged are already observed by SelectedFaderChanged.
        this.WhenAnyValue(o => o.Fixture)
            .Subscribe(FixtureChanged)
            .DisposeWith(Disposables);

        this.WhenAnyValue(o => o.SelectedFaderMapping)
            .Subscribe(SelectedFaderMappingChanged)
            .DisposeWith(Disposables);
    }

    public void AllowCustomFixturesEditChanged(bool allowCustomFixturesEdit)
    {
        // The parameter is unused; SetCanEditCustomFixture reads the flag itself and also checks
        // whether the current fixture is custom.
        CommandExecutor.ExecuteCommand(SetCanEditCustomFixtureCommand);
    }

    void FixtureChanged(FixturePresenter? fixture)
    {
        // Clearing the selection first makes SelectedFaderChanged reset the mappings and fader
        // name before the old faders are discarded.
        SelectedFader = null;
        var fadersSource = fixture?.DisplayFaders ?? (IEnumerable<IFaderViewModel>)Array.Empty<IFaderViewModel>();
        // Detached before the swap so the outgoing collection no longer writes its order into the
        // fixture.
        Faders.CollectionChanged -= FadersChanged;
        var newFaders = new ObservableCollection<IFaderInFixtureViewModel>();
        // Each fader keeps its zero-based position as the index handed to the converter. A null
        // fixture yields an empty list.
        for (int i = 0; i < fadersSource.Count(); i++)
        {
            var fader = fadersSource.ElementAt(i);
            var fixtureFader = Converter.ConvertToFaderInFixtureViewModel(fader, i);
            newFaders.Add(fixtureFader);
        }
        Faders = newFaders;
        Faders.CollectionChanged += FadersChanged;
        // Picks the first fader, or null when the fixture has none.
        SelectedFader = Faders.FirstOrDefault();

        CanDeleteCustomFixture = CheckCanDeleteCustomFixture(fixture);
        CommandExecutor.ExecuteCommand(SetCanEditCustomFixtureCommand);
    }


    /// <summary>
    /// Returns false for a null fixture; otherwise the provider decides whether the fixture is
    /// custom.
    /// </summary>
    bool CheckCanDeleteCustomFixture(FixturePresenter? fixture)
    {
        bool canDelete = false;
        if (fixture is not null)
        {
            canDelete = CustomFixtureProvider.IsCustomFixture(fixture);
        }

        return canDelete;
    }

    /// <summary>
    /// Runs after any add, remove or move in Faders. It renumbers each entry from its position and
    /// replaces fixture.Faders with the fader view models in list order. Example: removing the
    /// first of three faders leaves two entries renumbered from offsets 0 and 1. Convert.ToUInt16
    /// throws if the converted index falls outside the ushort range.
    /// </summary>
    void FadersChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        FixturePresenter? fixture = Fixture;
        var faders = Faders;

        if (fixture is not null && faders is not null)
        {
            var presenterFaders = new List<IFaderViewModel>();
            for (int i = 0; i < faders.Count; i++)
            {
                var faderInFixture = faders[i];
                ushort faderIndex = Convert.ToUInt16(MidiUtils.ConvertOffsetToHumanReadableIndex(i));
                faderInFixture.FaderIndex = faderIndex;
                presenterFaders.Add(faderInFixture.Fader);
            }
            fixture.Faders = presenterFaders;
        }
    }

    /// <summary>
    /// Writes the chosen name into the selected fader's Settings.Name and MappingName. It skips
    /// empty names, faders without Settings, and names that differ only in letter case.
    /// </summary>
    void SelectedFaderNameChanged(string? faderName)
    {
        var faderViewModel = SelectedFader?.Fader;

        if (!string.IsNullOrEmpty(faderName) && faderViewModel is not null)
        {
            var channelConfig = faderViewModel.Settings;
            if (channelConfig is not null && string.Compare(channelConfig.Name, faderName, true) != 0)
            {
                channelConfig.Name = faderName ?? string.Empty;
                faderViewModel.MappingName = channelConfig.Name;
            }
        }
    }

    /// <summary>
    /// Shows the selected fader: its type, its highlight in the fixture presenter cache, and a
    /// fresh copy of its mappings. With no fader, only the mappings and name steps run, using an
    /// empty mapping list.
    /// </summary>
    void SelectedFaderChanged(IFaderInFixtureViewModel? selectedFaderInFixture)
    {
        var fader = selectedFaderInFixture?.Fader;
        if (fader is not null)
        {
            var faderType = fader.Settings?.Type;
            if (!string.IsNullOrEmpty(faderType) && !faderTypes.Contains(faderType))
            {
                // Add unknown/custom fader types to the list of available faders
                faderTypes.Add(faderType);
            }

            // Setting the type raises SelectedFaderTypeChanged, which refreshes FaderNames and
            // writes the type back into the fader's Settings.
            SelectedFaderType = faderType;
            var allFaders = Fixture?.DisplayFaders;
            if (allFaders is not null)
            {
                IFixturePresenterCache cache = Services.FixturePresenterCache;
                // Every other displayed fader, compared with Equals, is deselected before this
                // fader's Id is selected.
                cache.DeselectFaders(allFaders
                    .Where(o => !o.Equals(fader))
                    .Select(o => o.Id)
                    .ToList());
                cache.SelectFaders(new[] { fader.Id }, true);

            }
        }

        // FaderMappings is a separate collection from Settings.Mappings; FaderMappingsChanged
        // copies edits on it back into the settings.
        var faderMappings = selectedFaderInFixture?.Fader?.Settings?.Mappings ?? Enumerable.Empty<DmxValueMappingViewModel>();
        var faderMappingsCollection = new ObservableCollection<DmxValueMappingViewModel>(faderMappings);
        faderMappingsCollection.CollectionChanged += FaderMappingsChanged;
        FaderMappings = faderMappingsCollection;

        ResetMappingFields();
        // Runs after FaderNames has been refreshed for the new type, so the fader's name is
        // matched against the current list.
        CommandExecutor.ExecuteCommand(SetSelectedFaderNameCommand);
    }

    /// <summary>
    /// Mirrors the current FaderMappings property, not the sender, into the selected fader's
    /// Settings.Mappings, creating the Settings and the Mappings list when they are null.
    /// </summary>
    void FaderMappingsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        var selectedFader = SelectedFader;
        var faderMappings = FaderMappings;

        if (selectedFader is not null && faderMappings is not null)
        {
            var channelConfig = selectedFader.Fader.Settings;
            if (channelConfig is null)
            {
                channelConfig = new DmxChannelConfigViewModel();
                selectedFader.Fader.Settings = channelConfig;
            }

            var mappings = channelConfig.Mappings;
            if (mappings is null)
            {
                mappings = new ObservableCollection<DmxValueMappingViewModel>();
                channelConfig.Mappings = mappings;
            }

            // Cleared and refilled so that the settings keep the same order and contents as the
            // displayed list.
            mappings.Clear();
            foreach (var mapping in faderMappings)
            {
                mappings.Add(mapping);
            }
        }
    }

    /// <summary>
    /// FaderNames is refreshed first so the name list matches the new type before the settings
    /// change.
    /// </summary>
    void SelectedFaderTypeChanged(string? faderType)
    {
        CommandExecutor.ExecuteCommand(SetFaderNamesCommand);

        var faderViewModel = SelectedFader?.Fader;

        if (faderViewModel is not null)
        {
            var channelConfig = faderViewModel.Settings;
            if (channelConfig is not null)
            {
                channelConfig.Type = faderType ?? string.Empty;
                // The channel type is parsed from the new type together with the fader's current
                // name. A null type is stored and parsed as an empty string.
                channelConfig.ChannelType = ChannelTypeParser.Parse(faderType ?? string.Empty, channelConfig.Name);
            }
        }
    }

    /// <summary>
    /// Sets IsSelected on the mapping that equals the selection and clears it on every other
    /// mapping; a null selection clears them all.
    /// </summary>
    void SelectedFaderMappingChanged(DmxValueMappingViewModel? selectedMapping)
    {
        var faderMappings = FaderMappings;
        if (faderMappings is not null)
        {
            foreach (var mapping in faderMappings)
            {
                bool selected = mapping.Equals(selectedMapping);
                mapping.IsSelected = selected;
            }
        }
    }

    public ReadOnlyObservableCollection<string> FaderTypes { get; }

    public double MinFaderValue => 0;
    public double MaxFaderValue => maxFaderValue;

    #region SetCanEditCustomFixtureCommand 

    public ICommand SetCanEditCustomFixtureCommand { get; }

    /// <summary>
    /// CanEditCustomFixture becomes true only when editing is allowed and the provider reports the
    /// current fixture as custom.
    /// </summary>
    void SetCanEditCustomFixture()
    {
        bool custom = false;
        if (FixturesViewModel.AllowCustomFixturesEdit)
        {
            var fixture = Fixture;
            custom = CustomFixtureProvider.IsCustomFixture(fixture);
        }

        CanEditCustomFixture = custom;
    }

    #endregion

    #region DeleteCustomFixtureCommand

    public ICommand DeleteCustomFixtureCommand { get; }

    /// <summary>
    /// Deletes only a fixture the provider says exists, and only after the user confirms. Then it
    /// refreshes the custom fixtures list and replaces Fixture with a blank one, which rebuilds the
    /// faders through FixtureChanged.
    /// </summary>
    async Task DeleteCustomFixtureAsync(CancellationToken cancellationToken)
    {
        var fixture = Fixture;
        if (FixturesViewModel.AllowCustomFixturesEdit && fixture is not null)
        {
            // The fixture is looked up and deleted through a CustomFixture converted from a
            // memento of the presenter.
            var customFixture = Converter.ConvertToCustomFixture(fixture.CreateMemento());

            var exists = await CustomFixtureProvider.FixtureExistsAsync(customFixture, cancellationToken).ConfigureAwait(true);
            if (exists)
            {
                var confirmation = await RequestUserToDeleteFixtureAsync(fixture, cancellationToken).ConfigureAwait(true);
                if (confirmation)
                {
                    await CustomFixtureProvider.DeleteAsync(customFixture, cancellationToken).ConfigureAwait(true);
                    FixturesViewModel.CustomFixturesPanel.RefreshList();
                    Fixture = assistant.CreateFixture(Localization, converter);
                }
            }
        }
    }

    /// <summary>
    /// Builds the prompt by formatting the localized message with the fixture name followed by the
    /// lowercased custom fixture label. The delete notice goes on a new line after it. The result
    /// is the dialog's confirmation.
    /// </summary>
    public async Task<bool> RequestUserToDeleteFixtureAsync(FixturePresenter fixture, CancellationToken cancellationToken)
    {
        var title = Localization.FindLocalizedStringOrReturnTheKey("DeleteConfirmation");
        var message = Localization.FindLocalizedStringOrReturnTheKey("AreYouSureYouWantToDelete");
        var customFixture = Localization.FindLocalizedStringOrReturnTheKey("CustomFixture") ?? string.Empty;
        var customFixtureLower = customFixture.ToLower();
        var fixtureName = $"{fixture.FixtureName} {customFixtureLower}";
        message = string.Format(message, fixtureName);
        var customFixtureDeleteMessage = Localization.FindLocalizedStringOrReturnTheKey("CustomFixtureDeleteMessage");
        message = $"{message}{Environment.NewLine}{customFixtureDeleteMessage}";
        var deleteResult = await Services.DialogManager.ShowConfirmationAsync(title, message, TimingProvider, cancellationToken, null, false, "Ok").ConfigureAwait(false);

        return deleteResult;
    }

    #endregion

    #region RemoveFaderCommand

    public ICommand RemoveFaderCommand { get; }

    /// <summary>
    /// Removing from Faders raises FadersChanged, which renumbers the remaining faders and updates
    /// the fixture.
    /// </summary>
    void RemoveFader(IFaderInFixtureViewModel fader)
    {
        if (FixturesViewModel.AllowCustomFixturesEdit)
        {
            Faders.Remove(fader);
        }
    }
    #endregion

    #region AddFaderCommand

    public ICommand AddFaderCommand { get; }

    void AddFader()
    {
        if (FixturesViewModel.AllowCustomFixturesEdit)
        {
            var faders = Faders;
            if (faders is not null)
            {
                var fader = new FaderViewModel(Services.RalbenorDataConverter, Services.Localization)
                {
                    Settings = new DmxChannelConfigViewModel(),
                    ProgrammerState = Services.ProgrammerState,
                    Resolver = Services.ChannelKindResolver,
                    ModeService = Services.ModeService,
                    ConfigStore = Services.ConfigurationStore
                };
                // The new fader gets the offset it will occupy once appended; with three faders, j
                // is 3.
                int j = faders.Count;
                var newFader = Converter.ConvertToFaderInFixtureViewModel(fader, j);
                // Adding raises FadersChanged. Selecting the new fader then loads its empty
                // mappings and resets the mapping inputs.
                Faders.Add(newFader);
                SelectedFader = newFader;
            }
        }
    }

    #endregion

    #region ShareCommand

    public ICommand ShareCommand { get; }

    /// <summary>
    /// Writes the fixture as custom fixture JSON to the chosen file. Nothing is written when the
    /// dialog returns no path or the conversion yields empty text.
    /// </summary>
    async Task ShareFixtureAsync(CancellationToken cancellationToken)
    {
        var fixture = Fixture;
        if (fixture is not null)
        {
            var title = Localization.FindLocalizedStringOrReturnTheKey("ShareFixture");
            var file = await Services.DialogManager.ShowSaveFileDialogAsync(title, assistant.CustomFixtureShareFileExtension, fixture.FixtureName, cancellationToken).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(file))
            {
                var memento = fixture.CreateMemento();
                var customFixture = Converter.ConvertToCustomFixture(memento);
                var json = Converter.ConvertCustomFixtureToJson(customFixture);
                if (!string.IsNullOrEmpty(json))
                {
                    filesystem.WriteAllText(file, json);
                }
            }
        }
    }

    #endregion

    #region NewFixtureCommand

    public ICommand NewFixtureCommand { get; }

    /// <summary>
    /// Creates a presenter from the current fixture with the assistant, saves it through the
    /// provider, and then shows the presenter rebuilt from the stored custom fixture.
    /// </summary>
    async Task NewFixture(CancellationToken cancellationToken)
    {
        if (FixturesViewModel.AllowCustomFixturesEdit)
        {
            var fixture = Fixture;
            if (fixture is not null)
            {
                var newFixturePresenter = assistant.CreateFixture(fixture, Localization, Converter, true);
                var customFixture = await AddFixtureAsync(newFixturePresenter, cancellationToken).ConfigureAwait(true);
                Fixture = CustomFixtureProvider.ConvertToFixture(customFixture, Localization);
            }
        }
    }

    /// <summary>
    /// Adds or replaces the fixture in the provider, then opens its node in the fixtures view and
    /// returns the stored custom fixture.
    /// </summary>
    async Task<CustomFixture> AddFixtureAsync(FixturePresenter fixture, CancellationToken cancellationToken)
    {
        var customFixture = await CustomFixtureProvider.AddOrReplaceAsync(fixture, cancellationToken).ConfigureAwait(true);
        await FixturesViewModel.OpenCustomFixtureNodeAsync(customFixture, cancellationToken).ConfigureAwait(false);
        return customFixture;
    }

    #endregion

    #region SaveFixtureCommand

    public ICommand SaveFixtureCommand { get; }

    /// <summary>
    /// Saves the current presenter in place; unlike NewFixture, Fixture is not replaced afterwards.
    /// </summary>
    async Task SaveFixtureAsync(CancellationToken cancellationToken)
    {
        if (FixturesViewModel.AllowCustomFixturesEdit)
        {
            var fixture = Fixture;
            if (fixture is not null)
            {
                _ = await AddFixtureAsync(fixture, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    #endregion

    #region RemoveMappingCommand

    public ICommand RemoveMappingCommand { get; }

    /// <summary>
    /// Removes the mapping from the displayed list and from the selected fader's settings, then
    /// refreshes the grid even when the mapping was null.
    /// </summary>
    void RemoveMapping(DmxValueMappingViewModel mapping)
    {
        if (FixturesViewModel.AllowCustomFixturesEdit)
        {
            if (mapping is not null)
            {
                FaderMappings?.Remove(mapping);
                var channelConfig = SelectedFader?.Fader.Settings;
                if (channelConfig is not null)
                {
                    channelConfig.Mappings?.Remove(mapping);
                }
            }
            NotifyFaderMappingsChanged();
        }
    }

    /// <summary>
    /// Assigning an empty collection and then a copy makes two property changes, so a bound grid
    /// rebuilds its rows. The replacement collections have no FaderMappingsChanged handler;
    /// RemoveMapping and AddAlphabeticalMapping therefore write to Settings.Mappings themselves.
    /// </summary>
    void NotifyFaderMappingsChanged()
    {
        // Force a refresh of the mappings datagrid
        var cachedMappings = FaderMappings ?? Enumerable.Empty<DmxValueMappingViewModel>();
        FaderMappings = new ObservableCollection<DmxValueMappingViewModel>();
        FaderMappings = new ObservableCollection<DmxValueMappingViewModel>(cachedMappings);
    }

    #endregion

    #region AddAlphabeticalMappingCommand

    public ICommand AddAlphabeticalMappingCommand { get; }

    /// <summary>
    /// Builds an alphabetical mapping from the input fields and adds it to both the fader's
    /// settings and the displayed list. The fader's Settings is created when it is null.
    /// </summary>
    void AddAlphabeticalMapping()
    {
        if (FixturesViewModel.AllowCustomFixturesEdit)
        {
            var fader = SelectedFader?.Fader;
            if (fader is not null)
            {
                var faderConfig = fader.Settings;
                if (faderConfig is null)
                {
                    faderConfig = new DmxChannelConfigViewModel();
                    fader.Settings = faderConfig;
                }

                // Example: name "Open", min 0, max 127 gives a mapping with Value "Open", Minimum
                // 0, Maximum 127 and the localized alphabetical type.
                var mapping = new DmxValueMappingViewModel()
                {
                    Value = NewFaderMappingName ?? string.Empty,
                    Minimum = MinFaderMappingValue,
                    Maximum = MaxFaderMappingValue,
                    Type = Localization.Localize(DmxMappingType.Alphabetical, true)
                };

                faderConfig.Mappings.Add(mapping);
                FaderMappings?.Add(mapping);

                // Clearing the name disables AddAlphabeticalMappingCommand until a new name is
                // typed.
                ResetMappingFields();
                NotifyFaderMappingsChanged();
            }
        }
    }

    #endregion

    #region SetFaderNamesCommand
    public ICommand SetFaderNamesCommand { get; set; }

    /// <summary>
    /// Replaces the offered names with the predefined ones for the selected type.
    /// </summary>
    void SetFaderNames()
    {
        var faderNames = AppConstraints.GetFaderNames(SelectedFaderType);
        FaderNames = faderNames;
    }

    #endregion

    #region SetSelectedFaderNameCommand
    public ICommand SetSelectedFaderNameCommand { get; }

    /// <summary>
    /// Uses the fader's MappingName, or Settings.Name when that is empty, and appends it to
    /// FaderNames if it is missing. Assigning SelectedFaderName then raises
    /// SelectedFaderNameChanged, which does nothing when the names already match ignoring case. It
    /// also switches to predefined names.
    /// </summary>
    private void SetSelectedFaderName()
    {
        var faderNames = FaderNames.ToList();
        var selectedFaderName = SelectedFader?.Fader.MappingName ?? string.Empty;

        if (string.IsNullOrEmpty(selectedFaderName))
        {
            selectedFaderName = SelectedFader?.Fader.Settings?.Name ?? string.Empty;
        }

        if (!string.IsNullOrEmpty(selectedFaderName) && !faderNames.Contains(selectedFaderName))
        {
            faderNames.Add(selectedFaderName);
            FaderNames = faderNames.ToArray();
        }

        SelectedFaderName = selectedFaderName;
        UsePredefinedFaderNames = true;
        UseCustomFaderName = false;
    }
    #endregion

    /// <summary>
    /// Restores the inputs to an empty name and the full 0 to 255 range.
    /// </summary>
    void ResetMappingFields()
    {
        NewFaderMappingName = string.Empty;
        MinFaderMappingValue = MinFaderValue;
        MaxFaderMappingValue = MaxFaderValue;
    }

    /// <summary>
    /// Also detaches the handler from the current Faders collection, which FixtureChanged attached.
    /// </summary>
    public override void Dispose()
    {
        base.Dispose();
        Faders.CollectionChanged -= FadersChanged;
    }

    /// <summary>
    /// The Reactive attribute generates properties that raise change notifications; the
    /// WhenAnyValue subscriptions depend on them.
    /// </summary>
    [Reactive] private FixturePresenter? _fixture;
    [Reactive] private IFaderInFixtureViewModel? _selectedFader;
    [Reactive] private string? _selectedFaderType;
    [Reactive] private string[] _faderNames = Array.Empty<string>();
    [Reactive] private string? _selectedFaderName;

    [Reactive] private bool _usePredefinedFaderNames;
    [Reactive] private bool _useCustomFaderName;

    [Reactive] private string? _newFaderMappingName;
    [Reactive] private double _minFaderMappingValue;
    [Reactive] private double _maxFaderMappingValue;
    /// <summary>
    /// Starts as an empty collection so FixtureChanged can detach its handler on the first call.
    /// </summary>
    [Reactive] private ObservableCollection<IFaderInFixtureViewModel> _faders = new();
    [Reactive] private ObservableCollection<DmxValueMappingViewModel>? _faderMappings = new();
    [Reactive] private DmxValueMappingViewModel? _selectedFaderMapping;
    [Reactive] private bool _canDeleteCustomFixture;
    [Reactive] private bool _canEditCustomFixture;
}
