/*
 * Hosts the channel-grid page where fixtures are patched. It builds the dock panels around the
 * grid, keeps the span overlay in step with the view model, and turns drags into placements. Each
 * new view model that arrives through DataContext first tears down the earlier handlers, then gets
 * fresh Rx subscriptions and overlay events, and those refresh the overlay on every change. Two
 * drag paths share one ghost adorner. Spans already on the grid raise overlay events and end in an
 * undoable move command. Items dragged in from a browser arrive as DragDrop events and end in a
 * new fixture on the view model. Both paths check universe bounds and occupancy against the view
 * model's mappings before they accept a drop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using RALBENOR.Avalonia.Utils;
using RALBENOR.Avalonia.Views;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Commands.Core;
using RALBENOR.Commands.Fixtures;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Models.Patch;
using RALBENOR.Data.Models.Store.DockLayout;
using RALBENOR.Data.Services;
using RALBENOR.Pages.Controls;
using RALBENOR.Utils;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Models;
using RALBENOR.ViewModels.Show;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using DockLayoutModel = RALBENOR.Data.Models.Store.DockLayout.DockPageLayout;
using DockLayoutService = RALBENOR.Data.Services.IDockLayoutService;

namespace RALBENOR.Pages;

public partial class FixturesUserControl : UserControl
{
    #region Disposable

    /// <summary>
    /// Width and height of one channel cell in the grid. It is used for the ghost bar, and with
    /// ChannelCellGap it adds up to the 46 that the hit-testing code divides by.
    /// </summary>
    private const double ChannelCellSize = 42d;
    private const double ChannelCellGap = 4d;

    /// <summary>
    /// Resolved once in the constructor and used to marshal the list scroll onto the UI thread.
    /// </summary>
    private readonly Data.ITimingProvider _timingProvider;
    /// <summary>
    /// Owns every Rx subscription made for the current view model. UnsubscribeFromSpanOverlayEvents
    /// disposes it and replaces it with a new one, so the field is never left holding disposed
    /// subscriptions.
    /// </summary>
    private System.Reactive.Disposables.CompositeDisposable _disposables = null!;
    private ListBox? _nodesListBox;
    private Canvas? _spanDragGhostOverlay;
    private DragGhostAdorner? _dragGhostAdorner;
    /// <summary>
    /// Colour for the ghost of an item dragged in from a browser. It is picked once per drag so the
    /// preview does not flicker between colours on each DragOver, reused on drop, and reset in
    /// CleanupGhostOverlay.
    /// </summary>
    private IBrush? _dragGhostBrush;
    private ChannelSpanOverlay? _channelSpanOverlay;
    private Grid? _channelGridDropTarget;
    private RalbenorDockHost? _dockHost;
    private FixtureBrowserPanel? _fixtureBrowserPanel;
    /// <summary>
    /// Guards InitializeDockPanels, so panels are registered with the dock host only once, even
    /// when the view model changes later.
    /// </summary>
    private bool _dockPanelsInitialized;
    private ICommandManager? _commandManager;
    /// <summary>
    /// Tracks the current DataContext as a FixturesViewModel, or null when it is anything else.
    /// </summary>
    private FixturesViewModel? _viewModel;
    /// <summary>
    /// The view model that subscriptions were last built for. It lets OnDataContextChanged skip
    /// rewiring when the same instance is set again.
    /// </summary>
    private FixturesViewModel? _boundViewModel;

    private Data.ITimingProvider TimingProvider => _timingProvider;

    private System.Reactive.Disposables.CompositeDisposable Disposables
    {
        get => _disposables;
        set => _disposables = value;
    }

    private FixturesViewModel? ViewModel
    {
        get => _viewModel;
        set => _viewModel = value;
    }

    /// <summary>
    /// The overlay's Mappings viewed as a non-generic IList. It is null when the overlay is missing
    /// or its Mappings is not an IList.
    /// </summary>
    private IList? OverlayMappings => _channelSpanOverlay?.Mappings as IList;

    #endregion

    /// <summary>
    /// Services and the disposable container are set up before the XAML loads. The named controls
    /// can only be looked up after InitializeComponent has loaded them. Any lookup may return null,
    /// and later code checks each field before use.
    /// </summary>
    public FixturesUserControl()
    {
        _timingProvider = App.ServiceProvider.GetRequiredService<Data.ITimingProvider>();
        Disposables = new System.Reactive.Disposables.CompositeDisposable();
        InitializeComponent();
        _channelSpanOverlay = this.FindControl<ChannelSpanOverlay>("ChannelSpanOverlay");
        _channelGridDropTarget = this.FindControl<Grid>("ChannelGridDropTarget");
        _dockHost = this.FindControl<RalbenorDockHost>("ChannelViewDockHost");
        _spanDragGhostOverlay = this.FindControl<Canvas>("SpanDragGhostOverlay");
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    #region Menu Logic

    /// <summary>
    /// Delete or Backspace removes fixtures through the view model's delete command and marks the
    /// key handled, so it does not bubble further. Other keys, or a missing view model, pass
    /// through untouched.
    /// </summary>
    public void OnPatchKeyDown(object? o, KeyEventArgs keyEventArgs)
    {
        var vm = ViewModel;
        if (KeyboardUtility.DeleteOrBackspacePressed(keyEventArgs) && vm is not null)
        {
            CommandExecutor.ExecuteCommand(vm.DeleteFixtureCommand);
            keyEventArgs.Handled = true;
        }
    }

    #endregion

    /// <summary>
    /// ViewModel always follows the new DataContext. Rewiring only happens for a non-null view
    /// model that differs from the one already bound. Handlers are removed before they are added
    /// again, because InitializeViewModelSubscriptions attaches overlay and drop handlers
    /// unconditionally and would otherwise attach them twice.
    /// </summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        var vm = DataContext as FixturesViewModel;
        ViewModel = vm;
        if (vm is null || vm.Equals(_boundViewModel)) return;
        _boundViewModel = ViewModel;

        UnsubscribeFromSpanOverlayEvents();
        InitializeViewModelSubscriptions();
        SubscribeToFixtureBrowserChanges();
    }

    /// <summary>
    /// Wires the view model and controls together. If no fixture browser exists yet, it asks the
    /// provider to build its bindings. It sets up the dock panels and subscribes to the three
    /// collections that drive the overlay, observing on the UI thread so the overlay is touched
    /// only there. It then hooks undo/redo, the overlay's span-drag events and the grid's DragDrop
    /// events.
    /// </summary>
    private void InitializeViewModelSubscriptions()
    {
        var vm = ViewModel;
        if (vm is not null)
        {
            if (vm.NodeBrowserProvider.FixtureBrowser is null)
            {
                CommandExecutor.ExecuteCommand(vm.NodeBrowserProvider.UpdateBindingsCommand);
            }

            InitializeDockPanels();

            vm.WhenAnyValue(x => x.Mappings)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(OnMappingsChanged)
                .DisposeWith(Disposables);
            vm.WhenAnyValue(x => x.UniverseFixtures)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(OnUniverseFixturesChanged)
                .DisposeWith(Disposables);
            vm.WhenAnyValue(x => x.SelectedFixtures)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(OnSelectedFixturesChanged)
                .DisposeWith(Disposables);

            // Undo and redo can change mappings without the view model's properties raising the
            // observed changes, so spans are refreshed after either one. The handlers are removed
            // in UnsubscribeFromSpanOverlayEvents.
            _commandManager = App.ServiceProvider.GetRequiredService<ICommandManager>();
            _commandManager.UndoCompleted += OnUndoRedoCompleted;
            _commandManager.RedoCompleted += OnUndoRedoCompleted;
        }

        if (_channelSpanOverlay is not null)
        {
            _channelSpanOverlay.SpanClicked += OnSpanClicked;
            _channelSpanOverlay.SpanDragStarted += OnSpanDragStarted;
            _channelSpanOverlay.SpanDragMoved += OnSpanDragMoved;
            _channelSpanOverlay.SpanDropRequested += OnSpanDrop;
            _channelSpanOverlay.SpanDragEnded += OnSpanDragEnded;
        }

        if (_channelGridDropTarget is not null)
        {
            // Routed handlers on the grid receive drags that start outside the overlay, such as
            // fixtures from the library browser. Spans moved inside the grid go through the
            // overlay events above.
            _channelGridDropTarget.AddHandler(DragDrop.DragOverEvent, OnSpanDragOver);
            _channelGridDropTarget.AddHandler(DragDrop.DropEvent, OnSpanDrop);
            _channelGridDropTarget.AddHandler(DragDrop.DragLeaveEvent, OnSpanDragLeave);
        }
    }

    /// <summary>
    /// Builds the browser panels, the universe selector with its upsell banner, and the right-side
    /// panels, then registers each with the dock host under a fixed id. The ids must match those in
    /// GetDefaultInteractiveLayout and in any saved layout, or the panel will not be placed.
    /// </summary>
    private void InitializeDockPanels()
    {
        if (_dockHost == null || _dockPanelsInitialized) return;

        _fixtureBrowserPanel = new FixtureBrowserPanel();
        _nodesListBox =
            _fixtureBrowserPanel.FindControl<ListBox>("NodesListBox");

        // The browser panel is wrapped in a collapsible group so the dock shows it with a chevron.
        // The list box found inside it is what ClearNodesSelection and the scroll-to-top act on.
        var fixtureBrowserGroup = new RalbenorInteractiveGroup
        {
            ShowCollapseChevron = true,
            ContentMargin = default,
            Content = _fixtureBrowserPanel
        };
        _dockHost.RegisterPanel("FixtureBrowser", fixtureBrowserGroup, "DockPanel_FixtureLibrary",
            DockZonePosition.Left);

        // Last height this code assigned to the browser group. NaN means none. It lets the layout
        // handler tell its own assignment apart from a change made elsewhere.
        double panelFixtureBrowserHeight = double.NaN;
        var fixtureBrowserSizingAttached = false;
        // Sizing waits until the group sits in the dock's StackPanel inside a ScrollViewer. The
        // flag is checked both before and inside the posted callback, because several attach
        // events can queue callbacks before the first one runs, and only one LayoutUpdated handler
        // may be added.
        fixtureBrowserGroup.AttachedToVisualTree += (_, _) =>
        {
            if (fixtureBrowserSizingAttached) return;
            Dispatcher.UIThread.Post(() =>
            {
                if (fixtureBrowserSizingAttached) return;
                if (fixtureBrowserGroup.Parent is not StackPanel sp) return;
                if (sp.Parent is not ScrollViewer sv) return;
                // The outer scroll bar is turned off because the browser group is stretched to
                // fill the rest of the viewport instead of letting the stack scroll.
                sv.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                sp.LayoutUpdated += (_, _) =>
                {
                    // A collapsed group goes back to automatic height, and the remembered height
                    // is cleared so it is recalculated on the next expand.
                    if (!fixtureBrowserGroup.ShowContent)
                    {
                        if (!double.IsNaN(fixtureBrowserGroup.Height))
                        {
                            fixtureBrowserGroup.Height = double.NaN;
                            panelFixtureBrowserHeight = double.NaN;
                        }
                        return;
                    }
                    // Fill the viewport minus the other panels' desired heights, but never less
                    // than 100. For example, with an 800-high viewport and siblings of 300 and
                    // 150, the height is 350. With siblings totalling 750 it becomes 100.
                    var availableHeight = sv.Bounds.Height;
                    double otherHeight = 0;
                    foreach (var child in sp.Children)
                    {
                        if (!ReferenceEquals(child, fixtureBrowserGroup))
                        {
                            otherHeight += child.DesiredSize.Height;
                        }
                    }
                    var newHeight = Math.Max(100, availableHeight - otherHeight);
                    var current = fixtureBrowserGroup.Height;
                    // When the height differs by more than 1 from what this handler last set,
                    // something else has resized the group, so it is left alone.
                    if (!double.IsNaN(current) && !double.IsNaN(panelFixtureBrowserHeight) &&
                        Math.Abs(current - panelFixtureBrowserHeight) > 1) return;
                    // The 1-pixel tolerance stops small layout differences from setting Height
                    // again. Each set of Height causes another layout pass and so another call of
                    // this handler.
                    if (double.IsNaN(current) || Math.Abs(current - newHeight) > 1)
                    {
                        fixtureBrowserGroup.Height = newHeight;
                        panelFixtureBrowserHeight = newHeight;
                    }
                };
                fixtureBrowserSizingAttached = true;
            }, DispatcherPriority.Loaded);
        };

        var gdtfLibraryGroup = new RalbenorInteractiveGroup
        {
            ShowCollapseChevron = true,
            ContentMargin = default,
            Content = new GdtfLibraryPanel
            {
                [!DataContextProperty] = new Binding(nameof(ViewModel.GdtfLibraryBrowserProvider))
            }
        };
        _dockHost.RegisterPanel("GdtfLibrary", gdtfLibraryGroup, "DockPanel_GdtfLibrary", DockZonePosition.Left);

        var universeGridSelector = new UniverseGridSelector();
        universeGridSelector.Bind(UniverseGridSelector.SearchWatermarkProperty,
            new Binding("LocalizationStrings[SearchUniverses]") { Mode = BindingMode.OneWay });
        universeGridSelector.Bind(UniverseGridSelector.ItemsProperty,
            new Binding("Universes") { Mode = BindingMode.OneWay });
        universeGridSelector.Bind(UniverseGridSelector.SelectCommandProperty,
            new Binding("SelectUniverseCommand"));
        // The selector is enabled exactly when ShowLicenseLimitedTip is false, and the upsell
        // below is visible exactly when it is true, so only one of the two is active at a time.
        universeGridSelector.Bind(IsEnabledProperty,
            new Binding("MainWindowViewModel.DevicesPageViewModel.ShowLicenseLimitedTip")
            {
                Mode = BindingMode.OneWay,
                Converter = new FuncValueConverter<bool, bool>(x => !x)
            });

        var premiumUpsell = new PremiumUpsell { ShowIcon = false };
        premiumUpsell.Bind(PremiumUpsell.MessageProperty,
            new Binding("LocalizationStrings[PremiumMultiUniverseBanner]") { Mode = BindingMode.OneWay });
        premiumUpsell.Bind(PremiumUpsell.ButtonTextProperty,
            new Binding("LocalizationStrings[PremiumUpgradeButton]") { Mode = BindingMode.OneWay });
        premiumUpsell.Bind(PremiumUpsell.CommandProperty,
            new Binding("MainWindowViewModel.OpenPreferences"));
        premiumUpsell.CommandParameter = 5;
        premiumUpsell.Bind(IsVisibleProperty,
            new Binding("MainWindowViewModel.DevicesPageViewModel.ShowLicenseLimitedTip")
            {
                Mode = BindingMode.OneWay
            });

        var universesStack = new StackPanel { Spacing = 8 };
        universesStack.Children.Add(universeGridSelector);
        universesStack.Children.Add(premiumUpsell);

        var universesGroup = new RalbenorInteractiveGroup
        {
            VerticalAlignment = VerticalAlignment.Top,
            IsResizable = false,
            ShowCollapseChevron = true,
            Content = universesStack
        };
        universesGroup.AttachedToVisualTree += (_, _) => universesGroup.ContentMargin = new Thickness(8);

        _dockHost.RegisterPanel("Universes", universesGroup, "Universes", DockZonePosition.Right);

        var favouritesPanel = new FavouritesPanel();
        _dockHost.RegisterPanel("Favourites", favouritesPanel, "DockPanel_Favourites", DockZonePosition.Right);

        var customFixturesPanel = new CustomFixturesPanel
        {
            [!DataContextProperty] = new Binding("CustomFixturesPanel")
        };
        _dockHost.RegisterPanel("CustomFixtures", customFixturesPanel, "CustomFixtures", DockZonePosition.Right);

        var fixtureInformationPanel = new FixtureInformationPanel();
        _dockHost.RegisterPanel("FixtureInfo", fixtureInformationPanel, "FixtureInformation", DockZonePosition.Right);

        double panelFixtureInfoHeight = double.NaN;
        var fixtureInfoSizingAttached = false;
        // Same fill-the-rest sizing as the browser group, except that the fixture panel may be
        // wrapped by the dock. The parent walk finds whichever ancestor is the StackPanel's direct
        // child and sizes that ancestor instead.
        fixtureInformationPanel.AttachedToVisualTree += (_, _) =>
        {
            if (fixtureInfoSizingAttached) return;
            Dispatcher.UIThread.Post(() =>
            {
                if (fixtureInfoSizingAttached) return;
                Control? current = fixtureInformationPanel;
                StackPanel? parentStack = null;
                Control? directChild = null;
                // Climbs until an ancestor's parent is a StackPanel. If none is found before the
                // root, or the stack is not inside a ScrollViewer, sizing is not attached. The
                // flag then stays false, so a later attach tries again.
                while (current?.Parent != null)
                {
                    if (current.Parent is StackPanel sp)
                    {
                        parentStack = sp;
                        directChild = current;
                        break;
                    }

                    current = current.Parent as Control;
                }

                if (parentStack is null || directChild is null)
                    return;

                if (parentStack.Parent is not ScrollViewer scrollViewer)
                    return;

                scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;

                var panelGroup = directChild as RalbenorInteractiveGroup;
                parentStack.LayoutUpdated += (_, _) =>
                {
                    // If the wrapper is not an RalbenorInteractiveGroup, there is no collapse state,
                    // and the panel is always sized.
                    if (panelGroup is not null && !panelGroup.ShowContent)
                    {
                        if (!double.IsNaN(directChild.Height))
                        {
                            directChild.Height = double.NaN;
                            panelFixtureInfoHeight = double.NaN;
                        }
                        return;
                    }
                    var availableHeight = scrollViewer.Bounds.Height;
                    double otherHeight = 0;
                    foreach (var child in parentStack.Children)
                    {
                        if (!ReferenceEquals(child, directChild))
                        {
                            otherHeight += child.DesiredSize.Height;
                        }
                    }
                    // Same calculation as for the browser group: the viewport height minus the
                    // siblings' desired heights, with a floor of 100.
                    var newHeight = Math.Max(100, availableHeight - otherHeight);
                    var currentHeight = directChild.Height;
                    // A height that differs by more than 1 from the last value set here counts as
                    // set elsewhere and is kept.
                    if (!double.IsNaN(currentHeight) && !double.IsNaN(panelFixtureInfoHeight) &&
                        Math.Abs(currentHeight - panelFixtureInfoHeight) > 1) return;
                    if (double.IsNaN(currentHeight) || Math.Abs(currentHeight - newHeight) > 1)
                    {
                        directChild.Height = newHeight;
                        panelFixtureInfoHeight = newHeight;
                    }
                };
                fixtureInfoSizingAttached = true;
            });
        };

        // With the layout service, the built-in layout is registered as the page's default and the
        // page's stored layout is applied. Without it, the built-in layout is applied directly and
        // changes are not saved.
        var dockLayoutService = GetDockLayoutService();
        if (dockLayoutService is not null)
        {
            var defaultLayout = GetDefaultInteractiveLayout();
            dockLayoutService.RegisterDefaultLayout("ChannelView", defaultLayout);
            _dockHost.ApplyLayout(dockLayoutService.GetPageLayout("ChannelView"));
        }
        else
        {
            _dockHost.ApplyLayout(GetDefaultInteractiveLayout());
        }

        // Subscribed only after the initial ApplyLayout.
        _dockHost.LayoutChanged += OnDockHostLayoutChanged;

        _dockPanelsInitialized = true;
    }

    /// <summary>
    /// Built-in arrangement: two browsers on the left at 250, four panels on the right at 280, and
    /// an empty bottom zone at 200. The PanelId values refer to the ids registered in
    /// InitializeDockPanels.
    /// </summary>
    private static DockLayoutModel GetDefaultInteractiveLayout()
    {
        return new DockLayoutModel
        {
            PageId = "ChannelView",
            LeftZone = new DockZoneState
            {
                Size = 250,
                Panels =
                {
                    new DockPanelState { PanelId = "FixtureBrowser" },
                    new DockPanelState { PanelId = "GdtfLibrary" }
                }
            },
            RightZone = new DockZoneState
            {
                Size = 280,
                Panels =
                {
                    new DockPanelState { PanelId = "Universes" },
                    new DockPanelState { PanelId = "Favourites" },
                    new DockPanelState { PanelId = "CustomFixtures" },
                    new DockPanelState { PanelId = "FixtureInfo" },
                }
            },
            BottomZone = new DockZoneState { Size = 200 }
        };
    }

    private void OnDockHostLayoutChanged(object? sender, DockLayoutModel layout)
    {
        GetDockLayoutService()?.SavePageLayout(layout);
    }

    /// <summary>
    /// Exceptions from the lookup are swallowed and treated the same as a missing service, so
    /// callers only have to handle null.
    /// </summary>
    private static DockLayoutService? GetDockLayoutService()
    {
        try
        {
            return App.ServiceProvider.GetService<DockLayoutService>();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Pushes the selected fixtures' instance ids to the overlay for highlighting. An empty
    /// selection clears the highlight instead of passing an empty list.
    /// </summary>
    private void OnSelectedFixturesChanged(IEnumerable<FixturePresenter> selectedFixtures)
    {
        if (_channelSpanOverlay is null) return;
        var selectedIds = selectedFixtures.Select(f => f.InstanceId).ToList();
        if (selectedIds.Count > 0)
        {
            _channelSpanOverlay.SetSelectedFixtureIds(selectedIds);
            return;
        }

        _channelSpanOverlay.ClearSelectedFixtureIds();
    }

    private void OnUndoRedoCompleted(object? sender, EventArgs e)
    {
        _channelSpanOverlay?.RefreshSpans();
    }

    /// <summary>
    /// The list box is copied to a local so the UI-thread delegate uses the instance captured now.
    /// Failures are logged, not rethrown, because the caller starts this without awaiting it.
    /// </summary>
    private async Task ScrollNodesListToTopAsync()
    {
        if (_nodesListBox is null) return;
        try
        {
            var listBox = _nodesListBox;
            await TimingProvider.ExecuteInUIThreadAsync(() => listBox.ScrollIntoView(0), CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            App.ServiceProvider.GetRequiredService<IRalbenorLogger>().LogException(ex);
        }
    }

    private void ClearNodesSelection()
    {
        if (_nodesListBox is not null)
        {
            _nodesListBox.SelectedIndex = -1;
        }
    }

    /// <summary>
    /// A new fixture browser means new list contents, so the old selection index and scroll
    /// position no longer apply.
    /// </summary>
    private void OnFixturesBrowserChanged(IFixtureBrowserViewModel fixtureBrowser)
    {
        ClearNodesSelection();
        ScrollNodesListToTopAsync().FireAndForget();
    }

    private void SubscribeToFixtureBrowserChanges()
    {
        var vm = ViewModel;
        if (vm is null) return;
        vm.NodeBrowserProvider.WhenAnyValue(provider => provider.FixtureBrowser)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(OnFixturesBrowserChanged)
            .DisposeWith(Disposables);
    }

    /// <summary>
    /// Undoes everything InitializeViewModelSubscriptions attached: the grid drop handlers, the
    /// overlay events, the ghost, the undo/redo hooks and all Rx subscriptions. The disposable
    /// container is replaced at the end so new subscriptions have a live one to join.
    /// </summary>
    private void UnsubscribeFromSpanOverlayEvents()
    {
        if (_channelGridDropTarget is not null)
        {
            _channelGridDropTarget.RemoveHandler(DragDrop.DragOverEvent, OnSpanDragOver);
            _channelGridDropTarget.RemoveHandler(DragDrop.DropEvent, OnSpanDrop);
            _channelGridDropTarget.RemoveHandler(DragDrop.DragLeaveEvent, OnSpanDragLeave);
        }

        if (_channelSpanOverlay is not null)
        {
            _channelSpanOverlay.SpanClicked -= OnSpanClicked;
            _channelSpanOverlay.SpanDragStarted -= OnSpanDragStarted;
            _channelSpanOverlay.SpanDragMoved -= OnSpanDragMoved;
            _channelSpanOverlay.SpanDropRequested -= OnSpanDrop;
            _channelSpanOverlay.SpanDragEnded -= OnSpanDragEnded;
        }

        CleanupGhostOverlay();

        if (_commandManager is not null)
        {
            _commandManager.UndoCompleted -= OnUndoRedoCompleted;
            _commandManager.RedoCompleted -= OnUndoRedoCompleted;
            _commandManager = null;
        }

        foreach (var disposable in Disposables)
        {
            disposable.Dispose();
        }

        Disposables.Clear();
        Disposables = new System.Reactive.Disposables.CompositeDisposable();
    }

    private void OnMappingsChanged(ObservableCollection<DmxAddressMappingViewModel> mappings)
    {
        _channelSpanOverlay?.RefreshSpans();
    }

    private void OnUniverseFixturesChanged(IEnumerable<FixturePresenter> fixtures)
    {
        _channelSpanOverlay?.RefreshSpans();
    }

    /// <summary>
    /// Passes the clicked fixture and its modifiers to the view model, along with every fixture on
    /// the grid ordered by its first channel. Duplicate ids are removed so each fixture appears
    /// once in that order.
    /// </summary>
    private void OnSpanClicked(object? sender, ChannelSpanOverlay.SpanClickedEventArgs e)
    {
        var vm = ViewModel;
        if (vm is null || _channelSpanOverlay is null) return;
        var sortedSpanIds = _channelSpanOverlay.CurrentSpans
            .OrderBy(s => s.StartChannel)
            .Select(s => s.FixtureId)
            .Distinct()
            .ToList();
        vm.ClickSpan(e.FixtureId, e.Modifiers, sortedSpanIds);
    }

    /// <summary>
    /// A single ghost is shown only when at most one fixture is selected.
    /// </summary>
    private void OnSpanDragStarted(object? sender, ChannelSpanOverlay.SpanDragEventArgs e)
    {
        if ((_channelSpanOverlay?.SelectedFixtureIds.Count ?? 0) <= 1)
        {
            ShowDragGhost(e.FixtureName, e.ChannelCount, e.StartChannel, e.ColorBrush);
        }
        // Multi-drag preview is handled by SetPreviewSpans in OnSpanDragMoved
    }

    private void OnSpanDragEnded(object? sender, EventArgs e)
    {
        _channelSpanOverlay?.ClearPreviewSpans();
        CleanupGhostOverlay();
    }

    /// <summary>
    /// Creates the adorner on first use and adds it to the ghost canvas, then reuses it for later
    /// drags until CleanupGhostOverlay removes it. The label reads name plus channel count, for
    /// example a 16-channel fixture shows "(16CH)".
    /// </summary>
    private void ShowDragGhost(string name, int count, int startChannel, IBrush colorBrush)
    {
        if (_spanDragGhostOverlay is null) return;

        if (_dragGhostAdorner is null)
        {
            _dragGhostAdorner = new DragGhostAdorner();
            _spanDragGhostOverlay.Children.Add(_dragGhostAdorner);
        }

        _dragGhostAdorner.DeviceName = $"{name} ({count}CH)";
        _dragGhostAdorner.UniverseCount = count;
        _dragGhostAdorner.BadgeMode = GhostBadgeMode.UniverseChannel;
        _dragGhostAdorner.StartChannel = startChannel;
        _dragGhostAdorner.BarBrush = colorBrush;
        _dragGhostAdorner.CellWidth = ChannelCellSize;
        _dragGhostAdorner.CellGap = ChannelCellGap;
        _dragGhostAdorner.BarHeight = ChannelCellSize;
        _dragGhostAdorner.Inset = 0;
        _dragGhostAdorner.Opacity = 0.8;
        _dragGhostAdorner.IsVisible = true;
        _spanDragGhostOverlay.IsVisible = true;
    }

    /// <summary>
    /// Places the ghost 12 pixels right of and below the given point.
    /// </summary>
    private void UpdateGhostPosition(Point position)
    {
        if (_dragGhostAdorner is null) return;
        Canvas.SetLeft(_dragGhostAdorner, position.X + 12);
        Canvas.SetTop(_dragGhostAdorner, position.Y + 12);
    }

    /// <summary>
    /// Drops the drag colour in every case. The adorner is removed and the canvas hidden only when
    /// both exist, so the next ShowDragGhost builds a new adorner.
    /// </summary>
    private void CleanupGhostOverlay()
    {
        _dragGhostBrush = null;
        if (_dragGhostAdorner is not null && _spanDragGhostOverlay is not null)
        {
            _spanDragGhostOverlay.Children.Remove(_dragGhostAdorner);
            _dragGhostAdorner = null;
            _spanDragGhostOverlay.IsVisible = false;
        }
    }

    /// <summary>
    /// Absolute index of the selected universe's first channel, 0-based. Universe 1, or no
    /// selection, gives 0, and universe 3 gives 2 × UniverseSize. Local grid indexes plus this
    /// offset address the view model's Mappings.
    /// </summary>
    private int GetCurrentUniverseOffset()
    {
        var universeNumber = ViewModel?.SelectedUniverse?.UniverseNumber ?? 1;
        return (universeNumber - 1) * AppConstraints.UniverseSize;
    }

    /// <summary>
    /// Turns the pointer position into a 0-based channel index within the universe, assuming 46
    /// units per cell including the gap. For example, a 930-wide overlay gives 20 columns. A
    /// pointer at (100, 60) gives column 2 and row 1, so startIdx is 22. An overlay with no width
    /// yet falls back to 30 columns.
    /// </summary>
    private void OnSpanDragMoved(object? sender, ChannelSpanOverlay.SpanDragMoveEventArgs e)
    {
        if (_channelSpanOverlay is null) return;

        var span = e.Span;
        var canvasPos = e.OverlayPosition;
        var columns = _channelSpanOverlay.Bounds.Width > 0
            ? Math.Max(1, (int)(_channelSpanOverlay.Bounds.Width / 46))
            : 30;
        var col = Math.Clamp((int)(canvasPos.X / 46), 0, columns - 1);
        var row = Math.Clamp((int)(canvasPos.Y / 46), 0, 511 / columns);
        var startIdx = row * columns + col;
        var currentOffset = GetCurrentUniverseOffset();
        var selectedIds = new HashSet<Guid>(_channelSpanOverlay.SelectedFixtureIds);

        // Multi-drag applies when the dragged span belongs to a selection of more than one
        // fixture. Every selected span is then shifted by the same delta, keeping their relative
        // spacing.
        if (selectedIds.Count > 1 && selectedIds.Contains(span.FixtureId))
        {
            var isValid = CanPlaceMultiSpanAtColumn(span, startIdx, currentOffset, selectedIds);
            // The delta is measured from the dragged span's 0-based start. A span starting at
            // channel 10, dropped at startIdx 22, gives a delta of 13, so another selected span at
            // 15–20 previews at 28–33. All previews share one validity flag.
            var deltaChannels = startIdx - (span.StartChannel - 1);
            var previews = new List<ChannelSpanOverlay.PreviewSpan>();

            foreach (var s in _channelSpanOverlay.CurrentSpans)
            {
                if (!selectedIds.Contains(s.FixtureId)) continue;
                var previewStart = s.StartChannel + deltaChannels;
                var previewEnd = s.EndChannel + deltaChannels;
                previews.Add(new ChannelSpanOverlay.PreviewSpan(
                    s.FixtureName, s.ChannelCount, s.Color, previewStart, previewEnd, isValid));
            }

            _channelSpanOverlay.SetPreviewSpans(previews);
        }
        else
        {
            var count = span.EndChannel - span.StartChannel + 1;
            var positionFixtureId = currentOffset + startIdx;
            // Occupancy ignores only the dragged fixture itself, so a span can overlap its own old
            // cells. startIdx + count <= 512 keeps the span inside one universe.
            var canPlace = startIdx + count <= AppConstraints.UniverseSize && !IsOccupied(positionFixtureId, count, span.FixtureId);
            var isValid = canPlace;

            _channelSpanOverlay.ClearPreviewSpans();

            if (_dragGhostAdorner is not null && _spanDragGhostOverlay is not null)
            {
                _dragGhostAdorner.IsValid = isValid;
                // The ghost snaps to the target cell's corner, with the corner converted from
                // overlay coordinates into the ghost canvas. If the two share no visual tree, the
                // origin falls back to 0,0.
                var snapLeft = col * 46.0;
                var snapTop = row * 46.0;

                var canvasOrigin = _channelSpanOverlay
                           .TranslatePoint(new Point(0, 0), _spanDragGhostOverlay)
                       ?? new Point(0, 0);
                Canvas.SetLeft(_dragGhostAdorner, canvasOrigin.X + snapLeft);
                Canvas.SetTop(_dragGhostAdorner, canvasOrigin.Y + snapTop);
                _dragGhostAdorner.IsSnapped = true;
                _dragGhostAdorner.StartColumn = col;
                _dragGhostAdorner.GridColumns = columns;
                _dragGhostAdorner.CellHeightWithGap = 46;
                // The badge shows the 1-based channel, one more than the 0-based index.
                _dragGhostAdorner.StartChannel = startIdx + 1;
            }
        }
    }

    /// <summary>
    /// Drop counterpart of OnSpanDragMoved. It uses the same cell math and validity checks, but
    /// executes a move instead of previewing one. An invalid target or a missing mapping list just
    /// clears the preview and ghost. No move is made.
    /// </summary>
    private void OnSpanDrop(object? sender, ChannelSpanOverlay.SpanDragMoveEventArgs e)
    {
        if (_channelSpanOverlay is null) return;

        var span = e.Span;
        var canvasPos = e.OverlayPosition;
        var columns = Math.Max(1, (int)(_channelSpanOverlay.Bounds.Width / 46));
        var col = Math.Clamp((int)(canvasPos.X / 46), 0, columns - 1);
        var row = Math.Clamp((int)(canvasPos.Y / 46), 0, 511 / columns);
        var startIdx = row * columns + col;
        var positionFixtureIndex = GetCurrentUniverseOffset();
        var selectedIds = new HashSet<Guid>(_channelSpanOverlay.SelectedFixtureIds);
        var vm = ViewModel;

        if (vm is not null && selectedIds.Count > 1 && selectedIds.Contains(span.FixtureId))
        {
            var isValid = CanPlaceMultiSpanAtColumn(span, startIdx, positionFixtureIndex, selectedIds);
            if (!isValid)
            {
                _channelSpanOverlay?.ClearPreviewSpans();
                CleanupGhostOverlay();
                return;
            }

            // Each move records absolute 0-based source and target indexes. For example, in
            // universe 1 with a delta of 13, a span starting at channel 15 moves from 14 to 27.
            var firstStart = span.StartChannel - 1;
            var deltaChannels = startIdx - firstStart;
            var mappings = OverlayMappings;
            if (mappings == null)
            {
                _channelSpanOverlay?.ClearPreviewSpans();
                CleanupGhostOverlay();
                return;
            }

            var moves = new List<MoveFixturesUndoCommand.FixtureMove>();
            foreach (var s in _channelSpanOverlay.CurrentSpans)
            {
                if (!selectedIds.Contains(s.FixtureId)) continue;
                var sourceStart = s.StartChannel - 1;
                var sourcePositionFixtureId = positionFixtureIndex + sourceStart;
                var targetPositionFixtureId = positionFixtureIndex + sourceStart + deltaChannels;
                moves.Add(new MoveFixturesUndoCommand.FixtureMove(s.FixtureId, sourcePositionFixtureId, targetPositionFixtureId));
            }

            // Runs as one undoable command, so undo restores every selected fixture together.
            ExecuteMoveCommand(vm, moves);

            _channelSpanOverlay?.RefreshSpans();
        }
        else if (vm is not null)
        {
            // Single move: the fixture's old cells are ignored in the occupancy check, so it can
            // slide onto cells it partly covers.
            var count = span.EndChannel - span.StartChannel + 1;
            var positionFixtureId = positionFixtureIndex + startIdx;

            var canPlace = startIdx + count <= AppConstraints.UniverseSize &&
                           !IsOccupied(positionFixtureId, count, span.FixtureId);

            if (!canPlace)
            {
                _channelSpanOverlay?.ClearPreviewSpans();
                CleanupGhostOverlay();
                return;
            }

            var sourceStart = span.StartChannel - 1;
            var sourcePositionFixtureId = positionFixtureIndex + sourceStart;

            var moves = new List<MoveFixturesUndoCommand.FixtureMove>
            {
                new(span.FixtureId, sourcePositionFixtureId, positionFixtureId)
            };

            ExecuteMoveCommand(vm, moves);

            _channelSpanOverlay?.RefreshSpans();
        }

        _channelSpanOverlay?.ClearPreviewSpans();
        CleanupGhostOverlay();
    }

    /// <summary>
    /// An empty move list does nothing. Otherwise the command is handed to the command manager,
    /// which makes it undoable. ExecuteAsync is not awaited, and the undo/redo refresh hook does
    /// not cover this first execution.
    /// </summary>
    private void ExecuteMoveCommand(FixturesViewModel vm, IReadOnlyList<MoveFixturesUndoCommand.FixtureMove> moves)
    {
        if (moves.Count == 0) return;
        var fixturePresenterCache = App.ServiceProvider.GetRequiredService<Services.IFixturePresenterCache>();
        var commandManager = App.ServiceProvider.GetRequiredService<ICommandManager>();
        var cmd = new MoveFixturesUndoCommand(vm, fixturePresenterCache, moves);
        commandManager.ExecuteAsync(cmd).FireAndForget();
    }

    /// <summary>
    /// Runs on each drag step of an item dragged in from outside. It resolves the dragged fixture
    /// and checks whether its full channel count fits from the hovered channel inside the universe
    /// on free cells. It then shows a snapped ghost coloured in the drag's colour. Copy is offered
    /// only for a valid spot. A point outside the grid, or data that is not a fixture, refuses the
    /// drop.
    /// </summary>
    private void OnSpanDragOver(object? sender, DragEventArgs e)
    {
        if (_channelSpanOverlay is null) return;
        var vm = ViewModel;
        if (vm is null) return;
        var pos = e.GetPosition(_channelSpanOverlay);
        var channelIndex = _channelSpanOverlay.GetChannelAtPoint(pos);
        if (channelIndex < 0)
        {
            e.DragEffects = DragDropEffects.None;
            return;
        }

        var fixture = ExtractFixturePresenter(e.Data);
        if (fixture is null)
        {
            e.DragEffects = DragDropEffects.None;
            return;
        }

        var channelCount = fixture.Record.ChannelCount;
        var currentOffsetForDrag = GetCurrentUniverseOffset();
        var globalChannelIndexForDrag = currentOffsetForDrag + channelIndex;
        var canPlace = channelIndex + channelCount <= AppConstraints.UniverseSize &&
                       !IsOccupied(globalChannelIndexForDrag, channelCount, Guid.Empty);

        if (_dragGhostBrush is null)
        {
            _dragGhostBrush = new SolidColorBrush(ConstColors.Instance.GetRandomColor());
        }

        ShowDragGhost(fixture.FixtureName, channelCount, channelIndex + 1, _dragGhostBrush);

        if (_dragGhostAdorner is not null && _spanDragGhostOverlay is not null)
        {
            var columnsForDrag = Math.Max(1, (int)(_channelSpanOverlay.Bounds.Width / 46));
            // The cell comes from the channel index rather than the pointer. With 20 columns,
            // channel index 45 lands at column 5, row 2.
            var col = Math.Clamp(channelIndex % columnsForDrag, 0, columnsForDrag - 1);
            var row = channelIndex / columnsForDrag;
            var canvasOrigin = _channelSpanOverlay.TranslatePoint(new Point(0, 0), _spanDragGhostOverlay)
                              ?? new Point(0, 0);
            Canvas.SetLeft(_dragGhostAdorner, canvasOrigin.X + col * 46.0);
            Canvas.SetTop(_dragGhostAdorner, canvasOrigin.Y + row * 46.0);
            _dragGhostAdorner.IsSnapped = true;
            _dragGhostAdorner.IsValid = canPlace;
            _dragGhostAdorner.StartChannel = channelIndex + 1;
            _dragGhostAdorner.StartColumn = col;
            _dragGhostAdorner.GridColumns = columnsForDrag;
            _dragGhostAdorner.CellHeightWithGap = 46;
        }

        e.DragEffects = canPlace ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Repeats the DragOver checks at drop time, because the mappings may have changed since the
    /// last DragOver. An invalid drop creates nothing but still clears the ghost.
    /// </summary>
    private void OnSpanDrop(object? sender, DragEventArgs e)
    {
        if (_channelSpanOverlay is null || ViewModel is not { } vm) return;
        var pos = e.GetPosition(_channelSpanOverlay);
        var channelIndex = _channelSpanOverlay.GetChannelAtPoint(pos);
        if (channelIndex < 0) return;

        var fixture = ExtractFixturePresenter(e.Data);
        if (fixture is null) return;

        var channelCount = fixture.Record.ChannelCount;
        var currentOffset = GetCurrentUniverseOffset();
        var globalChannelIndex = currentOffset + channelIndex;
        var canPlace = channelIndex + channelCount <= AppConstraints.UniverseSize &&
                       !IsOccupied(globalChannelIndex, channelCount, Guid.Empty);

        if (canPlace)
        {
            var brush = _dragGhostBrush as SolidColorBrush;
            // Reuses the colour shown during the drag, or picks a random one if no DragOver ran.
            var color = brush?.Color ?? ConstColors.Instance.GetRandomColor();
            // The library record gets fresh Ids, its channels' too, so that each dropped fixture
            // becomes its own instance, not a shared one.
            var freshRecord = fixture.Record.CloneWithNewIds();
            // The address passed is 1-based and absolute. Channel index 0 in universe 2 becomes 1
            // + UniverseSize.
            vm.CreateFinalFixtureAndReinitializeFaders(freshRecord, channelIndex + 1 + currentOffset, color);
            _channelSpanOverlay.RefreshSpans();
        }

        CleanupGhostOverlay();
        e.Handled = true;
    }

    private void OnSpanDragLeave(object? sender, EventArgs e)
    {
    }

    /// <summary>
    /// Accepts two data formats. A "Node" is looked up in the fixture cache by node id first. On a
    /// miss it is converted from either custom fixture version, and any other node value yields
    /// null. A "Fixture" presenter is swapped for a cached one with the same database id and mode,
    /// then for the view model's enriched presenter, and otherwise is used as given.
    /// </summary>
    private FixturePresenter? ExtractFixturePresenter(IDataObject data)
    {
        if (data.Get("Node") is Data.Fixtures.Node node)
        {
            var cached = FixturesViewModel.GetFixtureFromCache(node.Id);
            if (cached is not null) return cached;

            var vm = ViewModel;
            if (vm is null) return null;

            if (node.Value is CustomFixture legacyFixture)
                return vm.CustomFixtureProvider.ConvertToFixture(legacyFixture, vm.Localization);
            if (node.Value is CustomFixtureV2 fixtureV2)
                return vm.CustomFixtureProvider.ConvertV2ToFixture(fixtureV2, vm.Localization);
            return null;
        }

        if (data.Get("Fixture") is FixturePresenter presenter)
        {
            var cached = FixturesViewModel.FindCachedPresenterByIdentity(presenter.DatabaseId, presenter.Mode);
            if (cached is not null) return cached;
            return ViewModel?.ResolveEnrichedPresenter(presenter) ?? presenter;
        }

        return null;
    }

    /// <summary>
    /// Single-exclusion form. It wraps the id in a one-element set for the overload below.
    /// </summary>
    private bool IsOccupied(int startIndex, int count, Guid excludeId)
    {
        return IsOccupied(startIndex, count, [excludeId]);
    }

    /// <summary>
    /// True if any mapping in startIndex to startIndex + count − 1 has a fixture that is not
    /// excluded. Indexes past the end of Mappings are not checked and count as free. Entries with
    /// no fixture are free. A missing mapping list means nothing is occupied.
    /// </summary>
    private bool IsOccupied(int startIndex, int count, HashSet<Guid> excludeIds)
    {
        IList? mappings = ViewModel?.Mappings;
        if (mappings == null) return false;

        for (var i = startIndex; i < startIndex + count && i < mappings.Count; i++)
        {
            if (mappings[i] is not DmxAddressMappingViewModel dm) continue;
            if (dm.MappedFixtureId is null) continue;
            if (!excludeIds.Contains(dm.MappedFixtureId.Value))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Checks the whole selection before a multi-move. Despite its name, targetColumn is the
    /// 0-based channel index within the universe where the dragged span should start. Every
    /// selected span, shifted by the same delta, must stay within 0 to UniverseSize and must not
    /// overlap a fixture outside the selection. Selected fixtures may take over each other's old
    /// cells.
    /// </summary>
    private bool CanPlaceMultiSpanAtColumn(ChannelSpanOverlay.ChannelSpan draggedSpan, int targetColumn, int currentOffset,
                                           HashSet<Guid> selectedIds)
    {
        if (_channelSpanOverlay is null) return false;

        var draggedFirstStart = draggedSpan.StartChannel - 1;
        var deltaChannels = targetColumn - draggedFirstStart;

        foreach (var span in _channelSpanOverlay.CurrentSpans)
        {
            if (!selectedIds.Contains(span.FixtureId)) continue;
            var spanCount = span.EndChannel - span.StartChannel + 1;
            var spanStart = span.StartChannel - 1;
            var newStartChannel = spanStart + deltaChannels;

            if (newStartChannel < 0 || newStartChannel + spanCount > AppConstraints.UniverseSize)
                return false;

            var globalChannelStart = currentOffset + newStartChannel;
            if (IsOccupied(globalChannelStart, spanCount, selectedIds))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Total channels of the fixtures being dragged: every selected fixture, or only the given one
    /// when nothing is selected. For example, selected spans of 8 and 12 channels give 20.
    /// </summary>
    private int GetDraggedChannelCount(Guid fixtureId)
    {
        if (_channelSpanOverlay is null) return 0;

        var draggedIds = new HashSet<Guid>(_channelSpanOverlay.SelectedFixtureIds);
        if (draggedIds.Count == 0)
        {
            draggedIds.Add(fixtureId);
        }

        var totalChannels = 0;
        foreach (var span in _channelSpanOverlay.CurrentSpans)
        {
            if (draggedIds.Contains(span.FixtureId))
            {
                totalChannels += span.EndChannel - span.StartChannel + 1;
            }
        }

        return totalChannels;
    }
}
