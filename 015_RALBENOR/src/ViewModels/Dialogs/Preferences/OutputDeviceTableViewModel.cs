/*
 * Shows the configured outputs as a searchable, sortable table and animates the rescan button from
 * an external scanning signal. Each change to the search text, sort or source collection rebuilds
 * the rows: they are filtered, sorted by one comparer, then split into device rows and built-in
 * rows. When scanning starts, the outputs, their row order and the connected set are recorded.
 * Each source change during the scan updates the discovered set and schedules LEDs. After the
 * signal turns false and a short delay, FinishScan compares against the recorded outputs and puts
 * the result on the button. All delays and steps are read from and scheduled on the injected
 * scheduler.
 */
using DynamicData.Binding;
using RALBENOR.Data;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace RALBENOR.ViewModels.Dialogs.Preferences;

/// <summary>
/// Backs the outputs table - a search filter, sortable columns, a foldable "Built-in" group and
/// the rescan button. While a scan runs, the rows keep the order they had when it started, an LED
/// lights for each newly connected device (up to three), and once it ends the button reports how
/// many new devices were found and their rows are highlighted for a while.
/// </summary>
public sealed partial class OutputDeviceTableViewModel : ReactiveObject, IDisposable
{
    // How long after the scan stops the table waits before picking out the devices it found.
    private static readonly TimeSpan ScanBaselineDelay = TimeSpan.FromMilliseconds(250);

    // How long the finished scan's result stays on the rescan button.
    private static readonly TimeSpan RescanCounterReleaseDelay = TimeSpan.FromSeconds(2);

    // How long the newly found rows keep their highlight after the scan.
    private static readonly TimeSpan NewDeviceHueReleaseDelay = TimeSpan.FromMilliseconds(1200);

    // The expansion state of the "Built-in" group, shared across instances so it survives
    // leaving and re-entering the page.
    private static bool initialBuiltInExpanded = true;

    // Each LED lights at its own step into the scan, repeating every NewDeviceCycle until it is lit.
    private const int LedCount = 3;
    /// <summary>
    /// The period added to an LED's step until the step is no longer behind the scan's elapsed
    /// time.
    /// </summary>
    private static readonly TimeSpan NewDeviceCycle = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan FirstNewDeviceDelay = TimeSpan.FromMilliseconds(150);
    /// <summary>
    /// Entry i is LED i's first step; minus FirstNewDeviceDelay they fall at 0.85 s, 2.85 s and
    /// 4.85 s after the scan starts.
    /// </summary>
    private static readonly TimeSpan[] StepOptions =
    [
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(3),
        TimeSpan.FromSeconds(5),
    ];

    // the rescan button's icon while it is idle or scanning
    private const string IdleRescanIcon = "fa-solid fa-arrow-rotate-right";

    /// <summary>
    /// Only read here: every refresh, scan snapshot and discovery pass queries it afresh.
    /// </summary>
    private readonly ReadOnlyObservableCollection<OutputConfig> deviceOutputs;

    /// <summary>
    /// Looks up texts by key; the "Found" and "NoMatch" texts are used as string.Format patterns
    /// with one argument.
    /// </summary>
    private readonly Func<string, string> localize;

    /// <summary>
    /// Holds the constructor's subscriptions and the disposer of the pending deadlines; Dispose
    /// releases all of them.
    /// </summary>
    private readonly CompositeDisposable disposables = [];

    /// <summary>
    /// Both the clock (Now) and the timers come from here, so elapsed time and scheduled steps
    /// agree.
    /// </summary>
    private readonly IScheduler scheduler;
    /// <summary>
    /// Keys of every output, built-in and disconnected included, at the scan's start; FinishScan
    /// counts any key outside it as new.
    /// </summary>
    private HashSet<string> knownKeys = [];
    /// <summary>
    /// Keys whose device rows are built highlighted; the set is replaced rather than mutated.
    /// </summary>
    private HashSet<string> newDeviceKeys = [];

    // connected device outputs at the scan's start, those that dropped out while it ran, and
    // those that (re)connected while it ran - only the last count as discovered
    private readonly HashSet<string> scanDiscoveredKeys = [];
    /// <summary>
    /// A key once added to droppedDuringScan stays there until the next scan, so a device that
    /// drops and reconnects counts as discovered.
    /// </summary>
    private readonly HashSet<string> connectedAtScanStart = [];
    private readonly HashSet<string> droppedDuringScan = [];
    /// <summary>
    /// The pending FinishScan; it starts as Disposable.Empty so it can be disposed unconditionally.
    /// </summary>
    private IDisposable scanBaselineDeadline = Disposable.Empty;
    /// <summary>
    /// Set only by a scan start, so an initial false from the signal never schedules FinishScan.
    /// </summary>
    private bool isTrackingScan;
    /// <summary>
    /// Set by a search with matching built-in rows and cleared by a manual toggle; it never changes
    /// IsBuiltInExpanded itself.
    /// </summary>
    private bool isBuiltInExpandedByAutoExpansion;
    /// <summary>
    /// Key to row position at the scan's start; null outside a scan, which lets the comparer sort
    /// freely.
    /// </summary>
    private Dictionary<string, int>? scanNewRowRanks;
    /// <summary>
    /// When no non-built-in output existed at the start, FinishScan reports no new devices.
    /// </summary>
    private bool hadSavedSettingsAtScanStart;
    private DateTimeOffset scanStartedAt;
    /// <summary>
    /// Always equals the number of true entries in litDuringScan, since both are set together and
    /// cleared together.
    /// </summary>
    private int scanLitCount;
    private readonly bool[] litDuringScan = new bool[LedCount];
    /// <summary>
    /// Holds the LED timers so ResetScanAnimation can cancel the ones not yet fired.
    /// </summary>
    private readonly CompositeDisposable scanAnimation = [];
    private IDisposable foundHueReleaseDeadline = Disposable.Empty;
    private IDisposable showResultReleaseDeadline = Disposable.Empty;

    [Reactive] private string _searchText = string.Empty;
    [Reactive] private OutputTableSortColumn _sortColumn;
    [Reactive] private bool _sortAscending = true;
    [Reactive] private IReadOnlyList<OutputDeviceRow> _rows = [];
    [Reactive] private IReadOnlyList<OutputDeviceRow> _builtInRows = [];
    [Reactive] private bool _hasBuiltInRows;
    /// <summary>
    /// The user's choice, persisted in the static field; IsBuiltInShown also includes
    /// auto-expansion.
    /// </summary>
    [Reactive] private bool _isBuiltInExpanded;
    [Reactive] private bool _isBuiltInShown;
    [Reactive] private bool _hasRows;
    [Reactive] private bool _hasNoMatches;
    [Reactive] private string _noMatchesTitle = string.Empty;
    /// <summary>
    /// Set true by StartScanTracking and false by FinishScan, so it stays true for
    /// ScanBaselineDelay after the external signal ends.
    /// </summary>
    [Reactive] private bool _isScanning;

    // true while a finished scan's report is on the button
    [Reactive] private bool _isShowingResult;

    [Reactive] private string _rescanText;

    // the button's icon, driven in lockstep with RescanText
    [Reactive] private string _rescanIcon = IdleRescanIcon;

    // how many LEDs this scan lights
    [Reactive] private int _foundDeviceCount;
    /// <summary>
    /// LED 0; LitTop and LitRight are LEDs 1 and 2.
    /// </summary>
    [Reactive] private bool _litLeft;
    [Reactive] private bool _litTop;
    [Reactive] private bool _litRight;

    /// <param name="source">the configured outputs shown in the table</param>
    /// <param name="isScanning">drives the rescan button's spin and the found-device highlight</param>
    /// <param name="localize">the page's localisation lookup, used for the button's and the no-match texts</param>
    /// <param name="scheduler">the clock the scan deadlines and the LED steps wait on</param>
    public OutputDeviceTableViewModel(
        ReadOnlyObservableCollection<OutputConfig> source,
        IObservable<bool> isScanning,
        Func<string, string> localize,
        IScheduler? scheduler = null)
    {
        deviceOutputs = source;
        this.localize = localize;
        // Without an injected scheduler, timers run on the UI thread scheduler.
        this.scheduler = scheduler ?? RxApp.MainThreadScheduler;
        _rescanText = this.localize("RescanForDevicesButton");

        SortCommand = ReactiveCommand.Create<OutputTableSortColumn>(ApplySort);
        ClearSearchCommand = ReactiveCommand.Create(ClearSearch);
        ToggleBuiltInCommand = ReactiveCommand.Create(ToggleBuiltIn);

        // Restores the expansion state saved by a previous instance.
        _isBuiltInExpanded = initialBuiltInExpanded;

        // WhenAnyValue emits the current value at once, so IsBuiltInShown is set during
        // construction.
        this.WhenAnyValue(x => x.IsBuiltInExpanded).Subscribe(OnBuiltInExpandedChanged).DisposeWith(disposables);
        source.ToObservableChangeSet().Subscribe(OnOutputsChanged).DisposeWith(disposables);
        // The initial value is skipped because RefreshRows runs at the end of the constructor.
        this.WhenAnyValue(x => x.SearchText).Skip(1).Subscribe(OnSearchTextChanged).DisposeWith(disposables);

        // Repeated true values would otherwise restart tracking and clear the scan's snapshot.
        isScanning.DistinctUntilChanged().Subscribe(OnIsScanningChanged).DisposeWith(disposables);

        // the table's sections are hidden while a scan runs
        this.WhenAnyValue(x => x.IsScanning, x => x.HasBuiltInRows, x => x.HasNoMatches, static (scanning, builtIn, noMatches) => (scanning, builtIn, noMatches))
            .Subscribe(_ =>
                       {
                           // These are computed properties, so their change notifications have to
                           // be raised by hand.
                           this.RaisePropertyChanged(nameof(ShowRows));
                           this.RaisePropertyChanged(nameof(ShowBuiltInGroup));
                           this.RaisePropertyChanged(nameof(ShowNoMatches));
                       })
            .DisposeWith(disposables);

        // The deadline fields are reassigned over time, so the disposer reads them when it runs
        // instead of registering the initial Empty instances.
        Disposable.Create(
                () =>
                {
                    scanBaselineDeadline.Dispose();
                    showResultReleaseDeadline.Dispose();
                    foundHueReleaseDeadline.Dispose();
                    scanAnimation.Dispose();
                }).DisposeWith(disposables);

        RefreshRows();
    }

    /// <summary>Sorts by the clicked column, toggling the direction when the column is already the sorted one.</summary>
    public ReactiveCommand<OutputTableSortColumn, Unit> SortCommand { get; }

    /// <summary>The search box's clear button.</summary>
    public ReactiveCommand<Unit, Unit> ClearSearchCommand { get; }

    /// <summary>The "Built-in" caption and chevron.</summary>
    public ReactiveCommand<Unit, Unit> ToggleBuiltInCommand { get; }

    /// <summary>
    /// Follows IsBuiltInShown, so a search-driven expansion shows the down chevron too.
    /// </summary>
    public string BuiltInChevronIcon => IsBuiltInShown ? "fa-solid fa-chevron-down" : "fa-solid fa-chevron-right";
    public bool ShowRows => !IsScanning;
    public bool ShowBuiltInGroup => HasBuiltInRows && !IsScanning;
    public bool ShowNoMatches => HasNoMatches && !IsScanning;

    public string SortArrowIcon => SortAscending ? "fa-solid fa-caret-up" : "fa-solid fa-caret-down";
    public bool IsSortedByName => SortColumn == OutputTableSortColumn.Name;
    public bool IsSortedByOutput => SortColumn == OutputTableSortColumn.Output;
    public bool IsSortedByDestination => SortColumn == OutputTableSortColumn.Destination;

    private void ApplySort(OutputTableSortColumn column)
    {
        if (SortColumn == column)
            SortAscending = !SortAscending;
        else
        {
            SortColumn = column;
            SortAscending = true;
        }

        this.RaisePropertyChanged(nameof(SortArrowIcon));
        this.RaisePropertyChanged(nameof(IsSortedByName));
        this.RaisePropertyChanged(nameof(IsSortedByOutput));
        this.RaisePropertyChanged(nameof(IsSortedByDestination));

        // sort freely by the new column, then keep that order for the rest of a running scan
        scanNewRowRanks = null;
        // Ranks are cleared first so this refresh orders by the new column instead of the scan's
        // start order.
        RefreshRows();

        // The new order becomes the frozen order for any further changes during the scan.
        if (IsScanning)
            scanNewRowRanks = ComputeScanNewRowRanks();
    }

    private void ClearSearch()
    {
        // The SearchText subscription performs the refresh and auto-expansion.
        SearchText = string.Empty;
    }

    private void OnIsScanningChanged(bool scanning)
    {
        if (scanning)
            StartScanTracking();
        else if (isTrackingScan)
        {
            isTrackingScan = false;
            // A stop, start and stop in quick succession leaves only the latest FinishScan
            // pending.
            scanBaselineDeadline.Dispose();
            scanBaselineDeadline = scheduler.Schedule(ScanBaselineDelay, FinishScan);
        }
    }

    private void StartScanTracking()
    {
        isTrackingScan = true;
        // Starting again cancels the previous scan's pending finish and its result and highlight
        // timers.
        scanBaselineDeadline.Dispose();
        showResultReleaseDeadline.Dispose();
        foundHueReleaseDeadline.Dispose();
        newDeviceKeys = [];

        knownKeys = deviceOutputs.Select(OutputKey).ToHashSet();
        hadSavedSettingsAtScanStart = deviceOutputs.Any(o => !DeviceIdHelper.IsBuiltInDeviceId(o.DeviceId));
        // Taken from the rows as currently built, so outputs hidden by the search get no rank.
        scanNewRowRanks = ComputeScanNewRowRanks();
        scanDiscoveredKeys.Clear();
        droppedDuringScan.Clear();
        connectedAtScanStart.Clear();
        connectedAtScanStart.UnionWith(deviceOutputs.Where(o => o.IsConnected && !DeviceIdHelper.IsBuiltInDeviceId(o.DeviceId)).Select(OutputKey));

        ResetScanAnimation();

        scanStartedAt = scheduler.Now;

        IsShowingResult = false;
        RescanText = localize("OutputsRescanScanning");
        RescanIcon = IdleRescanIcon;

        // Set last because RevealDiscoveredOutputs ignores changes until IsScanning is true.
        IsScanning = true;
    }

    private void FinishScan()
    {
        // Runs while IsScanning is still true, so changes arriving during the delay are still
        // counted for the LEDs.
        RevealDiscoveredOutputs();
        // The LEDs count reconnections, but this count does not: with known keys A and B and
        // current keys A, B and C, one new device is reported.
        newDeviceKeys = hadSavedSettingsAtScanStart
                            ? deviceOutputs
                              .Where(o => !DeviceIdHelper.IsBuiltInDeviceId(o.DeviceId))
                              .Select(OutputKey)
                              .Where(key => !knownKeys.Contains(key))
                              .ToHashSet()
                            : [];
        // Ranks are dropped and newDeviceKeys set before RefreshRows, so the rows come back sorted
        // and highlighted.
        scanNewRowRanks = null;
        IsScanning = false;
        ResetScanAnimation();
        RefreshRows();
        RescanText = newDeviceKeys.Count == 0
                         ? localize("OutputsRescanNoNew")
                         : string.Format(localize("OutputsRescanNewFound"), newDeviceKeys.Count);
        RescanIcon = "fa-solid fa-check";
        IsShowingResult = true;

        showResultReleaseDeadline = scheduler.Schedule(RescanCounterReleaseDelay, ReleaseResult);
        // This swaps the set without rebuilding rows, so the highlight flags change on the next
        // refresh.
        foundHueReleaseDeadline = scheduler.Schedule(NewDeviceHueReleaseDelay, () => { newDeviceKeys = []; });
    }

    private void RevealDiscoveredOutputs()
    {
        if (!IsScanning)
            return;

        HashSet<string> connectedNow = deviceOutputs.Where(o => o.IsConnected && !DeviceIdHelper.IsBuiltInDeviceId(o.DeviceId))
                                                    .Select(OutputKey)
                                                    .ToHashSet();

        // With connected-at-start {A, B} and connected-now {B, C}, A is added here.
        droppedDuringScan.UnionWith(connectedAtScanStart.Where(key => !connectedNow.Contains(key)));

        foreach (string key in connectedNow)
        {
            // Continuing that case, C is new; A would count as well if it reconnected later.
            if (!connectedAtScanStart.Contains(key) || droppedDuringScan.Contains(key))
                scanDiscoveredKeys.Add(key);
        }

        // Capped at three, so further discoveries change nothing visible.
        FoundDeviceCount = Math.Min(scanDiscoveredKeys.Count, LedCount);

        // Each call lights one more LED, so two new discoveries schedule two LEDs; LEDs are never
        // unlit before the next reset.
        while (scanLitCount < FoundDeviceCount)
            ScheduleNextDiscovery();
    }

    private void ReleaseResult()
    {
        IsShowingResult = false;
        RescanText = localize("RescanForDevicesButton");
        RescanIcon = IdleRescanIcon;
    }

    private void ToggleBuiltIn()
    {
        // Computed from the shown state, so clicking while only auto-expanded collapses the group.
        bool newValue = !IsBuiltInShown;
        isBuiltInExpandedByAutoExpansion = false;
        IsBuiltInExpanded = newValue;
        // When IsBuiltInExpanded keeps its value, the subscription does not fire, so visibility is
        // refreshed directly.
        RefreshBuiltInVisibility();
    }

    private void OnBuiltInExpandedChanged(bool expanded)
    {
        // Saved to the static field so the next instance starts with the same state.
        initialBuiltInExpanded = expanded;
        RefreshBuiltInVisibility();
    }

    private void RefreshBuiltInVisibility()
    {
        IsBuiltInShown = IsBuiltInExpanded || isBuiltInExpandedByAutoExpansion;
        this.RaisePropertyChanged(nameof(BuiltInChevronIcon));
    }

    private void RefreshRows()
    {
        string filter = SearchText.Trim();

        // One comparer is built per refresh, capturing the ranks, column and direction in effect
        // now.
        List<OutputConfig> visible = deviceOutputs
                                     .Where(o => filter.Length == 0 || OutputMatches(o, filter))
                                     .OrderBy(o => o, CreateSortComparer())
                                     .ToList();
        List<OutputConfig> visibleDeviceRows = visible.Where(o => !DeviceIdHelper.IsBuiltInDeviceId(o.DeviceId)).ToList();
        List<OutputConfig> visibleBuiltInRows = visible.Where(o => DeviceIdHelper.IsBuiltInDeviceId(o.DeviceId)).ToList();

        // The second argument is true only for the last row; the third marks newly found devices,
        // and built-in rows are never highlighted.
        Rows = visibleDeviceRows
               .Select((output, index) => new OutputDeviceRow(output, index == visibleDeviceRows.Count - 1, newDeviceKeys.Contains(OutputKey(output))))
               .ToList();
        BuiltInRows = visibleBuiltInRows
                      .Select((output, index) => new OutputDeviceRow(output, index == visibleBuiltInRows.Count - 1, false))
                      .ToList();

        HasRows = Rows.Count > 0;
        HasBuiltInRows = BuiltInRows.Count > 0;
        // An empty search never reports "no matches", even when the table is empty.
        HasNoMatches = filter.Length > 0 && Rows.Count == 0 && BuiltInRows.Count == 0;
        // The title is reformatted on every refresh, even when there are matches.
        NoMatchesTitle = string.Format(localize("OutputsNoMatchTitle"), filter);
    }

    private void OnOutputsChanged(DynamicData.IChangeSet<OutputConfig> changes)
    {
        RefreshRows();
        RevealDiscoveredOutputs();
    }

    // lights the unlit LED whose next step comes soonest
    private void ScheduleNextDiscovery()
    {
        // Worked case: 4 s into the scan, LED 0's next step is 8.85 s, LED 1's is 10.85 s and LED
        // 2's is 4.85 s, so LED 2 is chosen.
        TimeSpan elapsed = scheduler.Now - scanStartedAt;
        int nextLedIndex = -1;
        TimeSpan nextAt = TimeSpan.MaxValue;

        for (int i = 0; i < LedCount; i++)
        {
            if (litDuringScan[i])
                continue;

            TimeSpan at = StepOptions[i] - FirstNewDeviceDelay;

            while (at < elapsed)
                at += NewDeviceCycle;

            if (at < nextAt)
            {
                nextLedIndex = i;
                nextAt = at;
            }
        }

        // Callers run this only while fewer LEDs are lit than FoundDeviceCount, which is at most
        // three, so an unlit LED is always found.
        litDuringScan[nextLedIndex] = true;
        scanLitCount++;

        // Scheduled at an absolute time measured from the scan's start; a step already passed was
        // moved one cycle later above.
        scanAnimation.Add(
            scheduler.Schedule(
                scanStartedAt + nextAt,
                () => LightLed(nextLedIndex)));
    }

    private void LightLed(int index)
    {
        switch (index)
        {
            case 0: LitLeft = true; break;
            case 1: LitTop = true; break;
            // Index 2 is the only other value ScheduleNextDiscovery produces.
            default: LitRight = true; break;
        }
    }

    private void ResetScanAnimation()
    {
        // CompositeDisposable.Clear disposes each timer it holds, so LEDs not yet lit stay off.
        scanAnimation.Clear();
        Array.Clear(litDuringScan);
        scanLitCount = 0;
        FoundDeviceCount = 0;
        LitLeft = false;
        LitTop = false;
        LitRight = false;
    }

    private IComparer<OutputConfig> CreateSortComparer()
    {
        Dictionary<string, int>? ranks = scanNewRowRanks;
        int direction = SortAscending ? 1 : -1;
        OutputTableSortColumn column = SortColumn;

        return Comparer<OutputConfig>.Create((a, b) => CompareOutputs(a, b, ranks, column, direction));
    }

    private static int CompareOutputs(OutputConfig a, OutputConfig b, Dictionary<string, int>? ranks, OutputTableSortColumn column, int direction)
    {
        // during a scan the rows keep the order they had when it started
        if (ranks != null)
        {
            // Outputs without a rank, such as rows added or hidden at the start, go after all
            // ranked rows and are ordered among themselves by the rules below.
            int rankA = ranks.TryGetValue(OutputKey(a), out int foundA) ? foundA : int.MaxValue;
            int rankB = ranks.TryGetValue(OutputKey(b), out int foundB) ? foundB : int.MaxValue;
            if (rankA != rankB)
                return rankA.CompareTo(rankB);
        }

        // connected outputs first
        int byConnection = b.IsConnected.CompareTo(a.IsConnected);
        if (byConnection != 0)
            return byConnection;

        int byColumn = column switch
        {
            OutputTableSortColumn.Output => NaturalCompare(a.OutputMethodName, b.OutputMethodName),
            OutputTableSortColumn.Destination => NaturalCompare(a.AddressForOutput, b.AddressForOutput),
            _ => NaturalCompare(a.DeviceName, b.DeviceName),
        };
        // Only the column comparison is reversed; ties fall back to name ascending, then the key,
        // which makes the order total.
        if (byColumn != 0)
            return byColumn * direction;

        int byName = NaturalCompare(a.DeviceName, b.DeviceName);
        return byName != 0 ? byName : string.CompareOrdinal(OutputKey(a), OutputKey(b));
    }

    private Dictionary<string, int> ComputeScanNewRowRanks()
    {
        Dictionary<string, int> ranks = new();
        int rank = 0;
        // Device rows come before built-in rows, and TryAdd keeps the first position of a repeated
        // key.
        foreach (OutputDeviceRow row in Rows.Concat(BuiltInRows))
            ranks.TryAdd(OutputKey(row.Config), rank++);
        return ranks;
    }

    private static string OutputKey(OutputConfig output)
    {
        // Without a device ID, address X, name Desk and method M give the key X|Desk|M.
        return (output.DeviceId.Length > 0 ? output.DeviceId : output.Address + "|" + output.DeviceName) + "|" + output.Method;
    }

    private static bool OutputMatches(OutputConfig output, string filter)
    {
        // A row matches when any of the three shown fields contains the filter, ignoring case.
        return output.DeviceName.Contains(filter, StringComparison.OrdinalIgnoreCase)
               || output.OutputMethodName.Contains(filter, StringComparison.OrdinalIgnoreCase)
               || output.AddressForOutput.Contains(filter, StringComparison.OrdinalIgnoreCase);
    }

    // compares runs of digits by their numeric value and everything else case-insensitively
    private static int NaturalCompare(string? a, string? b)
    {
        if (ReferenceEquals(a, b))
            return 0;
        // Null sorts before any string.
        if (a == null)
            return -1;
        if (b == null)
            return 1;

        int indexA = 0;
        int indexB = 0;
        while (indexA < a.Length && indexB < b.Length)
        {
            if (char.IsDigit(a[indexA]) && char.IsDigit(b[indexB]))
            {
                int startA = indexA;
                int startB = indexB;
                while (indexA < a.Length && char.IsDigit(a[indexA]))
                    indexA++;
                while (indexB < b.Length && char.IsDigit(b[indexB]))
                    indexB++;

                // "Out 9" against "Out 10" compares runs 9 and 10 and puts "Out 9" first.
                int byNumber = CompareDigitRuns(a.AsSpan(startA, indexA - startA), b.AsSpan(startB, indexB - startB));
                if (byNumber != 0)
                    return byNumber;
            }
            else
            {
                // Characters are compared after ToUpperInvariant, so "abc" and "ABC" compare equal
                // and the key decides.
                int byChar = char.ToUpperInvariant(a[indexA]).CompareTo(char.ToUpperInvariant(b[indexB]));
                if (byChar != 0)
                    return byChar;
                indexA++;
                indexB++;
            }
        }

        // Reached when one string is a prefix or they differ only in leading zeros; "a1" sorts
        // before "a01".
        return a.Length.CompareTo(b.Length);
    }

    // compares two runs of decimal digits by value, whatever their length or script
    private static int CompareDigitRuns(ReadOnlySpan<char> a, ReadOnlySpan<char> b)
    {
        // Leading zeros are measured by numeric value, so zero digits from other scripts are
        // stripped too.
        while (a.Length > 0 && char.GetNumericValue(a[0]) == 0)
            a = a[1..];
        while (b.Length > 0 && char.GetNumericValue(b[0]) == 0)
            b = b[1..];
        // After stripping, a longer run is the larger number, so runs of any length compare
        // without parsing.
        if (a.Length != b.Length)
            return a.Length.CompareTo(b.Length);
        for (int i = 0; i < a.Length; i++)
        {
            int byDigit = char.GetNumericValue(a[i]).CompareTo(char.GetNumericValue(b[i]));
            if (byDigit != 0)
                return byDigit;
        }

        return 0;
    }

    private void OnSearchTextChanged(string _)
    {
        // Rows are rebuilt first because HasBuiltInRows must reflect the new filter.
        RefreshRows();
        // The built-in group opens while a non-empty search matches built-in rows, without
        // changing the saved preference.
        isBuiltInExpandedByAutoExpansion = SearchText.Trim().Length > 0 && HasBuiltInRows;
        RefreshBuiltInVisibility();
    }

    public void Dispose()
    {
        disposables.Dispose();
    }
}
