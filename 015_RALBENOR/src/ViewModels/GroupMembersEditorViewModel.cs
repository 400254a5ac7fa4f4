using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Globalization;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Services;
using RALBENOR.Services;
using RALBENOR.ViewModels.Show;
using ReactiveUI;

namespace RALBENOR.ViewModels;

/// <summary>
/// "Group members" panel — one row per fixture. The <see cref="MemberRows"/> are the group's members,
/// the <see cref="StageRows"/> are the fixtures currently selected on the stage that are not members
/// and can be added. The checkbox in each row toggles membership; toggling one patches the logical
/// group without closing the panel (rows stay put; the member count refreshes).
/// </summary>
public sealed class GroupMembersEditorViewModel : ReactiveObject, IDisposable
{
    private readonly IFixtureStore _fixtures;
    private readonly IFixturePresenterCache? _presenters;
    private readonly IFixtureLayoutService? _mainLayout;
    private readonly ILocalizationViewModel _localization;
    private readonly Action<IFixturesLogicalGroupViewModel, IReadOnlyList<Guid>, bool, IReadOnlyList<Guid>> _edit;
    private readonly SerialDisposable _groupSubscription = new();
    private readonly CompositeDisposable _disposables = new();

    private IFixturesLogicalGroupViewModel? _group;
    private bool _isOpen;
    private string _searchText = string.Empty;
    private readonly HashSet<Guid> _highlighted = [];
    private Guid? _spotlitId;
    private bool _isMembersExpanded = true;
    private bool _isStageExpanded = true;
    // The display order of the two sections, kept across refreshes so a row never hops around:
    // members in the order they were first listed, stage fixtures by universe and start channel.
    private readonly List<Guid> _memberOrder = [];   // fixture ids of the first section
    private readonly List<Guid> _stageOrder = [];    // fixture ids of the second section
    private readonly Dictionary<Guid, GroupMemberRow> _rows = [];   // id → row, reused across refreshes
    private readonly ObservableCollection<GroupMemberRow> _memberRows = [];
    private readonly ObservableCollection<GroupMemberRow> _stageRows = [];
    private readonly ReactiveCommand<GroupMemberRow, Unit> _toggleCommand;
    private readonly ReactiveCommand<Unit, Unit> _addAllCommand;
    private readonly ReactiveCommand<Unit, Unit> _toggleMembersCommand;
    private readonly ReactiveCommand<Unit, Unit> _toggleStageCommand;
    private readonly ReactiveCommand<Unit, Unit> _closeCommand;
    private readonly ReactiveCommand<object, Unit> _spotlightCommand;

    /// <param name="fixtures">For readable fixture records (name / universe / start channel).</param>
    /// <param name="presenters">For the stage selection, the member highlight and the spotlight;
    /// null → no stage rows, so the manager stays usable without one.</param>
    /// <param name="mainLayout">Optional — provides the "hidden on Main" note for members.</param>
    /// <param name="localization">For the user-facing strings.</param>
    /// <param name="edit">Receives (the group VM, the fixtures toggled, the toggle flag, the current
    /// order of both sections) and patches the group.</param>
    public GroupMembersEditorViewModel(
        IFixtureStore fixtures,
        IFixturePresenterCache? presenters,
        IFixtureLayoutService? mainLayout,
        ILocalizationViewModel localization,
        Action<IFixturesLogicalGroupViewModel, IReadOnlyList<Guid>, bool, IReadOnlyList<Guid>> edit)
    {
        _fixtures = fixtures ?? throw new ArgumentNullException(nameof(fixtures));
        _presenters = presenters;
        _mainLayout = mainLayout;
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
        _edit = edit ?? throw new ArgumentNullException(nameof(edit));

        _toggleCommand = ReactiveCommand.Create<GroupMemberRow>(ToggleRow);
        _spotlightCommand = ReactiveCommand.Create<object>(o =>
        {
            // A row button passes its row; any other parameter clears the spotlight.
            GroupMemberRow? row = o as GroupMemberRow;
            // Any parameter that is not a row becomes null, which clears the spotlight.
            SetSpotlight(row?.FixtureId);
        });
        _disposables.Add(SpotlightCommand);
        _toggleMembersCommand = ReactiveCommand.Create(() => { IsMembersExpanded = !IsMembersExpanded; });
        _toggleStageCommand = ReactiveCommand.Create(() => { IsStageExpanded = !IsStageExpanded; });
        _disposables.Add(ToggleMembersCommand);
        _disposables.Add(ToggleStageCommand);
        _closeCommand = ReactiveCommand.Create(Close);
        _disposables.Add(CloseCommand);
        // The command is enabled only while the second section has rows. Refresh raises
        // HasStageRows so that this state updates.
        _addAllCommand = ReactiveCommand.Create(AddAll, this.WhenAnyValue(x => x.HasStageRows));
        _disposables.Add(ToggleCommand);
        _disposables.Add(AddAllCommand);
        _disposables.Add(_groupSubscription);

        if (presenters != null)
        {
            // Selection events are marshalled to the UI thread because Refresh rewrites
            // collections that are bound to the view.
            _disposables.Add(Observable
                .FromEvent<Action<FixtureSelectionChangedEventArgs>, FixtureSelectionChangedEventArgs>(
                    h => presenters.SelectionChanged += h, h => presenters.SelectionChanged -= h)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ => Refresh()));
        }
    }

    /// <summary>The group being edited (dialog title); null while the panel is closed.</summary>
    public IFixturesLogicalGroupViewModel? Group { get => _group; private set => this.RaiseAndSetIfChanged(ref _group, value); }

    /// <summary>Whether the floating panel is open. Closing (false) also drops the group-member
    /// highlight and the spotlight.</summary>
    public bool IsOpen
    {
        get => _isOpen;
        set
        {
            // Bail out on an unchanged value so that Close, which writes _isOpen directly, never
            // re-enters this setter and a repeated false does not run Close twice.
            if (_isOpen == value) return;
            this.RaiseAndSetIfChanged(ref _isOpen, value);
            // Only the closing direction has work to do. Opening goes through Open, which sets the
            // group first and then sets IsOpen to true.
            if (!value) Close();
        }
    }

    /// <summary>Find-a-fixture filter (case-insensitive substring on the name) applied to BOTH lists.</summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            string text = value ?? string.Empty;
            if (text == _searchText) return;
            this.RaiseAndSetIfChanged(ref _searchText, text);
            Refresh();
        }
    }

    /// <summary>The rows drawn in the FIRST section — the group's members.</summary>
    public ObservableCollection<GroupMemberRow> MemberRows => _memberRows;

    /// <summary>The rows drawn in the SECOND section — the fixtures currently selected on the stage
    /// that are NOT in the group.</summary>
    public ObservableCollection<GroupMemberRow> StageRows => _stageRows;

    /// <summary>The first section has rows.</summary>
    public bool HasMemberRows => MemberRows.Count > 0;

    /// <summary>The second section has rows.</summary>
    public bool HasStageRows => StageRows.Count > 0;

    /// <summary>No member AND no stage rows.</summary>
    public bool IsEmpty => MemberRows.Count == 0 && StageRows.Count == 0;

    /// <summary>The FIRST section's header — the group NAME + the member count, uppercased.</summary>
    public string MembersLabel => Group == null
        ? string.Empty
        : LocalizeFormat("GroupMembersInGroup", Group.Name, MemberCount.ToString(CultureInfo.CurrentCulture)).ToUpper(CultureInfo.CurrentCulture);

    /// <summary>The search box placeholder.</summary>
    public string SearchHint => Localize("GroupMembersSearch");

    /// <summary>Empty state (both sections empty).</summary>
    public string EmptyText => Localize("GroupMembersEmpty");

    /// <summary>Tooltip on the "hidden on Main" note.</summary>
    public string HiddenOnMainTip => Localize("GroupMembersHiddenOnMainTip");

    /// <summary>The SECOND section's header — uppercased "ON STAGE".</summary>
    public string StageLabel => Localize("GroupMembersOnStage").ToUpper(CultureInfo.CurrentCulture);

    /// <summary>Something to add — the second section has unchecked rows — so its "add all" bar is shown.</summary>
    public bool CanAddAll => StageRows.Any(static row => !row.IsMember);

    /// <summary>"Add <first name> to <group>" / "Add both to …" / "Add N fixtures to …" — what the
    /// button does: adds EVERY unchecked second-section row at once.</summary>
    public string AddAllText
    {
        get
        {
            // Unchecked (non-member) second-section rows — exactly what the button adds.
            List<GroupMemberRow> adding = StageRows.Where(static row => !row.IsMember)
                .ToList();
            if (Group == null || adding.Count == 0) return string.Empty;
            // The text depends on how many rows are added. With 1 the fixture is named, with 2 the
            // "both" text is used, and with 5 the count 5 is formatted into the "many" text.
            return adding.Count switch
            {
                1 => LocalizeFormat("GroupMembersAddOne", adding[0].Name, Group.Name),
                2 => LocalizeFormat("GroupMembersAddBoth", Group.Name),
                _ => LocalizeFormat("GroupMembersAddMany", adding.Count.ToString(CultureInfo.CurrentCulture), Group.Name),
            };
        }
    }

    /// <summary>Toggle ONE row's membership (its checkbox). Fires the edit callback, keeps the panel open.</summary>
    public ReactiveCommand<GroupMemberRow, Unit> ToggleCommand => _toggleCommand;

    /// <summary>Adds every unchecked second-section row to the group in one edit.</summary>
    public ReactiveCommand<Unit, Unit> AddAllCommand => _addAllCommand;

    /// <summary>MEMBERS section expanded? Default true.</summary>
    public bool IsMembersExpanded
    {
        get => _isMembersExpanded;
        set
        {
            // The chevron is derived from the flag, so its change is raised separately.
            this.RaiseAndSetIfChanged(ref _isMembersExpanded, value);
            this.RaisePropertyChanged(nameof(MembersChevron));
        }
    }

    /// <summary>ON STAGE section expanded? Default true.</summary>
    public bool IsStageExpanded
    {
        get => _isStageExpanded;
        set
        {
            this.RaiseAndSetIfChanged(ref _isStageExpanded, value);
            this.RaisePropertyChanged(nameof(StageChevron));
        }
    }

    /// <summary>The collapse-chevron icon for the header buttons — `chevron-right` collapsed,
    /// `chevron-down` expanded.</summary>
    public string MembersChevron => _isMembersExpanded ? "fa-solid fa-chevron-down" : "fa-solid fa-chevron-right";

    /// <inheritdoc cref="MembersChevron"/>
    public string StageChevron => _isStageExpanded ? "fa-solid fa-chevron-down" : "fa-solid fa-chevron-right";

    /// <summary>Header button: expand/collapse the MEMBERS section.</summary>
    public ReactiveCommand<Unit, Unit> ToggleMembersCommand => _toggleMembersCommand;

    /// <summary>Header button: expand/collapse the ON STAGE section.</summary>
    public ReactiveCommand<Unit, Unit> ToggleStageCommand => _toggleStageCommand;

    /// <summary>"Close" — the manager is floating (not blocking), so this just closes the panel.</summary>
    public ReactiveCommand<Unit, Unit> CloseCommand => _closeCommand;

    /// <summary>The row's spotlight button: spotlights the row's fixture on the stage; a parameter
    /// that is not a row clears the spotlight.</summary>
    public ReactiveCommand<object, Unit> SpotlightCommand => _spotlightCommand;

    /// <summary>Member count of the edited group — the ", N" of the section header.</summary>
    private int MemberCount
    {
        get
        {
            IFixturesLogicalGroupViewModel? group = Group;
            if (group == null) return 0;
            // The count is taken from the group's Fixtures each time it is read. The header is
            // re-raised by Refresh whenever the members change.
            return group.Fixtures.Count();
        }
    }

    /// <summary>Show the panel for a group — its rows refresh on every presenter selection change and
    /// every change of the group's members or name, and the members are highlighted on the stage.</summary>
    public void Open(IFixturesLogicalGroupViewModel group)
    {
        ArgumentNullException.ThrowIfNull(group);

        Group = group;
        IsMembersExpanded = true;
        IsStageExpanded = true;
        _memberOrder.Clear();
        _stageOrder.Clear();
        // Rows are keyed by fixture id only, so they are dropped whenever the group changes.
        _rows.Clear();           // the previous group's rows are stale
        // The field is written directly instead of through SearchText so that no Refresh runs for
        // the old state. The subscription below triggers the first Refresh.
        _searchText = string.Empty;
        this.RaisePropertyChanged(nameof(SearchText));
        this.RaisePropertyChanged(nameof(SearchHint));
        this.RaisePropertyChanged(nameof(EmptyText));
        this.RaisePropertyChanged(nameof(HiddenOnMainTip));
        this.RaisePropertyChanged(nameof(StageLabel));
        // Assigning to the SerialDisposable disposes the previous group's subscription.
        // WhenAnyValue emits the current Fixtures and Name at once, so this also performs the
        // initial Refresh for the new group.
        _groupSubscription.Disposable = new CompositeDisposable(
            group.WhenAnyValue(x => x.Fixtures, x => x.Name).Subscribe(_ => Refresh()));
        // Set last, after the rows are built, so that anything reacting to the panel opening sees
        // the new group's rows.
        IsOpen = true;
    }

    /// <summary>Drop the group, the spotlight and the rows and stop listening to the group.</summary>
    public void Close()
    {
        _groupSubscription.Disposable = null;
        SetSpotlight(null);
        Group = null;
        _memberOrder.Clear();
        _stageOrder.Clear();
        _rows.Clear();
        // The field is written directly to avoid the IsOpen setter calling Close again. The
        // notification is raised only when the value really changed.
        if (_isOpen)
        {
            _isOpen = false;
            this.RaisePropertyChanged(nameof(IsOpen));
        }
        // With Group now null, Refresh empties both sections and clears every member highlight on
        // the stage.
        Refresh();
    }

    public void Dispose()
    {
        SetSpotlight(null);
        SetHighlighted([]);
        _disposables.Dispose();
    }

    private void SetHighlighted(IReadOnlyCollection<Guid> ids)
    {
        if (_presenters == null) return;
        // The list is copied with ToList because _highlighted is modified inside the loop.
        foreach (Guid id in _highlighted.Where(id => !ids.Contains(id)).ToList())
        {
            if (_presenters.Presenters.TryGetValue(id, out FixturePresenter? presenter)) presenter.IsGroupMember = false;
            _highlighted.Remove(id);
        }

        foreach (Guid id in ids)
        {
            // Add returns false for an id that is already highlighted, so such a presenter is
            // skipped. An id with no presenter is still recorded, and a later call can clear it.
            if (!_highlighted.Add(id) || !_presenters.Presenters.TryGetValue(id, out FixturePresenter? presenter)) continue;

            presenter.IsGroupMember = true;
        }
    }

    private void SetSpotlight(Guid? id)
    {
        // Without presenters, nothing can be spotlit. Spotlighting the same id again is a no-op.
        if (_presenters == null || id == _spotlitId) return;

        if (_spotlitId is Guid previous && _presenters.Presenters.TryGetValue(previous, out FixturePresenter? previousPresenter)) previousPresenter.IsSpotlit = false;

        _spotlitId = id;
        if (id is Guid current && _presenters.Presenters.TryGetValue(current, out FixturePresenter? currentPresenter)) currentPresenter.IsSpotlit = true;
    }

    private void ToggleRow(GroupMemberRow? row)
    {
        IFixturesLogicalGroupViewModel? group = Group;

        if (group == null || row == null) return;

        // The row's current IsMember flag is passed as the toggle flag, together with the order of
        // both sections, so that the callback can patch the group in the displayed order.
        _edit(group, [row.FixtureId], row.IsMember, CurrentOrder());
    }

    private void AddAll()
    {
        IFixturesLogicalGroupViewModel? group = Group;

        if (group == null) return;

        // The stage-side fixtures not already in the group → one batch.
        List<Guid> adding = StageRows.Where(static row => !row.IsMember)
            .Select(static row => row.FixtureId)
            .ToList();
        if (adding.Count == 0) return;

        // The stage rows move to the first section, in their existing order, right after the members.
        List<Guid> moved = StageRows.Select(static row => row.FixtureId)
            .ToList();
        // The stage rows are moved into the member order before the edit. The Refresh that follows
        // the group change then finds them already placed after the existing members instead of
        // re-sorting them.
        _stageOrder.RemoveAll(moved.Contains);
        _memberOrder.AddRange(moved);

        // The flag is false, the same as an unchecked row's toggle. The whole batch of added ids
        // goes in a single edit.
        _edit(group, adding, false, CurrentOrder());
    }

    // The current order of both sections: members first, then the stage-side fixtures.
    private IReadOnlyList<Guid> CurrentOrder() => [.. _memberOrder, .. _stageOrder];

    /// <summary>Rebuilds both sections against what the group holds now and what is selected on the
    /// stage: new members are appended to the member order, the stage order follows the selection
    /// (sorted by universe and start channel), existing rows are reused, and the search filter is
    /// applied to both lists.</summary>
    private void Refresh()
    {
        MemberRows.Clear();
        StageRows.Clear();

        IFixturesLogicalGroupViewModel? group = Group;
        if (group != null)
        {
            var fixtures = _fixtures.Current.Fixtures;
            HashSet<Guid> members = group.Fixtures.ToHashSet();

            foreach (Guid id in group.Fixtures)
            {
                // A fixture goes to the end of the member order only when it has no row yet. A
                // fixture that already has a row keeps its current place, and AddAll moves stage
                // rows before it edits. Ids missing from the fixture store get neither an order
                // slot nor a row.
                if (!_rows.ContainsKey(id) && fixtures.ContainsKey(id))
                {
                    _memberOrder.Add(id);
                }

                if (fixtures.TryGetValue(id, out var record))
                {
                    // TryAdd keeps an existing row instance, so a row reused across refreshes
                    // keeps its identity for the bound views.
                    _rows.TryAdd(id, new GroupMemberRow(record.Id, record.Name, ChannelLabel(record)));
                }
            }

            // When there is no presenter cache, the selection is empty and the second section
            // never gets rows.
            HashSet<Guid> selected = (((ISelectionView?)_presenters)?.SelectedFixtureIds ?? Array.Empty<Guid>()).ToHashSet();

            // Stage rows whose fixture is no longer selected drop out (their row too, unless it is a member row).
            _stageOrder.RemoveAll(id =>
            {
                if (selected.Contains(id)) return false;
                if (members.Contains(id) && !_memberOrder.Contains(id)) _memberOrder.Add(id);
                if (!_memberOrder.Contains(id)) _rows.Remove(id);
                return true;
            });

            // Only selected fixtures without a row become new stage rows, so a member never shows
            // up a second time in the second section.
            foreach (var record in selected
                .Where(id => !_rows.ContainsKey(id) && fixtures.ContainsKey(id))
                .Select(id => fixtures[id])
                .OrderBy(static record => record.Universe)
                .ThenBy(static record => record.StartChannel)
                .ToList())
            {
                _stageOrder.Add(record.Id);
                _rows[record.Id] = new GroupMemberRow(record.Id, record.Name, ChannelLabel(record));
            }

            // The whole stage order is re-sorted by universe and then start channel. For example,
            // U1:200 comes before U2:1, and U2:1 comes before U2:17.
            _stageOrder.Sort((left, right) =>
            {
                var leftRecord = fixtures[left];
                var rightRecord = fixtures[right];
                int byUniverse = leftRecord.Universe.CompareTo(rightRecord.Universe);
                return byUniverse == 0 ? leftRecord.StartChannel.CompareTo(rightRecord.StartChannel) : byUniverse;
            });

            string hiddenNote = Localize("GroupMembersHiddenOnMain");
            // Membership and the "hidden on Main" note are recomputed on every row, including rows
            // the search filter hides. The same row object can switch between checked and
            // unchecked without being rebuilt.
            foreach (GroupMemberRow row in _rows.Values)
            {
                row.IsMember = members.Contains(row.FixtureId);
                row.HiddenNote = (_mainLayout?.IsHidden(row.FixtureId) ?? false) ? hiddenNote : null;
            }

            // The search filter only decides what is displayed. The stored orders are left
            // untouched, so clearing the search brings rows back in their old places.
            foreach (Guid id in _memberOrder)
            {
                if (fixtures.TryGetValue(id, out var record) && MatchesSearch(record))
                {
                    MemberRows.Add(_rows[id]);
                }
            }

            foreach (Guid id in _stageOrder)
            {
                if (fixtures.TryGetValue(id, out var record) && MatchesSearch(record))
                {
                    StageRows.Add(_rows[id]);
                }
            }

            // Every member is highlighted, including members hidden by the search.
            SetHighlighted(members);
        }
        else
        {
            SetHighlighted([]);
        }

        this.RaisePropertyChanged(nameof(HasMemberRows));
        this.RaisePropertyChanged(nameof(HasStageRows));
        this.RaisePropertyChanged(nameof(IsEmpty));
        this.RaisePropertyChanged(nameof(MembersLabel));
        this.RaisePropertyChanged(nameof(CanAddAll));
        this.RaisePropertyChanged(nameof(AddAllText));
    }

    /// <summary>
    /// A search made only of whitespace matches every fixture. Otherwise the trimmed text is
    /// compared as a case-insensitive substring in the current culture.
    /// </summary>
    private bool MatchesSearch(FixtureRecord record) =>
        _searchText.Trim().Length == 0 || record.Name.Contains(_searchText.Trim(), StringComparison.CurrentCultureIgnoreCase);

    /// <summary>
    /// For example, universe 2 with start channel 17 gives "U2:17".
    /// </summary>
    private static string ChannelLabel(FixtureRecord record) => $"U{record.Universe}:{record.StartChannel}";

    private string Localize(string key) => _localization.FindLocalizedStringOrReturnTheKey(key);

    /// <summary>
    /// The localized text serves as the format string. Its placeholders must match the arguments
    /// passed for each key.
    /// </summary>
    private string LocalizeFormat(string key, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, Localize(key), args);
}
