using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using RALBENOR.Data.Models.Patch;
using RALBENOR.Data.Models.State;
using RALBENOR.Models.Enums;
using RALBENOR.Models.Universe;
using RALBENOR.Mutations.Fixture;
using RALBENOR.Utils;
using RALBENOR.Utils.Extensions;
using RALBENOR.ViewModels.Show;
using ReactiveUI;

namespace RALBENOR.ViewModels;

/// <summary>
/// The initialisation steps the constructor calls and the handlers the other pieces subscribe,
/// which stood in no piece.
/// </summary>
public partial class FixturesViewModel
{
    /// <summary>
    /// Builds the 16384 DMX address mappings, the 32 universe descriptions over them, and selects
    /// the first universe.
    /// </summary>
    private void InitializeUniverseViews()
    {
        InitializeMappings(CreateDMXMappings());
        UniverseDescriptor = Universes;

        // Presenters initialised before the grid existed take their cells now.
        foreach (var presenter in _fixturePresenterCache?.Presenters.Values ?? [])
        {
            if (presenter.IsUiInitialized && presenter.IsPatched)
            {
                RestoreFixtureMappings(presenter);
            }
        }
    }

    /// <summary>
    /// Builds the commands the page, its fader menus and the keyboard shortcuts (ShortcutService)
    /// reach, then the property, store and selection subscriptions; with useUiUpdateDelays the
    /// selection and fader value signals are throttled.
    /// </summary>
    private void InitKeyboardShortcuts(bool useUiUpdateDelays)
    {
        InitializeCommands();

        duplicateSelectedFixturesCommand = CreateDuplicateSelectedFixturesCommand();
        hm = BuildReactiveCommand(SetShowManufacturesLicenseTip);
        iy = BuildReactiveCommand(SetAllowCustomFixtureEdit);
        setFixtureToFixtureEditorCommand = BuildReactiveCommand(() => SetFixtureToFixtureEditor());
        setCanMakeNewFixtureFromSelectedDmxMappingsCommand = BuildReactiveCommand(() => SetCanMakeNewFixtureFromSelectedDmxMappings());
        fixturesAddedCommand = BuildReactiveCommand(OnFixturesAdded);
        setFaderValueCommand = BuildReactiveCommand<IFaderViewModel?>(SetFaderValue);
        selectTheSameFadersCommand = BuildReactiveCommand<IFaderViewModel?>(SelectTheSameFaders);
        bindToVstFaderCommand = BuildReactiveCommand<IFaderViewModel?>(BindToVstFader);

        SubscribeToPropertyChanged(useUiUpdateDelays);
        SubscribePatchPageBindings();
    }

    /// <summary>
    /// Builds the channel-type map of the patched fixtures, the output hook-up and the patch
    /// change signal, and reads the licence-driven flags once.
    /// </summary>
    private void InitializePatcher()
    {
        RebuildChannelTypeMap();
        CreateOutputService();

        patchChanged.Subscribe(_ => HandlePatchChanged()).AddToCompositeDisposable(Disposables);

        CommandExecutor.ExecuteCommand(SetShowManufacturesLicenseTipCommand);
        CommandExecutor.ExecuteCommand(SetAllowCustomFixtureEditCommand);
    }

    /// <summary>
    /// Runs on the UI thread after every fixture store change.
    /// </summary>
    private void ApplyFixtureStoreState(FixtureStoreState state)
    {
        RebuildChannelTypeMap();
        this.RaisePropertyChanged(nameof(UniverseFixtures));
        RaiseDuplicateSelectedFixturesCommandCanExecute();
        patchChanged.OnNext(Unit.Default);
    }

    /// <summary>
    /// Runs after the fixtures view has been laid out: shows the selected universe's mappings and
    /// fixtures.
    /// </summary>
    private void OnFixturesViewActivated()
    {
        UniverseMappings.ReplaceAll(SelectedUniverse?.Mappings ?? []);
        this.RaisePropertyChanged(nameof(UniverseFixtures));
    }

    /// <summary>
    /// When a program change ends, presenters the new program brought are initialised.
    /// </summary>
    private void OnProgramIsChanging(bool isChanging)
    {
        if (!isChanging)
        {
            InitAllUninitializedFixtures();
        }
    }

    private void OnSelectUniverse(FixturesUniverseDescription universe)
    {
        SelectedUniverse = universe;
    }

    private Task ReinitializeFadersUiAsync(CancellationToken cancellationToken)
    {
        return TimingProvider.ExecuteInUIThreadAsync(() =>
        {
            InitAllUninitializedFixtures();
            this.RaisePropertyChanged(nameof(SelectedFaders));
        }, cancellationToken);
    }

    /// <summary>
    /// Copy makes one duplicate of the selected fixtures, after them.
    /// </summary>
    private Task CopyFixtureCommandTask(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return DuplicateSelectedFixturesPressedAsync(1);
    }

    /// <summary>
    /// Export stores each selected fixture as a custom fixture, in the form the custom fixtures
    /// panel lists and the custom fixture editor saves (the presenter form went to the assistant,
    /// which this page's provider does not have, and the panel does not list it).
    /// </summary>
    private Task ExportFixtureCommandTask(CancellationToken cancellationToken)
    {
        foreach (var fixture in SelectedFixtures.ToArray())
        {
            cancellationToken.ThrowIfCancellationRequested();
            CustomFixtureProvider.AddOrReplaceV2(new CustomFixtureV2
            {
                Id = Guid.NewGuid(),
                Name = fixture.Record.Name,
                Channels = [.. fixture.Record.Channels.Select(c => new CustomFixtureChannel
                {
                    Name = c.Metadata.Name,
                    ChannelType = c.Metadata.Function,
                    DefaultValue = c.Metadata.DefaultValue,
                    Mappings = [],
                })],
                Version = 2,
            });
        }

        CustomFixturesPanel.RefreshList();
        return Task.CompletedTask;
    }

    private void SetShowManufacturesLicenseTip()
    {
        // The tip shows while the licence restricts the manufacturers.
        ShowManufacturesLicenseTip = Services.LicenseGate.AllowedManufacturers.Count > 0;
    }

    /// <summary>
    /// Runs the operation on the UI thread over every fader of the show.
    /// </summary>
    private async Task HandleFaderOperationAsync(Action<IEnumerable<IFaderViewModel>> operation, string operationName)
    {
        try
        {
            IEnumerable<IFaderViewModel> faders = _fixturePresenterCache?.AllFaders ?? [];
            await TimingProvider.ExecuteInUIThreadAsync(() => operation(faders), CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            UiLogger.LogException(ex);
            UiLogger.LogInfo($"{operationName}: {ex.Message}");
        }
    }

    private void ShowFaderInfo(string faderInfo)
    {
        LogInfo(faderInfo);
    }

    /// <summary>
    /// Locked fixtures are those with a locked channel.
    /// </summary>
    private static List<FixturePresenter> GetLockedFixtures(IEnumerable<FixturePresenter> fixtures)
    {
        return fixtures.Where(f => f.Record.Channels.Any(c => c.IsLocked)).ToList();
    }

    /// <summary>
    /// Locks are part of the patch structure, so they change only while it is editable.
    /// </summary>
    private Task<bool> CanChangeFixtureLocksAsync(IReadOnlyList<FixturePresenter> fixtures)
    {
        return Task.FromResult(fixtures.Count > 0 && Services.ModeService.IsStructureEditable);
    }

    /// <summary>
    /// Locks every channel of the fixtures, or unlocks them all when all are locked already.
    /// </summary>
    private Task ToggleFixtureLocksAsync(IReadOnlyList<FixturePresenter> fixtures)
    {
        var lockAll = !fixtures.All(f => f.Record.Channels.All(c => c.IsLocked));
        var updates = fixtures
            .Select(f => f.Record with { Channels = [.. f.Record.Channels.Select(c => c with { IsLocked = lockAll })] })
            .ToList();
        Services.Dispatcher.Dispatch(new UpdateFixturesBatchMutation(updates));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Fixtures with locked LED points are deleted only after a confirmation; false means the
    /// user cancelled.
    /// </summary>
    private async Task<bool> CheckProgramProtectionsAsync(IReadOnlyCollection<Guid> protectedFixtureIds)
    {
        if (protectedFixtureIds.Count == 0)
        {
            return true;
        }

        return await Services.DialogManager.ShowConfirmationAsync(
            FindLocalizedStringOrReturnTheKey("DeleteConfirmation"),
            string.Format(FindLocalizedStringOrReturnTheKey("DeleteProtectedFixturesConfirmation"), protectedFixtureIds.Count),
            TimingProvider,
            CancellationToken.None,
            null,
            true,
            "Delete").ConfigureAwait(true);
    }

    #region Patch page bindings (FixturesUserControl.xaml)

    /// <summary>
    /// The page shows the devices page in the universe view and the DMX channel grid in the
    /// channel view.
    /// </summary>
    public bool IsUniverseView => SelectedViewMode?.Value?.InitialValue == FixturesViewMode.UniverseView;

    public bool IsChannelView => SelectedViewMode?.Value?.InitialValue == FixturesViewMode.ChannelView;

    public ICommand ShowUniverseViewCommand => SelectUniverseViewCommand;

    public ICommand ShowChannelViewCommand => SelectChannelViewCommand;

    /// <summary>
    /// Opens the custom fixture editor on a new fixture; custom fixtures are licence-gated.
    /// </summary>
    public ICommand CreateCustomFixtureCommand => OpenCustomFixturesEditorCommand;

    public bool CanCreateCustomFixtures => AllowCustomFixturesEdit;

    public bool IsDuplicatePanelVisible => HasSelectedFixture;

    private void SubscribePatchPageBindings()
    {
        this.WhenAnyValue(o => o.SelectedViewMode)
            .Subscribe(_ =>
            {
                this.RaisePropertyChanged(nameof(IsUniverseView));
                this.RaisePropertyChanged(nameof(IsChannelView));
            })
            .AddToCompositeDisposable(Disposables);
        this.WhenAnyValue(o => o.AllowCustomFixturesEdit)
            .Subscribe(_ => this.RaisePropertyChanged(nameof(CanCreateCustomFixtures)))
            .AddToCompositeDisposable(Disposables);
        this.WhenAnyValue(o => o.HasSelectedFixture)
            .Subscribe(_ => this.RaisePropertyChanged(nameof(IsDuplicatePanelVisible)))
            .AddToCompositeDisposable(Disposables);
    }

    #endregion
}
