/*
 * Pages through a list of items and lets the user jump to an item by number. Items is cut into
 * pages of PageSize, and UpdatePageItems publishes the slice for CurrentPage as PageItems, along
 * with CanGoBack and CanGoForward. It runs when the template is applied and whenever Items,
 * CurrentPage or PageSize changes. The previous and next commands only step CurrentPage, and the
 * property-change hook does the rest. Pressing Enter in the search box takes a 1-based number,
 * jumps to that item's page and runs SelectCommand with the item. This code does not read Columns,
 * SelectedItem or SearchWatermark.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Windows.Input;
using DynamicData;

namespace RALBENOR.Avalonia.Views.Controls;

public class UniverseGridSelector : TemplatedControl {

    #region StyledProperties

    public static readonly StyledProperty<IEnumerable<object>> ItemsProperty =
        AvaloniaProperty.Register<UniverseGridSelector, IEnumerable<object>>(nameof(Items), Array.Empty<object>());

    public static readonly StyledProperty<object?> SelectedItemProperty =
        AvaloniaProperty.Register<UniverseGridSelector, object?>(nameof(SelectedItem));

    public static readonly StyledProperty<ICommand?> SelectCommandProperty =
        AvaloniaProperty.Register<UniverseGridSelector, ICommand?>(nameof(SelectCommand));

    public static readonly StyledProperty<int> ColumnsProperty =
        AvaloniaProperty.Register<UniverseGridSelector, int>(nameof(Columns), 8);

    public static readonly StyledProperty<int> PageSizeProperty =
        AvaloniaProperty.Register<UniverseGridSelector, int>(nameof(PageSize), 40);

    public static readonly StyledProperty<int> CurrentPageProperty =
        AvaloniaProperty.Register<UniverseGridSelector, int>(nameof(CurrentPage), 0);

    public static readonly StyledProperty<string?> SearchWatermarkProperty =
        AvaloniaProperty.Register<UniverseGridSelector, string?>(nameof(SearchWatermark));

    #endregion

    #region YADA

    public IEnumerable<object> Items {
        get => GetValue(ItemsProperty);
        set => SetValue(ItemsProperty, value);
    }

    public object? SelectedItem {
        get => GetValue(SelectedItemProperty);
        set => SetValue(SelectedItemProperty, value);
    }

    public ICommand? SelectCommand {
        get => GetValue(SelectCommandProperty);
        set => SetValue(SelectCommandProperty, value);
    }

    public int Columns {
        get => GetValue(ColumnsProperty);
        set => SetValue(ColumnsProperty, value);
    }

    public int PageSize {
        get => GetValue(PageSizeProperty);
        set => SetValue(PageSizeProperty, value);
    }

    public int CurrentPage {
        get => GetValue(CurrentPageProperty);
        set => SetValue(CurrentPageProperty, value);
    }

    public string? SearchWatermark {
        get => GetValue(SearchWatermarkProperty);
        set => SetValue(SearchWatermarkProperty, value);
    }

    /// <summary>
    /// PageItems and the CanGo flags are read-only direct properties. Only UpdatePageItems sets
    /// them, and it raises change notifications for bindings.
    /// </summary>
    private IEnumerable<object> _pageItems = [];
    public IEnumerable<object> PageItems {
        get => _pageItems;
        private set => SetAndRaise(PageItemsProperty, ref _pageItems, value);
    }

    public static readonly DirectProperty<UniverseGridSelector, IEnumerable<object>>  PageItemsProperty =
        AvaloniaProperty.RegisterDirect<UniverseGridSelector, IEnumerable<object>>(
            nameof(PageItems), 
            o => o.PageItems);

    private bool _canGoBack;
    public bool CanGoBack {
        get => _canGoBack;
        private set => SetAndRaise(CanGoBackProperty, ref _canGoBack, value);
    }

    public static readonly DirectProperty<UniverseGridSelector, bool> CanGoBackProperty =
        AvaloniaProperty.RegisterDirect<UniverseGridSelector, bool>(
            nameof(CanGoBack), 
            o => o.CanGoBack);

    private bool _canGoForward;
    public bool CanGoForward {
        get => _canGoForward;
        private set => SetAndRaise(CanGoForwardProperty, ref _canGoForward, value);
    }

    public static readonly DirectProperty<UniverseGridSelector, bool> CanGoForwardProperty =
        AvaloniaProperty.RegisterDirect<UniverseGridSelector, bool>(
            nameof(CanGoForward), 
            o => o.CanGoForward);

    public ICommand PrevPageCommand { get; }
    public ICommand NextPageCommand { get; }

    #endregion

    #region TemplateParts

    private const string PART_SearchBox = "PART_SearchBox";
    private TextBox? _searchBox;

    #endregion

    #region CTOR

    public UniverseGridSelector() {
        // The commands can always execute. The bounds checks inside make a press on the first or
        // last page do nothing.
        PrevPageCommand = ReactiveCommand.Create(() => {
            if (CurrentPage > 0) {
                CurrentPage--;
            }
        });
        NextPageCommand = ReactiveCommand.Create(() => {
            // Example: 85 items and PageSize 40 give 3 pages, so next stops at page index 2.
            var total = GetTotalPages();
            if (CurrentPage < total - 1) {
                CurrentPage++;
            }
        });
    }

    #endregion

    #region PUBLIC METHODS

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e) {
        base.OnApplyTemplate(e);

        _searchBox = e.NameScope.Find<TextBox>(PART_SearchBox);
        if (_searchBox != null) {
            // The key handler is attached to whichever search box the current template supplies.
            _searchBox.KeyDown += OnSearchKeyDown;
        }

        UpdatePageItems();
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change) {
        base.OnPropertyChanged(change);

        // These three properties feed the page slice. Other property changes leave PageItems as it
        // is.
        if (change.Property == ItemsProperty
            || change.Property == CurrentPageProperty
            || change.Property == PageSizeProperty) {
            UpdatePageItems();
        }
    }

    #endregion

    #region HANDLERS

    private void OnSearchKeyDown(object? sender, KeyEventArgs e) {
        if (e.Key != Key.Enter || _searchBox == null) {
            return;
        }

        // Example: "45" with PageSize 40 gives index 44 on page 44 / 40 = 1. Page 1 is shown, and
        // SelectCommand runs with the 45th item. Text that is not a number, is below 1, or is past
        // the last item returns early and leaves the text in the box.
        var text = _searchBox.Text?.Trim() ?? string.Empty;

        if (!int.TryParse(text, out var number) || number < 1) {
            return;
        }

        var items = Items.ToList();
        var index = number - 1;

        if (index < 0 || index >= items.Count) {
            return;
        }

        var page = index / PageSize;
        // Setting the page first recomputes PageItems through OnPropertyChanged before the command
        // runs. The box is cleared only after a successful jump.
        CurrentPage = page;

        var item = items[index];
        SelectCommand?.Execute(item);
        _searchBox.Text = string.Empty;
    }

    #endregion

    #region PRIVATE METHODS

    private void UpdatePageItems() {
        var all = Items.ToList();
        // An empty list still counts as one page, so page 0 is valid and both CanGo flags end up
        // false.
        var totalPages = all.Count == 0 
            ? 1 
            : (int)Math.Ceiling(all.Count / (double)PageSize);

        if (CurrentPage >= totalPages && totalPages > 0) {
            // An out-of-range page is pulled back to the last page. For example, page 5 with 85
            // items becomes 2. This assignment re-enters UpdatePageItems through
            // OnPropertyChanged, and then this call carries on with the corrected page.
            CurrentPage = totalPages - 1;
        }

        PageItems = all
            .Skip(CurrentPage * PageSize)
            .Take(PageSize)
            .ToList();

        CanGoBack = CurrentPage > 0;
        CanGoForward = CurrentPage < totalPages - 1;
    }

    private int GetTotalPages() {
        // Uses the same count-based formula as UpdatePageItems, so the next command and
        // CanGoForward agree on the last page.
        var count = Items.ToList().Count;
        return count == 0 ? 1 : (int)Math.Ceiling(count / (double)PageSize);
    }

    #endregion
}
