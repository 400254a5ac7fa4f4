/*
 * Keeps a fixture-groups list panel in step with a shared group collection. It mirrors that
 * collection into a filtered ShownGroups list and into ListItems, which holds a pinned toolbar
 * item at index 0, the shown groups after it, and any pending unnamed row appended at the end. The
 * panel never sets selection itself: commands build the wanted set of groups and hand it to the
 * injected selectOnly callback. It learns the outcome through per-group IsSelected subscriptions,
 * which update SelectedCount, AllShownSelected and, during a search, the shown list. New groups
 * start as a pending row that becomes a MakeGroupBundle mutation once naming ends, and member
 * edits from the editor are sent the same undoable way.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Services;
using RALBENOR.Mutations;
using RALBENOR.Mutations.Fixture;
using RALBENOR.Services;
using RALBENOR.ViewModels.Show;
using ReactiveUI;
using System.Globalization;
using System.Reactive.Concurrency;

namespace RALBENOR.ViewModels;

public sealed class GroupsPanelViewModel : ReactiveObject, IDisposable
{
    /// <summary>
    /// Owned by the caller; the panel only reads it and follows its CollectionChanged events, and
    /// additions or removals arrive from outside.
    /// </summary>
    private readonly ObservableCollection<IFixturesLogicalGroupViewModel> _allGroups;
    private readonly IFixtureStore _fixtureStore;
    private readonly IMutationDispatcher _mutations;
    /// <summary>
    /// Optional; handed with _mutations to SendAsUndoable for group creation and member edits.
    /// </summary>
    private readonly IUndoableDispatch? _undoable;
    /// <summary>
    /// Not null-checked. When null, CanAdd stays false, BeginNewGroup returns null and SelectOnly
    /// treats the fixture selection as empty.
    /// </summary>
    private readonly IFixturePresenterCache _presenter;
    private readonly ILocalizationViewModel _localization;
    private readonly CompositeDisposable _subscriptions = new();
    /// <summary>
    /// One subscription per group, keyed by the view model reference. OnGroupsChanged adds and
    /// removes entries so they match _allGroups.
    /// </summary>
    private readonly Dictionary<IFixturesLogicalGroupViewModel, IDisposable> _groupSubscriptions = new();
    private string _searchText = string.Empty;
    /// <summary>
    /// Explicit open flag only; SearchShown also reports true while search text is non-empty.
    /// </summary>
    private bool _searchShown;
    /// <summary>
    /// Replaces the whole group selection with the given set; an empty set clears it.
    /// </summary>
    private readonly Action<IReadOnlyCollection<IFixturesLogicalGroupViewModel>> _selectOnly;
    private readonly Action<IReadOnlyList<IFixturesLogicalGroupViewModel>> _deleteGroups;
    private int _selectedCount;
    /// <summary>
    /// Stored as an Id rather than a reference or index, so it can be looked up again after the
    /// shown list is rebuilt.
    /// </summary>
    private Guid? _rangeAnchorId;
    // True when every shown group is selected.
    private bool _allShownSelected;
    // False when the user has no fixture selected, so the add command
    // disables instead of creating a group no fixture belongs to. Also
    // drives the button tooltip.
    private bool _canAdd;
    /// <summary>
    /// At most one pending row exists; BeginNewGroup refuses to start a second while this is set.
    /// </summary>
    private PendingGroup? _pending;
    private readonly GroupsToolbarItem _toolbarItem;
    /// <summary>
    /// Index layout: 0 is the toolbar, 1..n mirror ShownGroups[0..n-1], and a pending row may
    /// follow.
    /// </summary>
    private readonly ObservableCollection<object> _listItems = new();

    public GroupsPanelViewModel(
        ObservableCollection<IFixturesLogicalGroupViewModel> groups,
        IFixtureStore fixtures,
        IMutationDispatcher dispatcher,
        IUndoableDispatch? undoable,
        IFixturePresenterCache presenters,
        ILocalizationViewModel localization,
        IScheduler uiScheduler,
        Action<IReadOnlyCollection<IFixturesLogicalGroupViewModel>> selectOnly,
        Action<IReadOnlyList<IFixturesLogicalGroupViewModel>> deleteGroups,
        IFixtureLayoutService mainLayout)
    {
        _allGroups = groups ?? throw new ArgumentNullException(nameof(groups));
        _fixtureStore = fixtures ?? throw new ArgumentNullException(nameof(fixtures));
        _mutations = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _undoable = undoable;
        _presenter = presenters;
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
        // Used only to marshal presenter selection events before CanAdd is recomputed.
        ArgumentNullException.ThrowIfNull(uiScheduler);
        _selectOnly = selectOnly ?? throw new ArgumentNullException(nameof(selectOnly));
        _deleteGroups = deleteGroups ?? throw new ArgumentNullException(nameof(deleteGroups));
        _toolbarItem = new GroupsToolbarItem(this);
        // Added before OnGroupsChanged fills rows, so the index-0 toolbar layout that
        // RebuildShownGroups relies on holds from the start.
        ListItems.Add(ToolbarItem);
        // Enabled only while CanAdd is true; the Guid returned by BeginNewGroup is discarded here.
        NewCommand = ReactiveCommand.Create(() => { BeginNewGroup(); },
            this.WhenAnyValue(x => x.CanAdd));
        SelectAllCommand = ReactiveCommand.Create(ToggleSelectAllShown);
        // Both this and DeleteSelectedCommand are enabled only while at least one group is
        // selected.
        ClearSelectionCommand = ReactiveCommand.Create(ClearSelection,
            this.WhenAnyValue(x => x.SelectedCount).Select(count => count > 0));
        OpenSearchCommand = ReactiveCommand.Create(() => SetSearchShown(true));
        CloseSearchCommand = ReactiveCommand.Create(() =>
        {
            SearchText = string.Empty;
            SetSearchShown(false);
        });
        // Leaves the row open when text is present, since SearchShown would stay true anyway.
        CloseSearchIfEmptyCommand = ReactiveCommand.Create(() =>
        {
            if (_searchText.Length == 0)
                SetSearchShown(false);
        });
        ClearSearchCommand = ReactiveCommand.Create(() =>
        {
            // The text setter rebuilds the filtered list.
            SearchText = string.Empty;
        });
        _subscriptions.Add(OpenSearchCommand);
        _subscriptions.Add(CloseSearchCommand);
        _subscriptions.Add(CloseSearchIfEmptyCommand);
        DeleteSelectedCommand = ReactiveCommand.Create(DeleteSelectedGroups,
            this.WhenAnyValue(x => x.SelectedCount).Select(count => count > 0));
        _subscriptions.Add(NewCommand);
        _subscriptions.Add(SelectAllCommand);
        _subscriptions.Add(ClearSelectionCommand);
        _subscriptions.Add(ClearSearchCommand);
        _subscriptions.Add(DeleteSelectedCommand);
        RangeSelectCommand = ReactiveCommand.Create<GroupRangeRequest>(SelectRange);
        _subscriptions.Add(RangeSelectCommand);
        // Takes any list item; anything that is not a group, such as the toolbar item, is ignored.
        SelectOnlyCommand = ReactiveCommand.Create<object>(item => { if (item is IFixturesLogicalGroupViewModel group) SelectOnly(group); });
        _subscriptions.Add(SelectOnlyCommand);
        // The editor reports checkbox edits back through SetMembers, which decides whether any
        // mutation is needed.
        Editor = new GroupMembersEditorViewModel(
            fixtures,
            presenters,
            mainLayout,
            localization,
            SetMembers);
        _subscriptions.Add(Editor);
        EditFixturesCommand = ReactiveCommand.Create<object>(item =>
        {
            if (item is IFixturesLogicalGroupViewModel group)
                Editor.Open(group);
        });
        _subscriptions.Add(EditFixturesCommand);

        if (_presenter != null)
        {
            // Selection events are moved onto the UI scheduler before CanAdd changes, because
            // CanAdd raises bound property notifications.
            _subscriptions.Add(Observable.FromEvent<Action<FixtureSelectionChangedEventArgs>, FixtureSelectionChangedEventArgs>(
                    h => _presenter.SelectionChanged += h,
                    h => _presenter.SelectionChanged -= h)
                .ObserveOn(uiScheduler)
                .Subscribe(_ => RefreshCanAdd()));
        }
        // Sets the initial value, since no selection event has fired yet.
        RefreshCanAdd();

        // Skip(1) drops the value WhenAnyValue emits on subscribe, so only real language switches
        // rebuild the texts.
        _subscriptions.Add(
            _localization.WhenAnyValue(x => x.SelectedLanguage)
                .Skip(1)
                .Subscribe(_ => OnLanguageChanged()));

        // Detaching is registered in _subscriptions, so Dispose unhooks the handler.
        _allGroups.CollectionChanged += OnGroupsCollectionChanged;
        _subscriptions.Add(Disposable.Create(() =>
            _allGroups.CollectionChanged -= OnGroupsCollectionChanged));
        // Initial sync: subscribes every existing group and fills ShownGroups and ListItems.
        OnGroupsChanged();
    }

    /// <summary>
    /// The pinned action row; always the first listbox child.
    /// </summary>
    public GroupsToolbarItem ToolbarItem => _toolbarItem;

    public ObservableCollection<object> ListItems => _listItems;

    public ObservableCollection<IFixturesLogicalGroupViewModel> ShownGroups { get; } = new();

    public string SearchText
    {
        get => _searchText;
        set
        {
            // Null is treated as empty, and an unchanged value returns early without a rebuild.
            var normalized = value ?? string.Empty;
            if (normalized == _searchText)
                return;

            this.RaiseAndSetIfChanged(ref _searchText, normalized);
            // SearchShown depends on the text length, so it is re-raised with the text.
            this.RaisePropertyChanged(nameof(SearchShown));
            RebuildShownGroups();
        }
    }

    public int SelectedCount
    {
        get => _selectedCount;
        private set
        {
            if (_selectedCount == value) return;
            this.RaiseAndSetIfChanged(ref _selectedCount, value);
            this.RaisePropertyChanged(nameof(HasSelection));
            this.RaisePropertyChanged(nameof(SelectedCountText));
        }
    }

    public bool HasSelection => _selectedCount > 0;

    /// <summary>
    /// "7 selected" for screen readers.
    /// </summary>
    public string SelectedCountText
    {
        // The count is formatted with the current culture and passed as the localized string's
        // format argument.
        get => GetString("AutomationListSelectedCount",
            _selectedCount.ToString(CultureInfo.CurrentCulture));
    }

    public bool AllShownSelected
    {
        get => _allShownSelected;
        private set
        {
            if (_allShownSelected == value) return;
            this.RaiseAndSetIfChanged(ref _allShownSelected, value);
            this.RaisePropertyChanged(nameof(SelectAllTip));
        }
    }

    /// <summary>
    /// Tooltip of the select-all toggle button: says outright whether the
    /// next press selects all or deselects all.
    /// </summary>
    public string SelectAllTip
    {
        get => GetString(_allShownSelected
            ? "GroupsDeselectAllToolTip"
            : "GroupsSelectAllToolTip");
    }

    /// <summary>
    /// True when groups exist but the current search text matches none of
    /// them: the only case the empty state explains, since "No groups yet"
    /// would be wrong when the file isn't empty at all.
    /// </summary>
    public bool HasNoMatches =>
        _allGroups.Count > 0 && !_allGroups.Any(MatchesSearch);

    /// <summary>
    /// Trimmed, matching how MatchesSearch compares.
    /// </summary>
    public string NoMatchesText
        => GetString("GroupsNoMatches", _searchText.Trim());

    public bool CanAdd
    {
        get => _canAdd;
        private set
        {
            if (_canAdd == value)
                return;

            this.RaiseAndSetIfChanged(ref _canAdd, value);
            this.RaisePropertyChanged(nameof(AddTip));
        }
    }

    public string AddTip =>
        GetString(_canAdd ? "GroupsAddToolTip" : "GroupsAddNeedsFixturesToolTip");

    public ReactiveCommand<Unit, Unit> NewCommand { get; }

    public ReactiveCommand<Unit, Unit> SelectAllCommand { get; }

    public ReactiveCommand<Unit, Unit> ClearSelectionCommand { get; }

    /// <summary>
    /// Whether the action bar's search row is unfolded; a non-empty search
    /// keeps it shown.
    /// </summary>
    public bool SearchShown
    {
        get => _searchShown || _searchText.Length > 0;
    }

    public ReactiveCommand<Unit, Unit> OpenSearchCommand { get; }

    public ReactiveCommand<Unit, Unit> CloseSearchCommand { get; }

    public ReactiveCommand<Unit, Unit> CloseSearchIfEmptyCommand { get; }

    public ReactiveCommand<Unit, Unit> ClearSearchCommand { get; }

    public ReactiveCommand<Unit, Unit> DeleteSelectedCommand { get; }

    public ReactiveCommand<GroupRangeRequest, Unit> RangeSelectCommand { get; }

    public ReactiveCommand<object, Unit> SelectOnlyCommand { get; }

    /// <summary>
    /// The group members editor, opened through <see cref="EditFixturesCommand"/>.
    /// </summary>
    public GroupMembersEditorViewModel Editor { get; }

    public ReactiveCommand<object, Unit> EditFixturesCommand { get; }

    /// <summary>
    /// Selects only <paramref name="group"/>, or clears the selection when it
    /// already is exactly that group.
    /// </summary>
    public void SelectOnly(IFixturesLogicalGroupViewModel group)
    {
        ArgumentNullException.ThrowIfNull(group);
        _rangeAnchorId = group.Id;
        // The anchor moves even when the call clears the selection. Example: group A with members
        // {1,2,3} is selected and the fixture selection is {1,2}, so the selection is cleared.
        // With selection {1,4}, only A is selected.
        _selectOnly(IsExactlyTheSelection(group, _presenter?.SelectedFixtureIds ?? Array.Empty<Guid>())
            ? Array.Empty<IFixturesLogicalGroupViewModel>()
            : new[] { group });
    }

    /// <summary>
    /// True when <paramref name="group"/> is selected and every selected
    /// fixture belongs to it.
    /// </summary>
    public static bool IsExactlyTheSelection(
        IFixturesLogicalGroupViewModel group, IReadOnlyCollection<Guid> selected)
    {
        ArgumentNullException.ThrowIfNull(group);
        // The group may have members that are not selected; the check only needs every selected
        // fixture to be a member.
        var members = group.Fixtures.ToHashSet();
        return group.IsSelected
            && selected.Count > 0
            && selected.All(members.Contains);
    }

    private void SetMembers(
        IFixturesLogicalGroupViewModel group,
        IReadOnlyList<Guid> members,
        bool include,
        IReadOnlyList<Guid> originalMemberOrder)
    {
        // Keeps the ids whose membership differs from the wanted state. Example: group {A,B},
        // members [A,C], include true gives [C]; include false gives [A].
        var memberSet = group.Fixtures.ToHashSet();
        var fixtureIds = members.Where(id => memberSet.Contains(id) == include).ToList();

        // A no-op edit (already all checked, or already unchecked) must
        // leave no undo entry.
        if (fixtureIds.Count == 0)
            return;

        new GroupFixturesBundle(group.Id, fixtureIds, include, originalMemberOrder)
            .SendAsUndoable(_undoable, _mutations);
    }

    /// <summary>
    /// Anchors a later shift-selected range at <paramref name="group"/>, the
    /// way a file manager's shift-click anchors at the last plain click.
    /// </summary>
    public void SetRangeStart(IFixturesLogicalGroupViewModel? group)
    {
        _rangeAnchorId = group?.Id;
    }

    /// <summary>
    /// Selects the shown groups between the range anchor and the request's
    /// group, optionally adding them to the current selection.
    /// </summary>
    public void SelectRange(GroupRangeRequest request)
    {
        // A null request or a non-group item is ignored.
        if (request?.Group is not IFixturesLogicalGroupViewModel group) return;

        var groupIndex = ShownGroups.IndexOf(group);
        if (groupIndex < 0) return;

        var anchorIndex = -1;
        for (var i = 0; i < ShownGroups.Count; i++)
        {
            if (ShownGroups[i].Id == _rangeAnchorId) { anchorIndex = i; break; }
        }
        // The anchor is unset or no longer shown, so the call falls back to selecting just this
        // group and re-anchors there.
        if (anchorIndex < 0)
        {
            _rangeAnchorId = group.Id;
            _selectOnly(new[] { group });
            return;
        }
        // Example: anchor index 4 and group index 1 give start 1 and count 4, so rows 1 to 4 are
        // selected.
        var start = Math.Min(anchorIndex, groupIndex);
        var count = Math.Abs(groupIndex - anchorIndex) + 1;
        var range = ShownGroups.Skip(start).Take(count).ToList();
        // Only the visible range is collected: groups narrowed out of view
        // are not quietly added to a range selection nobody can see.
        _selectOnly(request.AddToSelection
            ? _allGroups.Where(x => x.IsSelected).Union(range).ToList()
            : range);
    }

    /// <summary>
    /// Adds an unnamed pending row for the selected fixtures; nothing is
    /// mutated until naming ends.
    /// </summary>
    public Guid? BeginNewGroup()
    {
        var selectedFixtureIds = _presenter?.SelectedFixtureIds;
        // Both guards return null: no fixtures are selected, or another pending row is still being
        // named.
        if (selectedFixtureIds is not { Count: > 0 })
            return null;

        if (_pending != null)
            return null;

        // The record takes a copy of the selected fixture ids at this moment; later selection
        // changes do not alter it.
        var record = new FixtureGroupRecord
        {
            Id = Guid.NewGuid(),
            Name = ReserveDefaultName(),
            FixtureIds = [.. selectedFixtureIds]
        };

        // The rename and cancel events only record their outcome on the pending object;
        // CompletePending reads it once naming ends.
        var pending = new PendingGroup(new FixturesLogicalGroupViewModel(record), record);
        pending.Model.OnRenameCommitted += (_, name) => pending.Name = name;
        pending.Model.OnNamingCancelled += _ => pending.Cancelled = true;
        // Completes the pending group once naming ends, committed or cancelled.
        pending.NamingSubscription = pending.Model.WhenAnyValue(x => x.IsNaming)
            .Skip(1)
            .Where(naming => !naming)
            .Take(1)
            .Subscribe(_ => CompletePending(pending));
        // Clearing the search rebuilds the shown list only; the pending row is added to ListItems
        // afterwards, after all shown groups.
        _pending = pending;
        SearchText = string.Empty;
        ListItems.Add(pending.Model);
        // Set after the IsNaming subscription exists, so Skip(1) drops the initial value and the
        // first later false completes the row.
        pending.Model.IsNaming = true;
        return record.Id;
    }

    private void CompletePending(PendingGroup pending)
    {
        // A completion for a pending row that is no longer current is ignored.
        if (!ReferenceEquals(_pending, pending))
            return;

        // The row is removed whether naming was committed or cancelled. A committed group reaches
        // the list only through _allGroups.
        RemovePending();

        if (pending.Cancelled)
            return;

        // A blank or whitespace-only name falls back to the reserved default. Example: "  Stage
        // left " becomes "Stage left".
        var name = string.IsNullOrWhiteSpace(pending.Name) ? pending.Record.Name : pending.Name!.Trim();

        new MakeGroupBundle(pending.Record with { Name = name })
            .SendAsUndoable(_undoable, _mutations);
    }

    private void RemovePending()
    {
        if (_pending == null)
            return;

        // _pending is cleared first, so any CompletePending reached during this teardown fails the
        // reference check and returns.
        var pending = _pending;
        _pending = null;
        ListItems.Remove(pending.Model);
        pending.NamingSubscription?.Dispose();
        pending.Model.Dispose();
    }

    /// <summary>
    /// Discards any pending unnamed-group row and resets the panel's
    /// transient state.
    /// </summary>
    public void StartFresh()
    {
        // Discards an unsaved row without creating a group, then closes the editor and clears the
        // anchor and search.
        RemovePending();
        Editor.Close();
        _rangeAnchorId = null;
        SearchText = string.Empty;
        SetSearchShown(false);
    }

    public void Dispose()
    {
        // Before this panel's own subscriptions are torn down below, so a
        // still-naming pending row's finish subscription can't outlive it
        // firing into a panel that's already gone.
        RemovePending();

        foreach (var subscription in _groupSubscriptions.Values)
            subscription.Dispose();
        _groupSubscriptions.Clear();
        _subscriptions.Dispose();
    }

    /// <summary>
    /// Relies on AllShownSelected, which RaiseSelectionStateChanged keeps current.
    /// </summary>
    private void ToggleSelectAllShown()
    {
        // A second press on a list that's already entirely selected clears
        // the selection instead.
        _selectOnly(AllShownSelected
            ? Array.Empty<IFixturesLogicalGroupViewModel>()
            : ShownGroups.ToList());
    }

    private void SetSearchShown(bool value)
    {
        if (_searchShown == value)
            return;

        _searchShown = value;
        this.RaisePropertyChanged(nameof(SearchShown));
    }

    /// <summary>
    /// Unlike the toggle, this always selects every shown group.
    /// </summary>
    public void SelectAllShown() => _selectOnly(ShownGroups.ToList());

    public void ClearSelection() => _selectOnly(Array.Empty<IFixturesLogicalGroupViewModel>());

    public void DeleteSelectedGroups()
        => DeleteSelectedGroupsCore();

    private void DeleteSelectedGroupsCore()
    {
        // Collects from all groups, but since selected groups always pass the filter, these are
        // also the shown selected ones.
        var selected = _allGroups.Where(group => group.IsSelected).ToList();
        if (selected.Count > 0)
            _deleteGroups(selected);
    }

    /// <summary>
    /// Selected groups stay shown whatever the search text, so selecting a row never hides it.
    /// </summary>
    private bool MatchesCurrentFilter(IFixturesLogicalGroupViewModel group)
        => MatchesSearch(group) || MatchesSelectionFilter(group);

    private bool MatchesSearch(IFixturesLogicalGroupViewModel group)
    {
        // Whitespace-only search matches every group; names are compared case-insensitively in the
        // current culture.
        var trimmedSearch = _searchText.Trim();
        return trimmedSearch.Length == 0
            || group.Name.Contains(trimmedSearch, StringComparison.CurrentCultureIgnoreCase);
    }

    private static bool MatchesSelectionFilter(IFixturesLogicalGroupViewModel group)
        => group.IsSelected;

    private void OnGroupsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        => OnGroupsChanged();

    private void OnGroupsChanged()
    {
        // Closes the editor when the group it is editing has left the collection.
        if (Editor.Group is { } openGroup && !_allGroups.Contains(openGroup))
            Editor.Close();

        // ToList snapshots the stale keys, so entries can be removed from the dictionary during
        // the loop.
        foreach (var group in _groupSubscriptions.Keys.Where(group => !_allGroups.Contains(group)).ToList())
        {
            _groupSubscriptions.Remove(group, out var subscription);
            subscription?.Dispose();
        }

        foreach (var group in _allGroups)
        {
            if (!_groupSubscriptions.ContainsKey(group))
                _groupSubscriptions[group] = SubscribeGroup(group);
        }

        RebuildShownGroups();
    }

    /// <summary>
    /// Keeps the group's tooltip current and refreshes the list when its
    /// selection changes.
    /// </summary>
    private IDisposable SubscribeGroup(IFixturesLogicalGroupViewModel group)
    {
        // WhenAnyValue emits current values on subscribe, so each group gets its tooltip straight
        // away. IsSelected skips that first value. During a search, a selection change can change
        // which rows pass the filter, so the list is rebuilt; otherwise every group is already
        // shown and only the counts need updating.
        return new CompositeDisposable(
            group.WhenAnyValue(x => x.Name, x => x.Fixtures, x => x.MidiAssignment)
                .Subscribe(_ => group.TooltipText = BuildTooltipText(group)),
            group.WhenAnyValue(x => x.IsSelected)
                .Skip(1)
                .Subscribe(_ =>
                {
                    if (_searchText.Trim().Length > 0)
                        RebuildShownGroups();
                    else
                        RaiseSelectionStateChanged();
                }));
    }

    /// <summary>
    /// The row's hover card: name, fixture count and MIDI assignment.
    /// </summary>
    private string BuildTooltipText(IFixturesLogicalGroupViewModel group)
    {
        // Count() enumerates Fixtures each time the tooltip is rebuilt.
        var count = group.Fixtures.Count();
        if (count == 0)
            return GetString("GroupsEmptyTooltip", group.Name);

        // Example: 3 fixtures use the plural key formatted with "3", giving "Name · summary", then
        // " · MIDI x" when an assignment is set.
        var countKey = count == 1 ? "GroupsFixtureCountOne" : "GroupsFixtureCountMany";
        var summary = GetString(countKey, count.ToString(CultureInfo.CurrentCulture));
        var header = $"{group.Name} · {summary}";
        return group.MidiAssignment.Length > 0
            ? $"{header} · MIDI {group.MidiAssignment}"
            : header;
    }

    private void OnLanguageChanged()
    {
        // Model-built per-row text (TooltipText) holds whatever it was
        // built with, so every row's is rebuilt here before the bound
        // notifications go out.
        foreach (var group in _allGroups)
            group.TooltipText = BuildTooltipText(group);
        this.RaisePropertyChanged(nameof(SelectedCountText));
        this.RaisePropertyChanged(nameof(SelectAllTip));
        this.RaisePropertyChanged(nameof(AddTip));
        this.RaisePropertyChanged(nameof(NoMatchesText));
    }

    /// <summary>
    /// Edits ShownGroups and ListItems in place rather than clearing and refilling them, so
    /// unchanged rows keep their items in the bound list.
    /// </summary>
    private void RebuildShownGroups()
    {
        var filtered = _allGroups.Where(MatchesCurrentFilter).ToList();
        var filteredSet = filtered.ToHashSet<IFixturesLogicalGroupViewModel>();

        // Removes back to front so the remaining indices stay valid; each removal is mirrored at i
        // + 1 in ListItems.
        for (var i = ShownGroups.Count - 1; i >= 0; i--)
        {
            if (!filteredSet.Contains(ShownGroups[i]))
            {
                ShownGroups.RemoveAt(i);
                ListItems.RemoveAt(i + 1); // +1: the pinned toolbar item holds index 0
            }
        }

        // Afterwards ShownGroups[i] equals filtered[i]. Example: shown [A,C] and filtered [A,B,C]
        // insert B at 1, and C is then already at 2.
        for (var i = 0; i < filtered.Count; i++)
        {
            var currentIndex = ShownGroups.IndexOf(filtered[i]);
            if (currentIndex < 0)
            {
                ShownGroups.Insert(i, filtered[i]);
                ListItems.Insert(i + 1, filtered[i]);
            }
            else if (currentIndex != i)
            {
                ShownGroups.Move(currentIndex, i);
                // Shifted by one for the toolbar; a pending row at the end is never touched.
                ListItems.Move(currentIndex + 1, i + 1);
            }
        }

        this.RaisePropertyChanged(nameof(HasNoMatches));
        this.RaisePropertyChanged(nameof(NoMatchesText));
        RaiseSelectionStateChanged();
    }

    private void RaiseSelectionStateChanged()
    {
        // SelectedCount counts all groups. AllShownSelected is false for an empty shown list, so
        // the toggle then selects rather than clears.
        SelectedCount = _allGroups.Count(MatchesSelectionFilter);
        AllShownSelected = ShownGroups.Count > 0
            && ShownGroups.All(MatchesSelectionFilter);
    }

    /// <summary>
    /// A null presenter makes the lifted comparison null &gt; 0, which is false.
    /// </summary>
    private void RefreshCanAdd() => CanAdd = _presenter?.SelectedFixtureIds.Count > 0;

    /// <summary>
    /// Reads names from the fixture store rather than _allGroups, and compares them
    /// case-insensitively.
    /// </summary>
    private string ReserveDefaultName()
    {
        var existingGroups = _fixtureStore.GetAllGroups();
        var existingNames = existingGroups.Select(g => g.Name).ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        var prefix = GetString("Group");
        // Trying count + 1 candidates guarantees a free one, since at most count names can clash.
        // Example: with "Group 1" and "group 2" existing, the result is "Group 3".
        return Enumerable.Range(1, existingGroups.Count + 1)
            .Select(n => $"{prefix} {n.ToString(CultureInfo.CurrentCulture)}")
            .First(candidate => !existingNames.Contains(candidate));
    }

    private string GetString(string key) => _localization.FindLocalizedStringOrReturnTheKey(key);

    /// <summary>
    /// The localized text is the format string, filled in with the current culture.
    /// </summary>
    private string GetString(string key, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, GetString(key), args);

    /// <summary>
    /// Holds the unsaved row's view model and record, the name and cancel flag captured from naming
    /// events, and the subscription that completes it.
    /// </summary>
    private sealed class PendingGroup
    {
        public PendingGroup(FixturesLogicalGroupViewModel model, FixtureGroupRecord record)
        {
            Model = model;
            Record = record;
        }

        public FixturesLogicalGroupViewModel Model { get; }
        public FixtureGroupRecord Record { get; }
        /// <summary>
        /// Stays null unless a rename is committed; CompletePending then uses the record's default
        /// name.
        /// </summary>
        public string? Name { get; set; }
        public bool Cancelled { get; set; }
        public IDisposable? NamingSubscription { get; set; }
    }
}
