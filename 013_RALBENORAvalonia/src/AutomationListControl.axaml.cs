/*
 * A user control that shows a searchable, multi-select list of IAutomationEntry items taken from
 * ItemsSource. Each change to the source or to SearchText runs the entries through a
 * case-insensitive text filter into one shared collection, which the list box shows. After each
 * filter pass, UpdateListState and UpdateSelectionState recompute the read-only state properties
 * (empty, no matches, selected count, all selected). The list box is looked up by name on Loaded,
 * and its selection changes are forwarded to the host through SelectionSyncCommand. Row and bulk
 * removal commands build an entry array and hand it to RemoveCommand, so the host decides what
 * removal means.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using RALBENOR.Data.Services;

namespace RALBENOR.Avalonia;

public partial class AutomationListControl : UserControl
{
  public AutomationListControl()
  {
    InitializeComponent();
    // The list box shows the filtered list, which is only ever refilled; the selection joins it once loaded.
    FilteredItems = _filtered;
    // The list box can only be found once the template is loaded, so selection wiring waits for
    // this event.
    Loaded += OnLoaded;
  }

  /// <summary>
  /// Only elements that implement IAutomationEntry are shown; if the source also implements
  /// INotifyCollectionChanged, later changes to it are followed.
  /// </summary>
  public static readonly StyledProperty<IEnumerable?> ItemsSourceProperty =
    AvaloniaProperty.Register<AutomationListControl, IEnumerable?>(nameof(ItemsSource));

  public static readonly StyledProperty<IList?> SelectedItemsProperty =
    AvaloniaProperty.Register<AutomationListControl, IList?>(nameof(SelectedItems));

  /// <summary>
  /// Receives an IAutomationEntry[] and is asked CanExecute with the same array before it runs.
  /// </summary>
  public static readonly StyledProperty<ICommand?> RemoveCommandProperty =
    AvaloniaProperty.Register<AutomationListControl, ICommand?>(nameof(RemoveCommand));

  public static readonly StyledProperty<ICommand?> NavigateCommandProperty =
    AvaloniaProperty.Register<AutomationListControl, ICommand?>(nameof(NavigateCommand));

  /// <summary>
  /// Receives the list box's SelectedItems after every selection change, and after a rebuild
  /// silently empties a selection; the parameter is null when no list box was found.
  /// </summary>
  public static readonly StyledProperty<ICommand?> SelectionSyncCommandProperty =
    AvaloniaProperty.Register<AutomationListControl, ICommand?>(nameof(SelectionSyncCommand));

  public static readonly StyledProperty<string> SourceIconProperty =
    AvaloniaProperty.Register<AutomationListControl, string>(nameof(SourceIcon), "fa-solid fa-sliders");

  public static readonly StyledProperty<global::Avalonia.Media.IBrush?> SourceTileBrushProperty =
    AvaloniaProperty.Register<AutomationListControl, global::Avalonia.Media.IBrush?>(nameof(SourceTileBrush));

  public static readonly StyledProperty<global::Avalonia.Media.IBrush?> SourceBrushProperty =
    AvaloniaProperty.Register<AutomationListControl, global::Avalonia.Media.IBrush?>(nameof(SourceBrush));

  public static readonly StyledProperty<global::Avalonia.Media.IBrush?> ReceivingBrushProperty =
    AvaloniaProperty.Register<AutomationListControl, global::Avalonia.Media.IBrush?>(nameof(ReceivingBrush));

  /// <summary>
  /// Inverted into the "animate" class, so true removes the class.
  /// </summary>
  public static readonly StyledProperty<bool> ReduceMotionProperty =
    AvaloniaProperty.Register<AutomationListControl, bool>(nameof(ReduceMotion));

  /// <summary>
  /// Mirrored into the ":sourceoff" pseudo-class for styling.
  /// </summary>
  public static readonly StyledProperty<bool> IsSourceOffProperty =
    AvaloniaProperty.Register<AutomationListControl, bool>(nameof(IsSourceOff));

  public static readonly StyledProperty<object?> NoticeProperty =
    AvaloniaProperty.Register<AutomationListControl, object?>(nameof(Notice));

  public static readonly StyledProperty<string> SearchPlaceholderProperty =
    AvaloniaProperty.Register<AutomationListControl, string>(nameof(SearchPlaceholder), string.Empty);

  public static readonly StyledProperty<string> EmptyTitleProperty =
    AvaloniaProperty.Register<AutomationListControl, string>(nameof(EmptyTitle), string.Empty);

  public static readonly StyledProperty<string> EmptyMessageProperty =
    AvaloniaProperty.Register<AutomationListControl, string>(nameof(EmptyMessage), string.Empty);

  public static readonly StyledProperty<string> SelectAllToolTipProperty =
    AvaloniaProperty.Register<AutomationListControl, string>(nameof(SelectAllToolTip), string.Empty);

  public static readonly StyledProperty<string> DeselectAllToolTipProperty =
    AvaloniaProperty.Register<AutomationListControl, string>(nameof(DeselectAllToolTip), string.Empty);

  /// <summary>
  /// {0} receives the trimmed search text, clipped by Shortened.
  /// </summary>
  public static readonly StyledProperty<string> NoMatchesFormatProperty =
    AvaloniaProperty.Register<AutomationListControl, string>(nameof(NoMatchesFormat), "No maps match \"{0}\"");

  public static readonly StyledProperty<string> NoMatchesHintProperty =
    AvaloniaProperty.Register<AutomationListControl, string>(nameof(NoMatchesHint), string.Empty);

  public static readonly StyledProperty<string> ClearSearchTextProperty =
    AvaloniaProperty.Register<AutomationListControl, string>(nameof(ClearSearchText), "Clear search");

  public static readonly StyledProperty<string> DeleteSelectedToolTipProperty =
    AvaloniaProperty.Register<AutomationListControl, string>(nameof(DeleteSelectedToolTip), string.Empty);

  public static readonly StyledProperty<string> RemoveToolTipProperty =
    AvaloniaProperty.Register<AutomationListControl, string>(nameof(RemoveToolTip), string.Empty);

  public static readonly StyledProperty<string> ClearSelectionToolTipProperty =
    AvaloniaProperty.Register<AutomationListControl, string>(nameof(ClearSelectionToolTip), string.Empty);

  /// <summary>
  /// {0} receives the number of selected rows in the list box.
  /// </summary>
  public static readonly StyledProperty<string> SelectedCountFormatProperty =
    AvaloniaProperty.Register<AutomationListControl, string>(nameof(SelectedCountFormat), "{0} selected");

  /// <summary>
  /// Every change re-runs the filter; leading and trailing spaces are ignored when matching.
  /// </summary>
  public static readonly StyledProperty<string> SearchTextProperty =
    AvaloniaProperty.Register<AutomationListControl, string>(nameof(SearchText), string.Empty);

  /// <summary>
  /// These direct properties are read-only to callers and are set only by this control through
  /// SetAndRaise, which raises change notifications for bindings.
  /// </summary>
  public static readonly DirectProperty<AutomationListControl, ObservableCollection<IAutomationEntry>?> FilteredItemsProperty =
    AvaloniaProperty.RegisterDirect<AutomationListControl, ObservableCollection<IAutomationEntry>?>(
      nameof(FilteredItems), o => o.FilteredItems);

  /// <summary>
  /// Counts the whole source, not the filtered list, so an empty source and a search with no hits
  /// stay distinct.
  /// </summary>
  public static readonly DirectProperty<AutomationListControl, bool> HasItemsProperty =
    AvaloniaProperty.RegisterDirect<AutomationListControl, bool>(nameof(HasItems), o => o.HasItems);

  /// <summary>
  /// True only when the source has items but none pass the filter; an empty source gives false.
  /// </summary>
  public static readonly DirectProperty<AutomationListControl, bool> HasNoMatchesProperty =
    AvaloniaProperty.RegisterDirect<AutomationListControl, bool>(nameof(HasNoMatches), o => o.HasNoMatches);

  public static readonly DirectProperty<AutomationListControl, string> NoMatchesTitleProperty =
    AvaloniaProperty.RegisterDirect<AutomationListControl, string>(nameof(NoMatchesTitle), o => o.NoMatchesTitle);

  /// <summary>
  /// Compared against the filtered count, because the list box only shows filtered entries.
  /// </summary>
  public static readonly DirectProperty<AutomationListControl, bool> AllSelectedProperty =
    AvaloniaProperty.RegisterDirect<AutomationListControl, bool>(nameof(AllSelected), o => o.AllSelected);

  public static readonly DirectProperty<AutomationListControl, string> SelectAllTipProperty =
    AvaloniaProperty.RegisterDirect<AutomationListControl, string>(nameof(SelectAllTip), o => o.SelectAllTip);

  public static readonly DirectProperty<AutomationListControl, bool> HasSelectionProperty =
    AvaloniaProperty.RegisterDirect<AutomationListControl, bool>(nameof(HasSelection), o => o.HasSelection);

  public static readonly DirectProperty<AutomationListControl, string> SelectedCountTextProperty =
    AvaloniaProperty.RegisterDirect<AutomationListControl, string>(nameof(SelectedCountText), o => o.SelectedCountText);

  public IEnumerable? ItemsSource
  {
    get => GetValue(ItemsSourceProperty);
    set => SetValue(ItemsSourceProperty, value);
  }

  public IList? SelectedItems
  {
    get => GetValue(SelectedItemsProperty);
    set => SetValue(SelectedItemsProperty, value);
  }

  public ICommand? RemoveCommand
  {
    get => GetValue(RemoveCommandProperty);
    set => SetValue(RemoveCommandProperty, value);
  }

  public ICommand? NavigateCommand
  {
    get => GetValue(NavigateCommandProperty);
    set => SetValue(NavigateCommandProperty, value);
  }

  public ICommand? SelectionSyncCommand
  {
    get => GetValue(SelectionSyncCommandProperty);
    set => SetValue(SelectionSyncCommandProperty, value);
  }

  public string SourceIcon
  {
    get => GetValue(SourceIconProperty);
    set => SetValue(SourceIconProperty, value);
  }

  public global::Avalonia.Media.IBrush? SourceTileBrush
  {
    get => GetValue(SourceTileBrushProperty);
    set => SetValue(SourceTileBrushProperty, value);
  }

  public global::Avalonia.Media.IBrush? SourceBrush
  {
    get => GetValue(SourceBrushProperty);
    set => SetValue(SourceBrushProperty, value);
  }

  public global::Avalonia.Media.IBrush? ReceivingBrush
  {
    get => GetValue(ReceivingBrushProperty);
    set => SetValue(ReceivingBrushProperty, value);
  }

  public bool ReduceMotion
  {
    get => GetValue(ReduceMotionProperty);
    set => SetValue(ReduceMotionProperty, value);
  }

  public bool IsSourceOff
  {
    get => GetValue(IsSourceOffProperty);
    set => SetValue(IsSourceOffProperty, value);
  }

  public object? Notice
  {
    get => GetValue(NoticeProperty);
    set => SetValue(NoticeProperty, value);
  }

  public string SearchPlaceholder
  {
    get => GetValue(SearchPlaceholderProperty);
    set => SetValue(SearchPlaceholderProperty, value);
  }

  public string EmptyTitle
  {
    get => GetValue(EmptyTitleProperty);
    set => SetValue(EmptyTitleProperty, value);
  }

  public string EmptyMessage
  {
    get => GetValue(EmptyMessageProperty);
    set => SetValue(EmptyMessageProperty, value);
  }

  public string SelectAllToolTip
  {
    get => GetValue(SelectAllToolTipProperty);
    set => SetValue(SelectAllToolTipProperty, value);
  }

  public string DeselectAllToolTip
  {
    get => GetValue(DeselectAllToolTipProperty);
    set => SetValue(DeselectAllToolTipProperty, value);
  }

  public string NoMatchesFormat
  {
    get => GetValue(NoMatchesFormatProperty);
    set => SetValue(NoMatchesFormatProperty, value);
  }

  public string NoMatchesHint
  {
    get => GetValue(NoMatchesHintProperty);
    set => SetValue(NoMatchesHintProperty, value);
  }

  public string ClearSearchText
  {
    get => GetValue(ClearSearchTextProperty);
    set => SetValue(ClearSearchTextProperty, value);
  }

  public string DeleteSelectedToolTip
  {
    get => GetValue(DeleteSelectedToolTipProperty);
    set => SetValue(DeleteSelectedToolTipProperty, value);
  }

  public string RemoveToolTip
  {
    get => GetValue(RemoveToolTipProperty);
    set => SetValue(RemoveToolTipProperty, value);
  }

  public string ClearSelectionToolTip
  {
    get => GetValue(ClearSelectionToolTipProperty);
    set => SetValue(ClearSelectionToolTipProperty, value);
  }

  public string SelectedCountFormat
  {
    get => GetValue(SelectedCountFormatProperty);
    set => SetValue(SelectedCountFormatProperty, value);
  }

  public string SearchText
  {
    get => GetValue(SearchTextProperty);
    set => SetValue(SearchTextProperty, value);
  }

  public ObservableCollection<IAutomationEntry>? FilteredItems
  {
    get => _filteredItems;
    private set => SetAndRaise(FilteredItemsProperty, ref _filteredItems, value);
  }

  public bool HasItems
  {
    get => _hasItems;
    private set => SetAndRaise(HasItemsProperty, ref _hasItems, value);
  }

  public bool HasNoMatches
  {
    get => _hasNoMatches;
    private set => SetAndRaise(HasNoMatchesProperty, ref _hasNoMatches, value);
  }

  public string NoMatchesTitle
  {
    get => _noMatchesTitle;
    private set => SetAndRaise(NoMatchesTitleProperty, ref _noMatchesTitle, value);
  }

  public bool AllSelected
  {
    get => _allSelected;
    private set => SetAndRaise(AllSelectedProperty, ref _allSelected, value);
  }

  public string SelectAllTip
  {
    get => _selectAllTip;
    private set => SetAndRaise(SelectAllTipProperty, ref _selectAllTip, value);
  }

  public bool HasSelection
  {
    get => _hasSelection;
    private set => SetAndRaise(HasSelectionProperty, ref _hasSelection, value);
  }

  public string SelectedCountText
  {
    get => _selectedCountText;
    private set => SetAndRaise(SelectedCountTextProperty, ref _selectedCountText, value);
  }

  /// <summary>
  /// The one collection ever exposed as FilteredItems; it is cleared and refilled, never replaced,
  /// so the list box binding keeps the same instance.
  /// </summary>
  private readonly ObservableCollection<IAutomationEntry> _filtered = [];
  /// <summary>
  /// Null until Loaded finds "PART_ListBox"; every selection path below tolerates null and then
  /// reads a count of 0.
  /// </summary>
  private global::Avalonia.Controls.ListBox? _listBox;
  /// <summary>
  /// The source collection currently subscribed to, kept so its handler can be detached when
  /// ItemsSource is replaced.
  /// </summary>
  private INotifyCollectionChanged? _watched;
  private ObservableCollection<IAutomationEntry>? _filteredItems;
  private bool _hasItems;
  private bool _hasNoMatches;
  private string _noMatchesTitle = string.Empty;
  private bool _allSelected;
  private string _selectAllTip = string.Empty;
  private bool _hasSelection;
  private string _selectedCountText = string.Empty;
  /// <summary>
  /// Command objects are created on first access and reused after that.
  /// </summary>
  private ICommand? _selectAll;
  private ICommand? _clearSearch;
  private ICommand? _deleteSelected;
  private ICommand? _clearSelection;
  private ICommand? _removeRow;
  private ICommand? _removeRows;

  private void OnLoaded(object? sender, RoutedEventArgs e)
  {
    // Loaded can fire again after the control is reattached; this guard stops a second
    // SelectionChanged subscription.
    if (_listBox is not null) return;
    _listBox = this.FindControl<global::Avalonia.Controls.ListBox>("PART_ListBox");
    if (_listBox is not null) _listBox.SelectionChanged += OnListBoxSelectionChanged;
    // Brings the selection properties in line with the list box at load time.
    UpdateSelectionState();
  }

  protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
  {
    base.OnPropertyChanged(change);
    if (change.Property == ItemsSourceProperty)
    {
      // Detaching from the old collection first stops a replaced source from triggering rebuilds.
      if (_watched is not null) _watched.CollectionChanged -= OnItemsChanged;
      _watched = ItemsSource as INotifyCollectionChanged;
      if (_watched is not null) _watched.CollectionChanged += OnItemsChanged;
      RebuildFiltered();
    }
    else if (change.Property == SearchTextProperty)
    {
      RebuildFiltered();
    }
    else if (change.Property == ReduceMotionProperty)
    {
      // ReduceMotion true removes "animate"; false adds it.
      Classes.Set("animate", !ReduceMotion);
    }
    else if (change.Property == IsSourceOffProperty)
    {
      PseudoClasses.Set(":sourceoff", IsSourceOff);
    }
    else if (change.Property == SelectedCountFormatProperty)
    {
      UpdateSelectionState();
    }
    else if (change.Property == SelectAllToolTipProperty || change.Property == DeselectAllToolTipProperty)
    {
      UpdateSelectionState();
    }
    else if (change.Property == NoMatchesFormatProperty)
    {
      // Recomputes NoMatchesTitle with the new format.
      UpdateListState();
    }
  }

  // Items appended at the end of the source are mirrored into the filtered
  // list; any other change rebuilds it.
  private void OnItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
  {
    // Fast path only for appends at the tail, checked against the count after the change. Example:
    // 5 items, 2 added at index 5, count now 7, and 7 − 2 = 5, so they are appended; an insert at
    // index 2 fails the test and rebuilds, which keeps the filtered order equal to source order.
    if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems is not null &&
        e.NewStartingIndex == CountOf(ItemsSource) - e.NewItems.Count)
    {
      // Only new entries that match the current search are appended; non-entry items are skipped.
      foreach (var entry in e.NewItems.OfType<IAutomationEntry>()) if (Matches(entry)) _filtered.Add(entry);
      UpdateListState();
    }
    else
    {
      RebuildFiltered();
    }
  }

  private void RebuildFiltered()
  {
    // Read before the clear, because the clear drops the list box's selection and the state
    // recomputed below no longer shows it.
    var hadSelection = HasSelection;
    _filtered.Clear();
    // A null source gives an empty list.
    foreach (var entry in ItemsSource?.OfType<IAutomationEntry>() ?? [])
      if (Matches(entry)) _filtered.Add(entry);
    UpdateListState();
    // The clear drops the list box's selection without a SelectionChanged; the host hears of it here.
    if (hadSelection && !HasSelection) SelectionSyncCommand?.Execute(_listBox?.SelectedItems);
  }

  private void UpdateListState()
  {
    // Runs first, so AllSelected is compared with the refilled filtered count.
    UpdateSelectionState();
    HasItems = CountOf(ItemsSource) > 0;
    HasNoMatches = HasItems && _filtered.Count == 0;
    // Example: SearchText "  a very long search query  " trims to 24 chars, is clipped to "a very
    // long sear" plus an ellipsis, and with the default format gives: No maps match "a very long
    // sear…".
    NoMatchesTitle = string.Format(CultureInfo.CurrentCulture, NoMatchesFormat ?? "{0}", Shortened(SearchText?.Trim() ?? string.Empty));
  }

  private bool Matches(IAutomationEntry entry)
  {
    // A null, empty or all-whitespace query matches every entry.
    var query = SearchText?.Trim();
    if (string.IsNullOrEmpty(query)) return true;
    // An entry matches if any one of Details, Name or Path contains the query.
    return Contains(entry.Details, query) || Contains(entry.Name, query) || Contains(entry.Path, query);
  }

  /// <summary>
  /// Case-insensitive substring search under the current culture's comparison rules; a null field
  /// never matches.
  /// </summary>
  private static bool Contains(string? text, string query) =>
    text is not null && CultureInfo.CurrentCulture.CompareInfo.IndexOf(text, query, CompareOptions.IgnoreCase) >= 0;

  // Long queries are clipped so the no-matches headline stays short.
  private const int NoMatchesQueryMax = 16;

  /// <summary>
  /// Queries of 16 chars or fewer pass unchanged; longer ones keep 16 chars, lose trailing spaces
  /// and gain an ellipsis.
  /// </summary>
  private static string Shortened(string query) =>
    query.Length <= NoMatchesQueryMax ? query : query[..NoMatchesQueryMax].TrimEnd() + "…";

  /// <summary>
  /// Uses ICollection.Count when available; any other sequence is enumerated in full to count it.
  /// </summary>
  private static int CountOf(IEnumerable? items) =>
    items is null ? 0 : items is ICollection collection ? collection.Count : items.Cast<object>().Count();

  private void OnListBoxSelectionChanged(object? sender, SelectionChangedEventArgs e)
  {
    UpdateSelectionState();
    // The host gets the list box's own SelectedItems collection, not a copy.
    SelectionSyncCommand?.Execute(_listBox?.SelectedItems);
  }

  private void UpdateSelectionState()
  {
    // With no list box yet, the count is 0 and everything reads as unselected.
    var count = _listBox?.SelectedItems?.Count ?? 0;
    HasSelection = count > 0;
    // Example: 3 filtered rows with 3 selected gives true; 0 filtered with 0 selected gives false,
    // because a selection is required.
    AllSelected = count > 0 && count == _filtered.Count;
    // The tooltip describes what the toggle will do next: deselect when all are selected, select
    // otherwise.
    SelectAllTip = AllSelected ? DeselectAllToolTip : SelectAllToolTip;
    // Example: the default format with 2 selected rows gives "2 selected".
    SelectedCountText = string.Format(CultureInfo.CurrentCulture, SelectedCountFormat ?? "{0}", count);
  }

  /// <summary>
  /// ToArray takes a snapshot, so the removal works on a fixed set even if the host's removal
  /// changes the selection.
  /// </summary>
  private void RemoveSelected() => Remove(_listBox?.SelectedItems?.OfType<IAutomationEntry>().ToArray() ?? []);

  private void Remove(IAutomationEntry[] entries)
  {
    // An empty set never reaches RemoveCommand.
    if (entries.Length == 0) return;
    // Nothing happens when RemoveCommand is null or refuses the array.
    if (RemoveCommand?.CanExecute(entries) == true) RemoveCommand.Execute(entries);
  }

  public ICommand SelectAllCommand => _selectAll ??= new ActionCommand(_ =>
  {
    // Acts as a toggle: clears when every filtered row is selected, otherwise selects all rows the
    // list box shows.
    if (AllSelected) _listBox?.SelectedItems?.Clear();
    else _listBox?.SelectAll();
  });

  /// <summary>
  /// SetCurrentValue changes the value without replacing a binding set on SearchText.
  /// </summary>
  public ICommand ClearSearchCommand => _clearSearch ??= new ActionCommand(_ => SetCurrentValue(SearchTextProperty, string.Empty));

  public ICommand DeleteSelectedCommand => _deleteSelected ??= new ActionCommand(_ => RemoveSelected());

  public ICommand ClearSelectionCommand => _clearSelection ??= new ActionCommand(_ => _listBox?.SelectedItems?.Clear());

  /// <summary>
  /// Only an object[] parameter is acted on; its non-entry elements are dropped, and if none
  /// remain, Remove does nothing.
  /// </summary>
  public ICommand RemoveRowsCommand => _removeRows ??= new ActionCommand(p =>
  {
    if (p is object[] items) Remove(items.OfType<IAutomationEntry>().ToArray());
  });

  public ICommand RemoveRowCommand => _removeRow ??= new ActionCommand(p =>
  {
    // Any parameter that is not an IAutomationEntry is ignored.
    if (p is IAutomationEntry entry) Remove([entry]);
  });

  /// <summary>
  /// Always executable; CanExecuteChanged has empty accessors, so it is never raised and handlers
  /// are not kept.
  /// </summary>
  private sealed class ActionCommand(System.Action<object?> run) : ICommand
  {
    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => run(parameter);
  }
}
