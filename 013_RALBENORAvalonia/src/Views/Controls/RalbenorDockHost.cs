/*
 * Hosts a center area with left, right and bottom dock zones, and keeps panel placement in one
 * mutable DockPageLayout. Every change updates or replaces that layout and then rebuilds the zone
 * StackPanels from it. Panels are registered by id first, wrapped once into reusable group tiles,
 * and placed by ApplyLayout, the panels menu, close and reopen, or a pointer drag. Closing records
 * where a panel sat so reopening can put it back, and a close made from a tile or the menu raises
 * a timed toast with Undo. ClosePanel, ResetLayout and MovePanelToIndex raise LayoutChanged;
 * ApplyLayout does not, and every rebuild raises PanelsChanged.
 */
using System.ComponentModel;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.VisualTree;
using RALBENOR.Data.Models.Store.DockLayout;
using Projektanker.Icons.Avalonia;
using ReactiveUI;

namespace RALBENOR.Avalonia.Views.Controls;

/// <summary>
/// A dock host: a fixed center content area plus a left, right, and bottom dock zone.
/// Panels can be moved between zones via drag-and-drop; changes to the layout (zone sizes,
/// panel placement, closed panels) are reported through <see cref="LayoutChanged"/>.
/// </summary>
public partial class RalbenorDockHost : TemplatedControl {
    /// <summary>
    /// Last non-null language map seen through LocalizationStrings; it stays null until one is set,
    /// and until then TitleOf returns raw title keys.
    /// </summary>
    private IReadOnlyDictionary<string, string>? _titles;

    /// Resolves a panel title against the current language map; falls back to the raw
    /// key so a missing localization is visible. Used for the tiles, the panels menu,
    /// and the hidden toast alike, so a panel is named the same everywhere.
    public string TitleOf(DockablePanelInfo info) =>
        _titles is not null && _titles.TryGetValue(info.TitleKey, out var t) ? t : info.TitleKey;

    public static readonly StyledProperty<object?> CenterContentProperty =
        AvaloniaProperty.Register<RalbenorDockHost, object?>(nameof(CenterContent));

    /// <summary>
    /// Copied into the layout that CreateDefaultLayoutFromRegistry builds, so a reset layout
    /// carries this page's id.
    /// </summary>
    public static readonly StyledProperty<string> PageIdProperty =
        AvaloniaProperty.Register<RalbenorDockHost, string>(nameof(PageId), string.Empty);

    public static readonly StyledProperty<string> PanelsTextProperty =
        AvaloniaProperty.Register<RalbenorDockHost, string>(nameof(PanelsText), "Panels");

    public static readonly StyledProperty<string> ResetLayoutTextProperty =
        AvaloniaProperty.Register<RalbenorDockHost, string>(nameof(ResetLayoutText), "Reset layout");

    /// <summary>
    /// Used as a composite format string, with the panel's resolved title as argument {0}: with the
    /// default text, a panel titled Tools shows "Tools hidden".
    /// </summary>
    public static readonly StyledProperty<string> PanelHiddenTextProperty =
        AvaloniaProperty.Register<RalbenorDockHost, string>(nameof(PanelHiddenText), "{0} hidden");

    public static readonly StyledProperty<string> PanelHiddenHintTextProperty =
        AvaloniaProperty.Register<RalbenorDockHost, string>(nameof(PanelHiddenHintText), "Bring it back from Panels, top right");

    public static readonly StyledProperty<string> UndoTextProperty =
        AvaloniaProperty.Register<RalbenorDockHost, string>(nameof(UndoText), "Undo");

    public static readonly StyledProperty<string> CloseTextProperty =
        AvaloniaProperty.Register<RalbenorDockHost, string>(nameof(CloseText), "Close");

    /// <summary>
    /// Watched in OnPropertyChanged, which copies a non-null map into _titles and retitles existing
    /// tiles.
    /// </summary>
    public static readonly StyledProperty<IReadOnlyDictionary<string, string>?> LocalizationStringsProperty =
        AvaloniaProperty.Register<RalbenorDockHost, IReadOnlyDictionary<string, string>?>(
            nameof(LocalizationStrings));

    /// <summary>
    /// Read-only direct property, so bindings see the toast's panel id change when the toast opens
    /// and closes.
    /// </summary>
    public static readonly DirectProperty<RalbenorDockHost, string?> JustHiddenPanelIdProperty =
        AvaloniaProperty.RegisterDirect<RalbenorDockHost, string?>(nameof(JustHiddenPanelId),
            o => o.JustHiddenPanelId);

    public object? CenterContent {
        get => GetValue(CenterContentProperty);
        set => SetValue(CenterContentProperty, value);
    }

    public string PageId {
        get => GetValue(PageIdProperty);
        set => SetValue(PageIdProperty, value);
    }

    public string PanelsText {
        get => GetValue(PanelsTextProperty);
        set => SetValue(PanelsTextProperty, value);
    }

    public string ResetLayoutText {
        get => GetValue(ResetLayoutTextProperty);
        set => SetValue(ResetLayoutTextProperty, value);
    }

    public string PanelHiddenText {
        get => GetValue(PanelHiddenTextProperty);
        set => SetValue(PanelHiddenTextProperty, value);
    }

    public string PanelHiddenHintText {
        get => GetValue(PanelHiddenHintTextProperty);
        set => SetValue(PanelHiddenHintTextProperty, value);
    }

    public string UndoText {
        get => GetValue(UndoTextProperty);
        set => SetValue(UndoTextProperty, value);
    }

    public string CloseText {
        get => GetValue(CloseTextProperty);
        set => SetValue(CloseTextProperty, value);
    }

    /// <summary>
    /// The view's language map. Set as a whole dictionary, so a change here retitles
    /// the panel tiles without restarting the app.
    /// </summary>
    public IReadOnlyDictionary<string, string>? LocalizationStrings {
        get => GetValue(LocalizationStringsProperty);
        set => SetValue(LocalizationStringsProperty, value);
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change) {
        base.OnPropertyChanged(change);
        // Only a non-null dictionary is taken; setting the property to null leaves the previous
        // map in _titles.
        if (change.Property == LocalizationStringsProperty &&
            change.NewValue is IReadOnlyDictionary<string, string> map) {
            // Wrappers exist only for panels that have been placed in a zone at least once, so
            // only those tiles are retitled here; later tiles read the new map when they are
            // created.
            _titles = map;

            // Retitle the registered panels' tiles so they follow a live language change.
            foreach (var (id, wrapper) in _wrappers)
                if (_panelRegistry.TryGetValue(id, out var info)) wrapper.Header = TitleOf(info);
        }
    }

    public string? JustHiddenPanelId {
        get;
        // Non-null exactly while the hidden toast is showing: ShowHiddenToast sets it and
        // HideToast clears it. SetAndRaise notifies listeners only when the value changes.
        private set => SetAndRaise(JustHiddenPanelIdProperty, ref field, value);
    }

    /// Fired whenever a zone's panel set changes (panel opened, closed, by drag, by panels menu,
    /// or by a layout reset) - the host applied new zone content but the shell around it is
    /// unchanged, so a hub can re-apply the layout to re-skin its own tabs.
    public event EventHandler? PanelsChanged;

    /// Time the "panel hidden" toast stays up before it disappears on its own (it is also
    /// dismissed by Undo, the close button, or opening the panels menu).
    private static readonly TimeSpan ToastDuration = TimeSpan.FromSeconds(6);

    /// Scheduler the toast timeout runs on. Main thread in the running app; replaceable
    /// with a test scheduler in tests.
    public IScheduler ToastScheduler { get; set; } = RxApp.MainThreadScheduler;

    /// <summary>
    /// Registered panels by dock id; this is the source of truth for which ids may appear in zones,
    /// the menu and the toast.
    /// </summary>
    private readonly Dictionary<string, DockablePanelInfo> _panelRegistry = new();
    /// <summary>
    /// One tile per dock id, created on first placement and reused across every rebuild, so a tile
    /// keeps its handlers and state when it moves between zones.
    /// </summary>
    private readonly Dictionary<string, RalbenorInteractiveGroup> _wrappers = new();
    /// <summary>
    /// The live layout object; ApplyLayout and ResetLayout take the caller's instance rather than a
    /// copy, and every later move, close and reopen edits that same instance.
    /// </summary>
    private DockPageLayout _currentLayout = new();

    /// <summary>
    /// Edits the passed layout in place, appending registered panels it doesn't mention, then
    /// adopts it. PanelsChanged fires but LayoutChanged does not. Before a template is applied, the
    /// rebuild only raises the event; OnApplyTemplate fills the zones later.
    /// </summary>
    public void ApplyLayout(DockPageLayout layout) {
        // Add any registered panels that aren't in the saved layout
        var known = new HashSet<string>();
        // Collects every id the saved layout already accounts for, whether docked or closed, so a
        // panel the user closed stays closed.
        foreach (var p in layout.LeftZone.Panels) known.Add(p.PanelId);
        foreach (var p in layout.RightZone.Panels) known.Add(p.PanelId);
        foreach (var p in layout.BottomZone.Panels) known.Add(p.PanelId);
        foreach (var p in layout.ClosedPanels) known.Add(p.PanelId);

        // Registered panels missing from the layout go to the end of their default zone. Ids in
        // the layout that aren't registered are kept here and skipped when zones are populated.
        foreach (var (id, info) in _panelRegistry) {
            if (known.Contains(id)) continue;
            var state = new DockPanelState { PanelId = id };
            switch (info.DefaultZone) {
                case DockZonePosition.Left: layout.LeftZone.Panels.Add(state); break;
                case DockZonePosition.Right: layout.RightZone.Panels.Add(state); break;
                case DockZonePosition.Bottom: layout.BottomZone.Panels.Add(state); break;
            }
        }

        _currentLayout = layout;
        RebuildLayout();
    }

    /// <summary>The current layout as the host knows it - panel placement and each
    /// zone's size.</summary>
    public DockPageLayout GetCurrentLayout() => _currentLayout;

    /// <summary>
    /// Appends to the end of the target zone. For example, moving A within Left [A, B, C] passes
    /// index 3; after A is removed the index clamps to 2, giving [B, C, A].
    /// </summary>
    public void MovePanel(string dockId, DockZonePosition targetZone) {
        var targetState = GetZoneState(targetZone);
        MovePanelToIndex(dockId, targetZone, targetState.Panels.Count);
    }

    /// Closes a panel; the tile just disappears (its zone gives that space back). Whatever
    /// panel sat directly below it is remembered, the same way a drop is, so it comes back
    /// above that panel rather than at the end of its zone.
    public void ClosePanel(string dockId) {
        // Null when the panel sits in no zone.
        var slot = FindPanelSlot(dockId);
        // A panel that is neither docked nor listed as closed, such as one registered after the
        // layout was applied, still gets a closed entry, but with no zone or index recorded.
        var alreadyClosed = slot is null && _currentLayout.ClosedPanels.Any(p => p.PanelId == dockId);
        if (alreadyClosed) return;

        // The neighbour below is the reopen anchor. Closing B in Left [A, B, C] records slot
        // (Left, 1) and anchor C; closing the last panel records no anchor.
        var panelBelow = slot is { } s && s.index + 1 < GetZoneState(s.zone).Panels.Count
            ? GetZoneState(s.zone).Panels[s.index + 1].PanelId
            : null;

        // Removes the panel from its zone before the closed list is rewritten, so the panel is
        // never both docked and closed.
        RemovePanelFromAllZones(dockId);
        _currentLayout.ClosedPanels.RemoveAll(p => p.PanelId == dockId);
        // Any earlier closed entry for this id was removed above, so the list holds at most one
        // entry per id.
        _currentLayout.ClosedPanels.Add(new DockPanelState {
            PanelId = dockId,
            ClosedFromZone = slot?.zone,
            ClosedFromIndex = slot?.index,
            ClosedAbovePanelId = panelBelow
        });

        // Rebuild before notifying, so LayoutChanged listeners see zones that already match the
        // layout they receive.
        RebuildLayout();
        NotifyLayoutChanged();
    }

    /// <summary>
    /// Unlike ReopenPanel, this ignores the recorded close position and always appends to the given
    /// zone.
    /// </summary>
    public void OpenPanel(string dockId, DockZonePosition zone) {
        _currentLayout.ClosedPanels.RemoveAll(p => p.PanelId == dockId);
        MovePanel(dockId, zone);
    }

    /// Reopens a closed panel (the panels menu's toggle, and the toast's undo) right where it
    /// was closed from, above the panel that was below it then or, when the host never knew,
    /// at the end of its usual zone.
    public void ReopenPanel(string dockId) {
        // Unregistered ids and panels that are already open are ignored, so a repeated toggle or
        // undo doesn't duplicate a panel.
        if (!_panelRegistry.TryGetValue(dockId, out _) || IsPanelOpen(dockId)) return;
        // Reopening the panel the toast announces makes the toast stale, so the toast and its
        // timer are dropped first.
        if (dockId == JustHiddenPanelId) HideToast();

        var closed = _currentLayout.ClosedPanels.FirstOrDefault(p => p.PanelId == dockId);
        // Falls back to the registered default zone when there is no closed entry or it recorded
        // no zone.
        var zone = closed?.ClosedFromZone ?? _panelRegistry[dockId].DefaultZone;
        var panels = GetZoneState(zone).Panels;
        var belowId = closed?.ClosedAbovePanelId;
        // Looks up the recorded neighbour in the zone as it is now. -1 means there was no
        // neighbour, or that panel has since moved or closed.
        var anchor = belowId is not null ? panels.FindIndex(p => p.PanelId == belowId) : -1;
        // With Left [A, C] after B was closed above C, C is found at 1 and B goes in at 1, giving
        // [A, B, C]. If C is gone, the saved index 1 is used, and with no saved index B goes to
        // the end. MovePanelToIndex clamps whatever index results.
        var index = anchor >= 0 ? anchor : (closed?.ClosedFromIndex ?? panels.Count);

        MovePanelToIndex(dockId, zone, index);
    }

    /// <summary>
    /// Returns a snapshot list, so later registrations don't show up in a list a caller already
    /// holds.
    /// </summary>
    public IReadOnlyList<DockablePanelInfo> GetPanels()
        => _panelRegistry.Values.ToList();

    /// <summary>
    /// Closed entries whose id isn't registered on this host are skipped rather than failing on the
    /// indexer.
    /// </summary>
    public IReadOnlyList<DockablePanelInfo> GetClosedPanels()
        => _currentLayout.ClosedPanels
            .Where(p => _panelRegistry.ContainsKey(p.PanelId))
            .Select(p => _panelRegistry[p.PanelId])
            .ToList();

    /// <summary>
    /// Takes the passed layout as the live one, with no merge of registered panels, unlike
    /// ApplyLayout.
    /// </summary>
    public void ResetLayout(DockPageLayout defaultLayout) {
        // A reset can bring the hidden panel back, so the toast would otherwise offer an undo for
        // a panel that is already open.
        HideToast();
        _currentLayout = defaultLayout;
        RebuildLayout();
        NotifyLayoutChanged();
    }

    /// Re-dock every registered panel into its <see cref="DockablePanelInfo.DefaultZone"/> - the
    /// panels menu's "Reset layout": the divider sizes return to their defaults and anything
    /// closed comes back.
    public void ResetToDefaultLayout() => ResetLayout(CreateDefaultLayoutFromRegistry());

    /// <summary>
    /// Each registered panel goes to its default zone in registry enumeration order, and the closed
    /// list starts empty.
    /// </summary>
    private DockPageLayout CreateDefaultLayoutFromRegistry() {
        var layout = new DockPageLayout { PageId = PageId };

        foreach (var (id, info) in _panelRegistry)
            switch (info.DefaultZone) {
                case DockZonePosition.Left: layout.LeftZone.Panels.Add(new DockPanelState { PanelId = id }); break;
                case DockZonePosition.Right: layout.RightZone.Panels.Add(new DockPanelState { PanelId = id }); break;
                case DockZonePosition.Bottom: layout.BottomZone.Panels.Add(new DockPanelState { PanelId = id }); break;
            }

        return layout;
    }

    /// <summary>
    /// A second call with the same id replaces the registration. Nothing is rebuilt here; the panel
    /// appears on the next ApplyLayout or rebuild.
    /// </summary>
    public void RegisterPanel(string dockId, Control content, string titleKey, DockZonePosition defaultZone) {
        _panelRegistry[dockId] = new DockablePanelInfo(dockId, content, titleKey, defaultZone);
    }

    /// <summary>
    /// Every path that rebuilds zones goes through here, so PanelsChanged follows each rebuild,
    /// including the one in OnApplyTemplate.
    /// </summary>
    private void RebuildLayout() {
        RebuildZones();
        PanelsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// Rebuilds only the zones, leaving the center content untouched. Drag-and-drop uses
    /// this because RebuildLayout raises PanelsChanged, which a page treats as "rebuild
    /// the shell around the zones" - a full rebuild here would detach the content
    /// mid-drag (and the drop's pointer release, arriving on a new parent, would never
    /// reach the dock host, stranding the ghost).
    private void RebuildZones() {
        // Before the template supplies all six parts there is nothing to render into; the layout
        // still holds the state and OnApplyTemplate rebuilds later.
        if (_leftZonePanel is null || _rightZonePanel is null || _bottomZonePanel is null ||
            _leftScroller is null || _rightScroller is null || _bottomScroller is null) return;

        // All three zones are cleared before any is filled, so a panel moving from one zone to
        // another is detached from its old zone first.
        _leftZonePanel.Children.Clear();
        _rightZonePanel.Children.Clear();
        _bottomZonePanel.Children.Clear();

        PopulateZone(_leftZonePanel, _currentLayout.LeftZone);
        PopulateZone(_rightZonePanel, _currentLayout.RightZone);
        PopulateZone(_bottomZonePanel, _currentLayout.BottomZone);

        UpdateZoneVisibility(_leftScroller, _leftColumnDef, null, _leftSplitter,
            _currentLayout.LeftZone);
        UpdateZoneVisibility(_rightScroller, null, _rightColumnDef, _rightSplitter,
            _currentLayout.RightZone);
        UpdateZoneVisibility(_bottomScroller, null, null, _bottomSplitter,
            _currentLayout.BottomZone, _bottomRowDef);
    }

    /// <summary>
    /// Adds tiles in layout order, so the StackPanel child index matches the layout's panel index
    /// whenever every id is registered.
    /// </summary>
    private void PopulateZone(StackPanel zone, DockZoneState state) {
        foreach (var panelState in state.Panels) {
            // Ids without a registration, for example from a saved layout of another build of the
            // page, are silently left out of the visual zone.
            if (!_panelRegistry.TryGetValue(panelState.PanelId, out var info)) continue;
            var wrapper = GetOrCreateDockWrapper(info);
            // An Avalonia control can have only one parent, so a tile still attached somewhere
            // else is detached before it is added here.
            if (wrapper.Parent is Panel old)
                old.Children.Remove(wrapper);
            zone.Children.Add(wrapper);
        }
    }

    // A panel that is a shared page tab already IS an RalbenorInteractiveGroup: reuse it as
    // the tile (one header, one element, identical behaviour everywhere) and just give
    // it a body. Anything else gets a fresh group.
    private RalbenorInteractiveGroup GetOrCreateDockWrapper(DockablePanelInfo info) {
        // Cached per dock id, so the close handler below is attached only once per tile however
        // often the zones are rebuilt.
        if (_wrappers.TryGetValue(info.DockId, out var existing)) return existing;

        RalbenorInteractiveGroup group;
        // Reusing an existing group keeps its own collapse and content settings; only the title
        // and dock identity are overwritten.
        if (info.Content is RalbenorInteractiveGroup tab) {
            group = tab;
            group.Header = TitleOf(info);
            group.IsDockable = true;
            group.DockId = info.DockId;
        } else {
            group = new RalbenorInteractiveGroup {
                Header = TitleOf(info), IsDockable = true, DockId = info.DockId,
                ShowCollapseChevron = true, ShowContent = true, IsScrollable = false,
                Content = info.Content
            };
        }

        // Listens for both the direct and the bubbling route, so a close request raised on the
        // group itself or on an element inside it reaches the host.
        group.AddHandler(RalbenorInteractiveGroup.DockCloseRequestedEvent,
            OnPanelCloseRequested, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        _wrappers[info.DockId] = group;
        return group;
    }

    /// <summary>
    /// Sender is the group the handler was attached to; a group without a dock id cannot be closed
    /// this way.
    /// </summary>
    private void OnPanelCloseRequested(object? sender, RoutedEventArgs e) {
        if (sender is RalbenorInteractiveGroup wrapper && !string.IsNullOrEmpty(wrapper.DockId))
            HidePanel(wrapper.DockId);
    }

    // -- Panel registry & visibility ----------------------------------------

    /// A panel is open while it sits in one of the zones.
    private bool IsPanelOpen(string dockId) => FindPanelSlot(dockId) is not null;

    /// Opens a panel (if closed) or closes it (if open) - the panels menu's toggle action.
    private void TogglePanel(string dockId) {
        // Closing through the menu also shows the toast, because it goes through HidePanel rather
        // than ClosePanel.
        if (IsPanelOpen(dockId)) HidePanel(dockId);
        else ReopenPanel(dockId);
    }

    /// Hides a panel out of sight and surfaces the "panel hidden" toast.
    private void HidePanel(string dockId) {
        // Close first so the layout is updated; ShowHiddenToast then only reads the registry and
        // the display strings.
        ClosePanel(dockId);
        ShowHiddenToast(dockId);
    }

    // -- Hidden-panel toast --------------------------------------------------

    /// The Undo/Close toast over the bottom of the dock host, plus its state machine: it
    /// shows when a panel is hidden, disappears on its own after a few seconds, and stays
    /// open while the pointer is over it or focus is inside it (Undo and Close are reachable
    /// by keyboard too, so it must not vanish under the user's hand).
    private Border? _toast;
    private TextBlock? _toastTitle;
    private TextBlock? _toastHint;
    private Button? _toastUndo;
    private TextBlock? _toastUndoText;
    private Button? _toastClose;
    /// <summary>
    /// Subscription for the pending auto-hide; disposing it cancels the countdown, and null means
    /// no countdown is running.
    /// </summary>
    private IDisposable? _toastTimer;

    /// <summary>
    /// Can run on every template application. Handlers are removed from the previous parts before
    /// the new ones are looked up, so old parts stay unsubscribed and nothing is subscribed twice.
    /// </summary>
    private void AttachToast(INameScope scope) {
        if (_toast is not null) {
            _toast.PointerEntered -= OnToastPointerEntered;
            _toast.PointerExited -= OnToastPointerExited;
            _toast.GotFocus -= OnToastGotFocus;
            _toast.LostFocus -= OnToastLostFocus;
        }
        if (_toastUndo is not null) _toastUndo.Click -= OnToastUndoClick;
        if (_toastClose is not null) _toastClose.Click -= OnToastCloseClick;

        // Any part missing from the template stays null; later code checks each one, and a missing
        // PART_Toast turns the toast off entirely.
        _toast = scope.Find<Border>("PART_Toast");
        _toastTitle = scope.Find<TextBlock>("PART_ToastTitle");
        _toastHint = scope.Find<TextBlock>("PART_ToastHint");
        _toastUndo = scope.Find<Button>("PART_ToastUndo");
        _toastUndoText = scope.Find<TextBlock>("PART_ToastUndoText");
        _toastClose = scope.Find<Button>("PART_ToastClose");

        if (_toast is not null) {
            _toast.PointerEntered += OnToastPointerEntered;
            _toast.PointerExited += OnToastPointerExited;
            _toast.GotFocus += OnToastGotFocus;
            _toast.LostFocus += OnToastLostFocus;
        }
        if (_toastUndo is not null) _toastUndo.Click += OnToastUndoClick;
        if (_toastClose is not null) _toastClose.Click += OnToastCloseClick;
    }

    /// <summary>
    /// Each call refreshes all the texts from the current properties, so a language change between
    /// two hides shows up on the next toast.
    /// </summary>
    private void ShowHiddenToast(string dockId) {
        if (_toast is null || !_panelRegistry.TryGetValue(dockId, out var info)) return;

        // Throws a FormatException if PanelHiddenText holds an unbalanced or out-of-range
        // placeholder such as {1}.
        if (_toastTitle is not null) _toastTitle.Text = string.Format(PanelHiddenText, TitleOf(info));
        if (_toastHint is not null) _toastHint.Text = PanelHiddenHintText;
        if (_toastUndoText is not null) _toastUndoText.Text = UndoText;
        if (_toastClose is not null) ToolTip.SetTip(_toastClose, CloseText);
        _toast.IsVisible = true;
        // Set before the timer starts, because the pointer and focus handlers restart the
        // countdown only while this is non-null.
        JustHiddenPanelId = dockId;
        StartToastTimer();
    }

    /// <summary>
    /// Can be called when the toast is already hidden; then it only clears the already-null state.
    /// </summary>
    private void HideToast() {
        StopToastTimer();
        if (_toast is not null) _toast.IsVisible = false;
        JustHiddenPanelId = null;
    }

    /// <summary>
    /// Each start cancels the previous countdown, so the full ToastDuration counts from the latest
    /// call; the timer's callback hides the toast.
    /// </summary>
    private void StartToastTimer() {
        StopToastTimer();
        _toastTimer = Observable.Timer(ToastDuration, ToastScheduler).Subscribe(_ => HideToast());
    }

    private void StopToastTimer() {
        _toastTimer?.Dispose();
        _toastTimer = null;
    }

    /// <summary>
    /// True when keyboard focus is on the toast or any element inside it, such as the Undo or Close
    /// button.
    /// </summary>
    private bool ToastHasFocus => _toast?.IsKeyboardFocusWithin == true;

    // While the toast holds the pointer or focus it stays; once that ends (and no focus
    // remains) it counts down again from scratch - giving the user the full duration to
    // decide, instead of dismissing the instant the cursor moves away.
    private void OnToastPointerEntered(object? sender, PointerEventArgs e) => StopToastTimer();

    /// <summary>
    /// Pointer leaving doesn't restart the countdown while focus is still inside, which stops Tab
    /// users from losing the toast.
    /// </summary>
    private void OnToastPointerExited(object? sender, PointerEventArgs e) {
        if (JustHiddenPanelId is not null && !ToastHasFocus) StartToastTimer();
    }

    private void OnToastGotFocus(object? sender, GotFocusEventArgs e) => StopToastTimer();

    /// <summary>
    /// The pointer check stops focus leaving while the mouse rests on the toast from restarting the
    /// countdown.
    /// </summary>
    private void OnToastLostFocus(object? sender, RoutedEventArgs e) {
        if (JustHiddenPanelId is not null && !ToastHasFocus
            && _toast?.IsPointerOver != true)
            StartToastTimer();
    }

    /// <summary>
    /// Reads the id before hiding, because HideToast clears JustHiddenPanelId.
    /// </summary>
    private void OnToastUndoClick(object? sender, RoutedEventArgs e) {
        if (JustHiddenPanelId is { } id) ReopenPanel(id);
        HideToast();
    }

    private void OnToastCloseClick(object? sender, RoutedEventArgs e) => HideToast();

    /// <summary>
    /// The side zones size their grid column and the bottom zone its row: a zone with panels gets
    /// its stored Size in pixels, and an empty zone collapses to zero with its splitter hidden.
    /// </summary>
    private void UpdateZoneVisibility(Control zone, ColumnDefinition? leftCol, ColumnDefinition? rightCol,
                                      Border? splitter, DockZoneState state, RowDefinition? rowDef = null) {
        // Visibility depends only on layout entries, so entries for unregistered ids keep a zone
        // open even though nothing is drawn in it.
        var visible = state.Panels.Count > 0;

        if (zone is not null)
            zone.IsVisible = visible;
        if (splitter is not null)
            splitter.IsVisible = visible;

        // For example, a left zone with Size 260 and two panels gets a 260-pixel column; the same
        // zone with no panels gets a zero-width column.
        if (leftCol is not null)
            leftCol.Width = visible
                ? new GridLength(state.Size, GridUnitType.Pixel)
                : new GridLength(0);
        if (rightCol is not null)
            rightCol.Width = visible
                ? new GridLength(state.Size, GridUnitType.Pixel)
                : new GridLength(0);
        if (rowDef is not null)
            rowDef.Height = visible
                ? new GridLength(state.Size, GridUnitType.Pixel)
                : new GridLength(0);
    }

    /// <summary>
    /// Removes every occurrence from all three zones, so a duplicated id in a hand-edited layout is
    /// cleaned up as well.
    /// </summary>
    private void RemovePanelFromAllZones(string dockId) {
        _currentLayout.LeftZone.Panels.RemoveAll(p => p.PanelId == dockId);
        _currentLayout.RightZone.Panels.RemoveAll(p => p.PanelId == dockId);
        _currentLayout.BottomZone.Panels.RemoveAll(p => p.PanelId == dockId);
    }

    /// The zone and index a panel currently sits at, or null when it is closed.
    private (DockZonePosition zone, int index)? FindPanelSlot(string dockId) {
        // Searches Left, then Right, then Bottom, returning the first match; an id found in
        // several zones reports the first zone in that order.
        foreach (var zone in new[]
                     { DockZonePosition.Left, DockZonePosition.Right, DockZonePosition.Bottom }) {
            var index = GetZoneState(zone).Panels.FindIndex(p => p.PanelId == dockId);
            if (index >= 0) return (zone, index);
        }

        return null;
    }

    /// <summary>
    /// Any value outside the three zones throws, so a bad saved zone surfaces here rather than
    /// being dropped.
    /// </summary>
    private DockZoneState GetZoneState(DockZonePosition zone) => zone switch {
        DockZonePosition.Left => _currentLayout.LeftZone,
        DockZonePosition.Right => _currentLayout.RightZone,
        DockZonePosition.Bottom => _currentLayout.BottomZone,
        _ => throw new ArgumentOutOfRangeException(nameof(zone))
    };


    /// <summary>
    /// Passes the live layout object, not a copy, so a handler that keeps it sees the host's later
    /// changes too.
    /// </summary>
    private void NotifyLayoutChanged() => LayoutChanged?.Invoke(this, _currentLayout);

    // -- Drag state ---------------------------------------------------------

    private const double DragThresholdPx = 6;
    /// <summary>
    /// Declared for drag animation timing.
    /// </summary>
    private const double AnimationDurationMs = 150;
    /// <summary>
    /// Set by a press on a dockable tile's drag handle and cleared once a drag starts or the
    /// pointer is released; pointer moves are ignored unless this or _isDragging is set.
    /// </summary>
    private bool _pointerPressedOnHeader;
    private Point _pressPosition;
    private RalbenorInteractiveGroup? _pressedGroup;

    /// <summary>
    /// True from the move that crosses the threshold until CleanupDrag; while set, a second press
    /// is ignored.
    /// </summary>
    private bool _isDragging;
    private string? _dragDockId;
    private RalbenorInteractiveGroup? _dragSourceGroup;
    /// <summary>
    /// Where the dragged panel started, from FindPanelLocation; used to treat dropping at the same
    /// slot as a no-op and to choose between the reorder and insertion calculations.
    /// </summary>
    private DockZonePosition _dragSourceZone;
    private int _dragSourceIndex;
    /// <summary>
    /// Zone currently receiving the gap preview. It starts equal to the source zone, and changing
    /// it re-caches bounds and moves the transitions to the new zone.
    /// </summary>
    private DockZonePosition? _dragTargetZone;
    private int _dragTargetIndex;

    /// <summary>
    /// Overlay canvas that holds the drag ghost; it is shown only while a drag is active.
    /// </summary>
    private Canvas? _ghostCanvas;
    private Grid? _rootGrid;
    private DragGhost? _ghost;

    /// <summary>
    /// Zone under the pointer, or null over the center. AnimateGap shrinks tall panels only when
    /// this equals the target zone.
    /// </summary>
    private DockZonePosition? _dragHoveredZone;
    /// <summary>
    /// Child bounds of the target zone, captured when that zone becomes the target, so gap shifts
    /// and shrinking during the drag don't move what the pointer is measured against.
    /// </summary>
    private readonly List<Rect> _cachedBounds = [];
    private StackPanel? _animatedZonePanel;
    /// <summary>
    /// Tiles that have drag transitions attached, passed to StackReorder to add and remove them
    /// together.
    /// </summary>
    private readonly List<(Control panel, TransformOperationsTransition transition)> _dragTransitions = [];
    /// <summary>
    /// Original explicit heights of tiles shrunk during a cross-zone preview, restored when
    /// transitions are removed.
    /// </summary>
    private readonly Dictionary<Control, double> _dragShrunkPanels = new();

    /// <summary>
    /// Taken from the root grid by index in OnApplyTemplate: column 0 is the left zone, column 4
    /// the right zone and row 2 the bottom zone.
    /// </summary>
    private ColumnDefinition? _leftColumnDef;
    private ColumnDefinition? _rightColumnDef;
    private RowDefinition? _bottomRowDef;
    private Border? _leftSplitter;
    private Border? _rightSplitter;
    private Border? _bottomSplitter;

    /// <summary>
    /// Created on the first drag and kept in the root grid for later drags; only their visibility
    /// toggles.
    /// </summary>
    private DockZoneIndicator? _leftIndicator;
    private DockZoneIndicator? _rightIndicator;

    private StackPanel? _leftZonePanel, _rightZonePanel, _bottomZonePanel;
    private ScrollViewer? _leftScroller, _rightScroller, _bottomScroller;

    public event EventHandler<DockPageLayout>? LayoutChanged;

    /// <summary>
    /// Rebinds every template part, then rebuilds so any layout applied before the template shows
    /// up, and installs the context menu.
    /// </summary>
    protected override void OnApplyTemplate(TemplateAppliedEventArgs e) {
        base.OnApplyTemplate(e);

        _leftZonePanel = e.NameScope.Find<StackPanel>("PART_LeftZone");
        _rightZonePanel = e.NameScope.Find<StackPanel>("PART_RightZone");
        _bottomZonePanel = e.NameScope.Find<StackPanel>("PART_BottomZone");
        _leftScroller = e.NameScope.Find<ScrollViewer>("PART_LeftScroller");
        _rightScroller = e.NameScope.Find<ScrollViewer>("PART_RightScroller");
        _bottomScroller = e.NameScope.Find<ScrollViewer>("PART_BottomScroller");
        _leftSplitter = e.NameScope.Find<Border>("PART_LeftSplitter");
        _rightSplitter = e.NameScope.Find<Border>("PART_RightSplitter");
        _bottomSplitter = e.NameScope.Find<Border>("PART_BottomSplitter");

        // The grid is needed for the zone sizes, the pointer handlers and the indicators; without
        // it there are no drags and no resizing.
        var rootGrid = e.NameScope.Find<Grid>("PART_RootGrid");
        if (rootGrid is not null) {
            // Count guards leave a definition null when the template has fewer columns or rows,
            // and UpdateZoneVisibility then skips that size.
            _leftColumnDef = rootGrid.ColumnDefinitions.Count > 0 ? rootGrid.ColumnDefinitions[0] : null;
            _rightColumnDef = rootGrid.ColumnDefinitions.Count > 4 ? rootGrid.ColumnDefinitions[4] : null;
            _bottomRowDef = rootGrid.RowDefinitions.Count > 2 ? rootGrid.RowDefinitions[2] : null;
        }
        _rootGrid = rootGrid;
        _ghostCanvas = e.NameScope.Find<Canvas>("PART_GhostCanvas");

        AttachToast(e.NameScope);

        if (rootGrid is not null) {
            // Tunnel with handledEventsToo lets the host see presses, moves and releases before
            // and regardless of child controls inside a tile handling them.
            rootGrid.AddHandler(PointerPressedEvent, OnRootPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
            rootGrid.AddHandler(PointerMovedEvent, OnRootPointerMoved, RoutingStrategies.Tunnel, handledEventsToo: true);
            rootGrid.AddHandler(PointerReleasedEvent, OnRootPointerReleased, RoutingStrategies.Tunnel, handledEventsToo: true);

            // Capture loss, such as focus moving to another window mid-drag, commits the drag
            // where it stands. After a normal release CleanupDrag has already cleared _isDragging,
            // so this only resets the press state.
            rootGrid.PointerCaptureLost += (_, _) => {
                if (_isDragging) CompleteDrag();
                ResetPointerState();
            };
        }

        // Raises PanelsChanged, so a page can restyle its tabs once the template exists.
        RebuildLayout();
        BuildContextMenu();
    }

    // -- Panels menu --------------------------------------------------------

    /// Wires up the host's right-click menu. The menu builds its entries lazily on open
    /// so a panel registered after template apply still shows up.
    private void BuildContextMenu() {
        var menu = new ContextMenu();
        menu.Opening += OnContextMenuOpening;
        ContextMenu = menu;
    }

    /// <summary>
    /// Refilled on every open, so check marks reflect the current layout and panels registered
    /// later appear.
    /// </summary>
    private void OnContextMenuOpening(object? sender, CancelEventArgs e) {
        if (ContextMenu is not { } menu) return;
        FillPanelsMenu(menu);
    }

    /// Fills <paramref name="menu"/> with one toggle per registered panel (ticked when
    /// open), a separator and "Reset layout".
    public void FillPanelsMenu(ContextMenu menu) {
        // Clearing first keeps the menu from growing by one set of items per open.
        menu.Items.Clear();

        foreach (var info in _panelRegistry.Values) {
            var dockId = info.DockId;
            var open = IsPanelOpen(dockId);
            var panelItem = new MenuItem {
                Header = TitleOf(info),
                ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = open,
                Icon = open ? new Icon { Value = "fa-solid fa-check" } : null
            };
            // Each handler captures its own dockId local, so each item toggles its own panel.
            panelItem.Click += (_, _) => TogglePanel(dockId);
            menu.Items.Add(panelItem);
        }

        menu.Items.Add(new Separator());

        var resetItem = new MenuItem {
            Header = ResetLayoutText,
            Icon = new Icon { Value = "fa-solid fa-rotate-right" }
        };
        resetItem.Click += (_, _) => ResetToDefaultLayout();
        menu.Items.Add(resetItem);
    }

    /// <summary>
    /// Called once per drag start; the indicators span the whole grid and are aligned to its left
    /// and right edges.
    /// </summary>
    private void ShowZoneIndicators() {
        if (_rootGrid is null) return;

        // Both indicators are always created together, which is why the right one is non-null
        // below once the left one exists.
        if (_leftIndicator is null) {
            _leftIndicator = new DockZoneIndicator { Zone = DockZonePosition.Left, IsHitTestVisible = false };
            _rightIndicator = new DockZoneIndicator { Zone = DockZonePosition.Right, IsHitTestVisible = false };

            foreach (var indicator in new[] { _leftIndicator, _rightIndicator }) {
                Grid.SetColumn(indicator, 0);
                Grid.SetColumnSpan(indicator, 5);
                Grid.SetRow(indicator, 0);
                Grid.SetRowSpan(indicator, 3);
                _rootGrid.Children.Add(indicator);
            }
        }

        // The extra 2 pixels matches HitTestZone, so the highlighted strip is the same region the
        // drop test uses.
        var leftWidth = _currentLayout.LeftZone.Size + 2;
        var rightWidth = _currentLayout.RightZone.Size + 2;

        _leftIndicator.Width = leftWidth;
        _leftIndicator.HorizontalAlignment = HorizontalAlignment.Left;
        _leftIndicator.VerticalAlignment = VerticalAlignment.Top;
        _leftIndicator.IsVisible = true;

        _rightIndicator!.Width = rightWidth;
        _rightIndicator.HorizontalAlignment = HorizontalAlignment.Right;
        _rightIndicator.VerticalAlignment = VerticalAlignment.Top;
        _rightIndicator.IsVisible = true;
    }

    private void HideZoneIndicators() {
        if (_leftIndicator is not null)
            _leftIndicator.IsVisible = false;
        if (_rightIndicator is not null)
            _rightIndicator.IsVisible = false;
    }

    /// <summary>
    /// Only the left and right zones can be detected; the bottom zone never counts as hovered.
    /// </summary>
    private DockZonePosition? HitTestZone(Point position) {
        var bounds = Bounds;
        if (bounds.Width <= 0 || bounds.Height <= 0) return null;

        // With a 1000-pixel-wide host, left Size 250 and right Size 300: X below 252 is Left, X
        // above 698 is Right and anything between is null.
        var leftDockWidth = _currentLayout.LeftZone.Size + 2;
        var rightDockX = bounds.Width - (_currentLayout.RightZone.Size + 2);

        // Left is tested first, so on a host too narrow for both strips to fit, the overlap counts
        // as Left.
        if (position.X < leftDockWidth)
            return DockZonePosition.Left;

        if (position.X > rightDockX)
            return DockZonePosition.Right;

        return null; // center - reject
    }

    /// <summary>
    /// Passing null clears both highlights.
    /// </summary>
    private void HighlightZone(DockZonePosition? zone) {
        if (_leftIndicator is not null)
            _leftIndicator.IsHighlighted = zone == DockZonePosition.Left;
        if (_rightIndicator is not null)
            _rightIndicator.IsHighlighted = zone == DockZonePosition.Right;
    }

    // -- Drag event handlers -------------------------------------------------

    private void OnRootPointerPressed(object? sender, PointerPressedEventArgs e) {
        // A second press while dragging, such as another mouse button, must not overwrite the
        // active drag.
        if (_isDragging) return;

        // Only the left button arms a drag, so right-clicking a tile still opens the context menu.
        if (!e.GetCurrentPoint(_rootGrid).Properties.IsLeftButtonPressed) return;

        // Null when the press wasn't on a dockable tile's drag handle, which leaves the press to
        // ordinary controls.
        var group = FindDockableGroupFromSource(e.Source as Visual);
        if (group is null) return;

        _pointerPressedOnHeader = true;
        _pressPosition = e.GetPosition(_rootGrid!);
        _pressedGroup = group;
    }

    private void OnRootPointerMoved(object? sender, PointerEventArgs e) {
        if (!_pointerPressedOnHeader && !_isDragging) return;

        // Armed but not dragging: the drag starts only once the pointer has moved past the
        // threshold on either axis.
        if (_pointerPressedOnHeader && !_isDragging) {
            var pos = e.GetPosition(_rootGrid!);
            // The threshold is in device-independent pixels times the render scaling: at 150%
            // scaling the pointer must travel 9 pixels before a drag starts.
            var scaling = (this.GetVisualRoot() as TopLevel)?.RenderScaling ?? 1.0;
            var dy = Math.Abs(pos.Y - _pressPosition.Y);
            var dx = Math.Abs(pos.X - _pressPosition.X);
            // Both axes must be under the threshold to wait, so leaving the threshold along either
            // axis starts the drag.
            if (dy < DragThresholdPx * scaling && dx < DragThresholdPx * scaling) return;
            StartDrag(e);
        }

        if (_isDragging) UpdateDrag(e);
    }

    /// <summary>
    /// A release without a drag still clears the armed press, so a later move isn't taken as a
    /// drag.
    /// </summary>
    private void OnRootPointerReleased(object? sender, PointerReleasedEventArgs e) {
        if (_isDragging) {
            CompleteDrag();
        }
        ResetPointerState();
    }

    private void ResetPointerState() {
        _pointerPressedOnHeader = false;
        _pressedGroup = null;
    }

    // -- Hit testing --------------------------------------------------------

    private RalbenorInteractiveGroup? FindDockableGroupFromSource(Visual? source) {
        // Walks up the logical parents from the event source to the nearest group.
        var current = source as Control;
        while (current is not null) {
            if (current is RalbenorInteractiveGroup group) {
                // The nearest group decides on its own: if it isn't dockable or the press wasn't
                // on its drag handle, the search stops, so a press inside a nested plain group
                // never drags an outer tile.
                if (!group.IsDockable || !group.IsDragHandleSource(source as Control))
                    return null;
                return group;
            }
            current = current.Parent as Control;
        }
        return null;
    }

    // -- Drag lifecycle -----------------------------------------------------

    private void StartDrag(PointerEventArgs e) {
        // Without the root grid there is nothing to capture the pointer or to measure against.
        if (_pressedGroup is null || _rootGrid is null) return;

        _dragDockId = _pressedGroup.DockId;
        _dragSourceGroup = _pressedGroup;

        // Only the left and right zones are searched; a panel not found there doesn't start a
        // drag, and the press is disarmed.
        var location = FindPanelLocation(_dragDockId!);
        if (!location.HasValue) {
            ResetPointerState();
            return;
        }

        _dragSourceZone = location.Value.zone;
        _dragSourceIndex = location.Value.index;
        _dragTargetZone = _dragSourceZone;
        _dragTargetIndex = _dragSourceIndex;

        _isDragging = true;
        _pointerPressedOnHeader = false;

        // Captures the pointer on the root grid so moves and the release keep arriving there even
        // when the pointer leaves the tile or the host.
        e.Pointer.Capture(_rootGrid);

        if (_ghostCanvas is not null)
            _ghostCanvas.IsVisible = true;

        // Bounds are cached before any transition or ghost changes the zone, so the first reorder
        // calculations use the resting layout.
        CacheBoundsForZone(_dragSourceZone);
        CreateGhost(e);
        AddTransitionsToZone(GetZonePanel(_dragSourceZone));
        UpdateGhostPosition(e);
        ShowZoneIndicators();
    }

    /// <summary>
    /// Runs on every captured move: it moves the ghost, picks the target zone and index, and
    /// updates the gap preview.
    /// </summary>
    private void UpdateDrag(PointerEventArgs e) {
        UpdateGhostPosition(e);

        var pointerInHost = e.GetPosition(this);

        // Uses host coordinates because HitTestZone measures against the host's Bounds width.
        var hoveredZone = HitTestZone(pointerInHost);
        _dragHoveredZone = hoveredZone;
        // A pointer over the center aims at the side opposite the source: Right when dragging from
        // Left, otherwise Left.
        var originZone = hoveredZone ?? (_dragSourceZone == DockZonePosition.Left
            ? DockZonePosition.Right : DockZonePosition.Left);

        // Changing zones drops the old zone's transforms and heights and re-caches bounds for the
        // new one.
        if (originZone != _dragTargetZone) {
            RemoveTransitionsAndResetTransforms();
            _dragTargetZone = originZone;
            // Reset to -1 so the comparison below always counts as a change and the new zone's
            // preview is drawn.
            _dragTargetIndex = -1;
            CacheBoundsForZone(originZone);
            AddTransitionsToZone(GetZonePanel(originZone));
        }

        var zonePanelForInsertion = GetZonePanel(originZone);
        if (zonePanelForInsertion is null) return;

        var pointerYInZone = GetPointerYInZone(e, zonePanelForInsertion);

        int targetIndex;
        // In the source zone the panel is being reordered, so its own slot counts; an empty cache
        // keeps it where it is.
        if (originZone == _dragSourceZone) {
            targetIndex = _cachedBounds.Count > 0
                ? CalculateTargetIndex(pointerYInZone)
                : _dragSourceIndex;
        } else {
            targetIndex = CalculateInsertionIndex(pointerYInZone);
        }

        // Only a changed index redraws, so small moves within one slot cost nothing.
        if (targetIndex != _dragTargetIndex) {
            _dragTargetIndex = targetIndex;
            // -1 means the pointer is outside the insertion margin; the preview is removed so no
            // gap is suggested.
            if (targetIndex == -1) {
                foreach (var (panel, _) in _dragTransitions)
                    panel.RenderTransform = null;
            } else {
                AnimateGap();
            }
        }

        // Highlight only cross-zone targets
        HighlightZone(hoveredZone == _dragSourceZone ? null : hoveredZone);
    }

    /// <summary>
    /// Commits the last previewed target, then cleans up. Cleanup comes before the move so the
    /// rebuild starts from tiles that no longer carry transforms or shrunk heights.
    /// </summary>
    private void CompleteDrag() {
        // A drag flag without a panel id only needs cleaning up.
        if (_dragDockId is null) { CleanupDrag(); return; }

        // Cache the drag state before cleanup (cleanup resets _dragTargetIndex to -1)
        var targetZone = _dragTargetZone ?? _dragSourceZone;
        var targetIndex = _dragTargetIndex;
        var dockId = _dragDockId;

        // Either no valid target, or the same zone and slot it started from: nothing changes and
        // LayoutChanged isn't raised.
        if (targetIndex < 0 || (targetZone == _dragSourceZone && targetIndex == _dragSourceIndex)) {
            CleanupDrag();
            return;
        }

        CleanupDrag();
        MovePanelToIndex(dockId, targetZone, targetIndex);
    }

    /// <summary>
    /// Returns all drag state to idle; the -1 indexes match the "no target" value the rest of the
    /// drag code tests for.
    /// </summary>
    private void CleanupDrag() {
        RemoveGhost();
        RemoveTransitionsAndResetTransforms();

        HideZoneIndicators();

        _isDragging = false;
        _dragDockId = null;
        _dragSourceGroup = null;
        _dragTargetZone = null;
        _dragHoveredZone = null;
        _dragTargetIndex = -1;
        _dragSourceIndex = -1;
        _cachedBounds.Clear();
        _animatedZonePanel = null;
    }

    // -- Ghost management ---------------------------------------------------

    private void CreateGhost(PointerEventArgs e) {
        // The ghost is optional; without a canvas the drag still works, just with no floating
        // preview.
        if (_ghostCanvas is null || _dragSourceGroup is null) return;
        _ghost = DragGhost.Begin(_dragSourceGroup, _ghostCanvas, e);
    }

    private void UpdateGhostPosition(PointerEventArgs e) => _ghost?.MoveTo(e);

    /// <summary>
    /// Restores full opacity on the source tile even if no ghost was created.
    /// </summary>
    private void RemoveGhost() {
        if (_dragSourceGroup is not null)
            _dragSourceGroup.Opacity = 1;
        _ghost?.Dispose();
        _ghost = null;
        if (_ghostCanvas is not null) _ghostCanvas.IsVisible = false;
    }

    // -- Reorder helpers ----------------------------------------------------

    private void CacheBoundsForZone(DockZonePosition zone) {
        // Empty cache when the zone has no StackPanel, such as the bottom zone; the reorder code
        // then falls back to the source index or index 0.
        _cachedBounds.Clear();
        _animatedZonePanel = GetZonePanel(zone);
        if (_animatedZonePanel is null) return;

        foreach (var child in _animatedZonePanel.Children)
            _cachedBounds.Add(child?.Bounds ?? default);
    }

    /// <summary>
    /// The source tile is passed along so StackReorder can tell it apart from the tiles that shift.
    /// </summary>
    private void AddTransitionsToZone(StackPanel? zonePanel) {
        _dragTransitions.Clear();
        if (zonePanel is null) return;
        StackReorder.AddTransitions(zonePanel.Children.OfType<Control>(), _dragSourceGroup, true, _dragTransitions);
    }

    /// <summary>
    /// Heights are restored after the transitions are removed, and the dictionary is cleared so the
    /// next zone starts with nothing shrunk.
    /// </summary>
    private void RemoveTransitionsAndResetTransforms() {
        StackReorder.RemoveTransitions(_dragTransitions);
        foreach (var (panel, originalHeight) in _dragShrunkPanels)
            panel.Height = originalHeight;
        _dragShrunkPanels.Clear();
    }

    private double GetPointerYInZone(PointerEventArgs e, StackPanel zonePanel)
        => e.GetPosition(zonePanel).Y;

    /// <summary>
    /// Delegates to StackReorder, using the cached bounds and the source index.
    /// </summary>
    private int CalculateTargetIndex(double pointerY) {
        return StackReorder.NearestIndex(_cachedBounds, pointerY, _dragSourceIndex);
    }

    /// <summary>
    /// Returns a slot between tiles (0 to Count) for a cross-zone drop, or -1 when the pointer is
    /// too far above or below the zone's tiles.
    /// </summary>
    private int CalculateInsertionIndex(double pointerY) {
        if (_cachedBounds.Count == 0) return 0;

        var topEdge = _cachedBounds[0].Top;
        var bottomEdge = _cachedBounds[^1].Bottom;
        var zoneHeight = bottomEdge - topEdge;
        // The margin is 80 pixels or 15% of the tiles' total height, whichever is larger: tiles
        // spanning 0 to 1000 get 150.
        var margin = Math.Max(80.0, zoneHeight * 0.15);

        if (pointerY < topEdge - margin || pointerY > bottomEdge + margin)
            return -1;

        // N tiles have N + 1 slots: above the first, between each pair, and below the last.
        var gaps = _cachedBounds.Count + 1;
        var bestIndex = 0;
        var bestDist = double.MaxValue;

        for (int g = 0; g < gaps; g++) {
            double gapCenter;
            if (g == 0)
                gapCenter = _cachedBounds[0].Top;
            else if (g == _cachedBounds.Count)
                gapCenter = _cachedBounds[g - 1].Bottom;
            else
                gapCenter = (_cachedBounds[g - 1].Bottom + _cachedBounds[g].Top) / 2.0;

            var dist = Math.Abs(pointerY - gapCenter);
            if (dist < bestDist) {
                bestDist = dist;
                bestIndex = g;
            }
        }

        return bestIndex;
    }

    /// <summary>
    /// Draws the drop preview for the current target: in the source zone through StackReorder's
    /// shifts; in another zone by pushing tiles at or after the target index down by the dragged
    /// tile's height plus the spacing between tiles.
    /// </summary>
    private void AnimateGap() {
        if (_animatedZonePanel is null || _cachedBounds.Count == 0) return;

        var children = _animatedZonePanel.Children;

        // The dragged tile itself is skipped, so only its neighbours move.
        if (_dragTargetZone == _dragSourceZone) {
            var shifts = StackReorder.Shifts(_cachedBounds, _dragSourceIndex, _dragTargetIndex);
            for (int i = 0; i < shifts.Length && i < children.Count; i++) {
                if (i == _dragSourceIndex) continue;
                if (children[i] is { } child) StackReorder.SetShift(child, shifts[i]);
            }
        } else {
            // If the source tile is unavailable, a 32-pixel height is used for the push.
            var sourceHeight = _dragSourceGroup?.Bounds.Height ?? 32;
            // Spacing is read from the gap between the first two cached tiles; with fewer than two
            // tiles it is zero.
            var gapHeight = _cachedBounds.Count >= 2
                ? _cachedBounds[1].Y - (_cachedBounds[0].Y + _cachedBounds[0].Height)
                : 0;
            var totalPush = sourceHeight + gapHeight;

            // For example, a 40-pixel source and tiles at Y 0 (height 100) and Y 108 give a
            // 48-pixel push, so with target index 1 the first tile stays and the second moves down
            // 48 pixels.
            for (int i = 0; i < children.Count && i < _cachedBounds.Count; i++) {
                // A tile that is taller than the push plus 100 and has an explicit height shrinks
                // by the push instead of moving, so the gap opens without pushing the zone's
                // content out of view: 300 becomes 252 with a 48-pixel push.
                if (children[i] is not { } child) continue;

                // Only shrink when cross-zone
                if (!double.IsNaN(child.Height) && child.Height > totalPush + 100
                    && _dragTargetZone != _dragSourceZone
                    && _dragHoveredZone == _dragTargetZone) {
                    // The first recorded height is kept, so repeated redraws shrink from the
                    // original height rather than compounding.
                    if (!_dragShrunkPanels.ContainsKey(child))
                        _dragShrunkPanels[child] = child.Height;

                    // Any transform is cleared, because a shrunk tile makes room by itself rather
                    // than moving.
                    child.Height = _dragShrunkPanels[child] - totalPush;
                    child.RenderTransform = null;
                    continue;
                }

                // Restore panels that were shrunk earlier
                if (_dragShrunkPanels.Remove(child, out var originalH)) {
                    // A tile no longer meeting the shrink conditions, for example once the pointer
                    // leaves the zone, gets its original height back.
                    child.Height = originalH;
                }

                // Panels at or after the target index move down to open the gap
                var push = i >= _dragTargetIndex ? totalPush : 0;
                // Pushes under half a pixel clear the transform instead of setting a zero
                // translation.
                if (Math.Abs(push) < 0.5)
                    child.RenderTransform = null;
                else
                    child.RenderTransform = TransformOperations.Parse(FormattableString.Invariant($"translate(0px, {push}px)"));
            }
        }
    }

    // -- Panel location & zone helpers --------------------------------------

    private (DockZonePosition zone, int index)? FindPanelLocation(string dockId) {
        // Searches Left first, then Right; the bottom zone is not searched.
        for (int i = 0; i < _currentLayout.LeftZone.Panels.Count; i++)
            if (_currentLayout.LeftZone.Panels[i].PanelId == dockId)
                return (DockZonePosition.Left, i);
        for (int i = 0; i < _currentLayout.RightZone.Panels.Count; i++)
            if (_currentLayout.RightZone.Panels[i].PanelId == dockId)
                return (DockZonePosition.Right, i);
        return null;
    }

    /// <summary>
    /// Bottom has no entry here, so drag previews never target it.
    /// </summary>
    private StackPanel? GetZonePanel(DockZonePosition zone) => zone switch {
        DockZonePosition.Left => _leftZonePanel,
        DockZonePosition.Right => _rightZonePanel,
        _ => null
    };

    /// <summary>
    /// Public entry point for every placement change. The index is clamped, so -1 or a large value
    /// becomes 0 or the end; the closed entry is dropped, the zones are rebuilt and LayoutChanged
    /// is raised.
    /// </summary>
    public void MovePanelToIndex(string dockId, DockZonePosition targetZone, int targetIndex) {
        // Found only in the left and right zones; any other case takes the remove-and-insert
        // branch below.
        var existingLocation = FindPanelLocation(dockId);

        // Same-zone reorder: keep the panel's state object
        if (existingLocation.HasValue && existingLocation.Value.zone == targetZone) {
            var zoneState = GetZoneState(targetZone);
            var fromIndex = existingLocation.Value.index;
            // targetIndex is the position after removal: moving A to 1 in [A, B, C] removes A to
            // give [B, C], then inserts at 1, giving [B, A, C].
            if (fromIndex >= 0 && fromIndex < zoneState.Panels.Count && targetIndex != fromIndex) {
                var state = zoneState.Panels[fromIndex];
                zoneState.Panels.RemoveAt(fromIndex);
                // After the removal the list is one shorter, so the end of the zone is Count.
                var clamped = Math.Clamp(targetIndex, 0, zoneState.Panels.Count);
                zoneState.Panels.Insert(clamped, state);
            }
        } else {
            // Cross-zone moves and reopens remove every copy first, so the panel appears exactly
            // once after the insert.
            RemovePanelFromAllZones(dockId);
            var targetState = GetZoneState(targetZone);
            var clamped = Math.Clamp(targetIndex, 0, targetState.Panels.Count);
            // The moved panel gets a fresh state object.
            targetState.Panels.Insert(clamped, new DockPanelState { PanelId = dockId });
        }

        // Always remove from ClosedPanels (covers reopen and cross-zone)
        _currentLayout.ClosedPanels.RemoveAll(p => p.PanelId == dockId);

        // Runs even when the same-zone branch changed nothing, so the zones are rebuilt and both
        // events fire on every call.
        RebuildLayout();
        NotifyLayoutChanged();
    }
}
