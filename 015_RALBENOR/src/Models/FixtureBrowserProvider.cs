/*
 * Runs a three-level drill-down browser that goes from manufacturers to fixtures to modes. Picking
 * a node records it at the current level and moves one level deeper, which runs
 * UpdateBindingsCommand. That command resets the title, the arrow states and the filter text, then
 * rebuilds FixtureBrowser from the loader for the new level. The left and right commands move one
 * level at a time and stop at the ends. The filter text of each level is saved when the user
 * leaves it and restored on return. fixturesViewModel.UpdateBindingsAllowed is switched off while
 * the browser loads or filters, so node changes raised in that window are ignored.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.ViewModels;
using ReactiveUI.SourceGenerators;
using Avalonia.Controls;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.Selection;
using RALBENOR.DependencyInjection;
using RALBENOR.Utils;
using RALBENOR.Utils.Extensions;
using RALBENOR.Utils.Patch;
using ReactiveUI;
using Guard = CommunityToolkit.Diagnostics.Guard;
using System.Windows.Input;
using RALBENOR.ViewModels.Models;

namespace RALBENOR.Models;

public sealed partial class FixtureBrowserProvider : RalbenorBaseViewModel,
    INodeBrowserLoaderProvider, INodeBrowserProvider
{
    public FixtureBrowserProvider(ViewModelServices services,
        IFixturesViewModel fixturesViewModel) : base(services)
    {
        // Throws on null before the field is stored, so later code can dereference
        // fixturesViewModel without checks.
        Guard.IsNotNull(fixturesViewModel);
        this.fixturesViewModel = fixturesViewModel;

        SwitchDisplayModeLeft = BuildReactiveCommand(SwitchDisplayModeLeftAsync);
        SwitchDisplayModeRight = BuildReactiveCommand(SwitchDisplayModeRightAsync);

        updateBindingsCommand = BuildReactiveCommand(UpdateBindingsAsync);

        // Runs after the commands are built because OnNodeChanged may execute
        // UpdateBindingsCommand.
        SubscribeToProperties();
    }

    private void SubscribeToProperties()
    {
        ReactiveUI.WhenAnyMixin.WhenAnyValue(this, v => v.SelectedNode)
            .Subscribe(OnNodeChanged)
            .DisposeWith(Disposables);

        // The filter is applied only after 150 ms without a new value, timed on the injected time
        // scheduler. The result is then moved to the UI thread because it touches the browser view
        // model.
        this.WhenAnyValue(x => x.NameFilter)
            .Throttle(TimeSpan.FromMilliseconds(150), Services.Schedulers.Time)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(ApplyFilter)
            .DisposeWith(Disposables);
    }

    [ReactiveUI.SourceGenerators.Reactive]
    IFixtureBrowserViewModel? fixtureBrowser = null;
    private readonly IFixturesViewModel fixturesViewModel;

    private void OnNodeChanged(Node? node)
    {
        // Null arrives when LoadNodeBrowserAsync clears SelectedNode. Changes are also ignored
        // while UpdateBindingsAllowed is false.
        if (node == null || !fixturesViewModel.UpdateBindingsAllowed) return;
        fixturesViewModel.SelectedFavouriteFixture = null;

        // Saves the current level's filter text before the switch below changes
        // CurrentDisplayMode.
        ResetSelection();

        // Clears the old marks so only the node picked now ends up with IsSelected set.
        FixtureBrowser?.SourceNodes.ForEach(n => n.IsSelected = false);
        var previousDisplayMode = CurrentDisplayMode;
        // In Manufactures, a pick stores the manufacturer, clears the deeper picks and moves to
        // Lights. In Lights, it stores the light and moves to Modes. In Modes, it only stores the
        // mode and the level stays the same.
        switch (CurrentDisplayMode)
        {
            case FixturesControlDisplayMode.Manufactures:
                SelectedManufactureNode = node;
                SelectedLightNode = null;
                SelectedModeNode = null;
                CurrentDisplayMode = FixturesControlDisplayMode.Lights;
                break;
            case FixturesControlDisplayMode.Lights:
                SelectedLightNode = node;
                SelectedModeNode = null;
                CurrentDisplayMode = FixturesControlDisplayMode.Modes;
                break;
            case FixturesControlDisplayMode.Modes:
                SelectedModeNode = node;
                break;
            default:
                throw new NotSupportedException(CurrentDisplayMode.ToString());
        }

        node.IsSelected = true;

        // Reloads only when the level changed, so picking a mode keeps the current list in place.
        if (!previousDisplayMode.Equals(CurrentDisplayMode))
            CommandExecutor.ExecuteCommand(UpdateBindingsCommand);
    }

    private ICommand? switchDisplayModeLeft;

    public ICommand? SwitchDisplayModeLeft
    {
        get => switchDisplayModeLeft;
        set => switchDisplayModeLeft = value;
    }

    private ICommand? switchDisplayModeRight;

    public ICommand? SwitchDisplayModeRight
    {
        get => switchDisplayModeRight;
        set => switchDisplayModeRight = value;
    }

    private readonly ICommand updateBindingsCommand;

    public ICommand UpdateBindingsCommand 
        => updateBindingsCommand;

    /// <summary>
    /// Resource keys for the title of each level, resolved in UpdateBindingsAsync.
    /// </summary>
    private readonly Dictionary<FixturesControlDisplayMode, string> displayModeNames = new()
    {
        { FixturesControlDisplayMode.Manufactures, "FixtureBrowserMode_Manufacturers" },
        { FixturesControlDisplayMode.Lights, "FixtureBrowserMode_Fixtures" },
        { FixturesControlDisplayMode.Modes, "FixtureBrowserMode_Modes" }
    };

    /// <summary>
    /// Filter text saved per level by ResetSelection and put back into NameFilter by
    /// UpdateBindingsAsync.
    /// </summary>
    string savedManufacturerFilter = string.Empty;
    string savedFixtureFilter = string.Empty;
    string savedModeFilter = string.Empty;

    [Reactive]
    bool isSwitchDisplayModeLeftEnabled; 
    
    [Reactive]
    bool isSwitchDisplayModeRightEnabled;

    [Reactive]
    Node? selectedManufactureNode;

    [Reactive]
    Node? selectedLightNode;

    [Reactive]
    Node? selectedModeNode;

    [Reactive]
    string nameFilter = string.Empty;

    [Reactive]
    string displayModeTitle = string.Empty;

    [Reactive]
    string searchTitle = string.Empty;

    [Reactive]
    string searchToolTip = string.Empty;

    [Reactive]
    SelectionMode listBoxSelectionMode = SelectionMode.Toggle;

    public ISelectionManager SelectionManager
        => Services.LedMappingSelectionAdapter.SelectionManager;

    /// <summary>
    /// Sets the title, the arrow states and the filter text for the current level, then returns the
    /// load task. The command therefore finishes only after the browser has been rebuilt.
    /// </summary>
    private Task UpdateBindingsAsync(CancellationToken arg)
    {
        NameFilter = string.Empty;
        var currentDisplayMode = CurrentDisplayMode;
        DisplayModeTitle = FindLocalizedStringOrReturnTheKey(displayModeNames[currentDisplayMode]);

        switch (currentDisplayMode)
        {
            case FixturesControlDisplayMode.Manufactures:

                IsSwitchDisplayModeLeftEnabled = false;
                IsSwitchDisplayModeRightEnabled = true;

                SearchTitle = FindLocalizedStringOrReturnTheKey("ManufacturerSearchTextBoxWatermark");
                SearchToolTip = FindLocalizedStringOrReturnTheKey("ManufacturerSearchTextBoxToolTip");

                NameFilter = savedManufacturerFilter;

                // Going back to the top level drops the chosen manufacturer.
                SelectedManufactureNode = null;

                break;
            case FixturesControlDisplayMode.Lights:

                IsSwitchDisplayModeLeftEnabled = true;
                // Right stays disabled until a fixture has been picked at this level.
                IsSwitchDisplayModeRightEnabled = SelectedLightNode != null;

                SearchTitle = FindLocalizedStringOrReturnTheKey("FixtureSearchTextBoxWatermark");
                SearchToolTip = FindLocalizedStringOrReturnTheKey("FixtureSearchTextBoxToolTip");

                NameFilter = savedFixtureFilter;

                break;

            case FixturesControlDisplayMode.Modes:

                IsSwitchDisplayModeLeftEnabled = true;
                IsSwitchDisplayModeRightEnabled = false;

                SearchTitle = FindLocalizedStringOrReturnTheKey("ModeSearchTextBoxWatermark");
                SearchToolTip = FindLocalizedStringOrReturnTheKey("ModeSearchTextBoxToolTip");

                NameFilter = savedModeFilter;

                break;

            default:
                throw new NotSupportedException(CurrentDisplayMode.ToString());
        }
        return LoadNodeBrowserAsync(arg);

    }

    private async Task LoadNodeBrowserAsync(CancellationToken token)
    {
        // Off from here until the new browser is built and filtered, so clearing SelectedNode and
        // loading do not re-enter OnNodeChanged.
        fixturesViewModel.UpdateBindingsAllowed = false;

        SelectedNode = null;

        // The await resumes on the captured context, so the code after this line stays on the UI thread.
        var nodes = await GetNodesLoader().GetNodesAsync(token).ConfigureAwait(true);

        FixtureBrowser = new FixtureBrowserViewModel(
            DisplayModeTitle,
            SearchTitle,
            SearchToolTip,
            nodes);

        // Applies the restored filter at once rather than waiting for the throttled subscription.
        FixtureBrowser.ApplyFilter(NameFilter);

        fixturesViewModel.UpdateBindingsAllowed = true;

    }



    /// <summary>
    /// Moves one level using the enum's integer value, capped at 2. For example, Lights (1) goes to
    /// 2, while Modes (2) stays at 2 and only reloads.
    /// </summary>
    private Task SwitchDisplayModeRightAsync(CancellationToken arg)
    {
        var index = GetCurrentIndex() + 1;
        if (index > 2)
            index = 2;

        return SwitchToAsync(index, arg);
    }

    private Task SwitchDisplayModeLeftAsync(CancellationToken arg)
    {
        // Capped at 0, so pressing left at Manufactures reloads the same level.
        var index = GetCurrentIndex() - 1;
        if (index < 0)
            index = 0;

        return SwitchToAsync(index, arg);
    }

    private int GetCurrentIndex() => (int)CurrentDisplayMode;

    /// <summary>
    /// Saves the filter of the level being left before changing the mode. It then checks for
    /// cancellation before starting the reload.
    /// </summary>
    private Task SwitchToAsync(int index, CancellationToken token)
    {
        ResetSelection();

        CurrentDisplayMode = RetrieveModeByIndex(index);

        token.ThrowIfCancellationRequested();

        return UpdateBindingsAsync(token);
    }

    private static FixturesControlDisplayMode RetrieveModeByIndex(int mode) 
        => (FixturesControlDisplayMode)mode;

    /// <summary>
    /// Stores the current NameFilter for the current level and clears the saved filters of the
    /// deeper levels. For example, leaving Manufactures with "ab" stores "ab" and empties the
    /// fixture and mode filters, so the deeper levels reopen unfiltered.
    /// </summary>
    private void ResetSelection()
    {
        switch (CurrentDisplayMode)
        {
            case FixturesControlDisplayMode.Manufactures:
                savedManufacturerFilter = NameFilter;
                savedFixtureFilter = string.Empty;
                savedModeFilter = string.Empty;
                break;
            case FixturesControlDisplayMode.Lights:
                savedFixtureFilter = NameFilter;
                savedModeFilter = string.Empty;
                break;
            case FixturesControlDisplayMode.Modes:
                savedModeFilter = NameFilter;
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// A new loader is built on every call for the current level. Any other mode value throws.
    /// </summary>
    public INodesLoader GetNodesLoader() 
        => CurrentDisplayMode switch
        {
            FixturesControlDisplayMode.Manufactures 
                => new ManufacturesLoader(fixturesViewModel, Services.TimingProvider, Services.LicenseGate),

            FixturesControlDisplayMode.Lights 
                => new FixturesLoader(fixturesViewModel),

            FixturesControlDisplayMode.Modes 
                => new FixtureModesLoader(fixturesViewModel),

            _ => throw new NotImplementedException(DisplayModeTitle)
        };

    [Reactive]
    private Node? selectedNode;

    [Reactive]
    private FixturesControlDisplayMode currentDisplayMode;

    /// <summary>
    /// Bindings are off during filtering so that selection changes caused by it do not trigger
    /// OnNodeChanged.
    /// </summary>
    private void ApplyFilter(string nameFilter)
    { 
        fixturesViewModel.UpdateBindingsAllowed = false; 
        FixtureBrowser?.ApplyFilter(nameFilter); 
        fixturesViewModel.UpdateBindingsAllowed = true; 
    }
}
