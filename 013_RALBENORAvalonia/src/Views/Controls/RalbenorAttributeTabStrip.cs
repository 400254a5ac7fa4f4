/*
 * Wraps a ListBox found in its template as "PART_ListBox" and keeps its own SelectedIndex and
 * SelectedItem in step with it. The list box's SelectionChanged copies index and item out. A
 * change to SelectedIndex is pushed back in. Before a template is applied there is no list box, so
 * SelectedIndex is only stored and is synced when OnApplyTemplate runs. ItemsSource, TabSize and
 * IconSize are not read in this class.
 */
using System.Collections;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace RALBENOR.Avalonia.Views.Controls;

public class RalbenorAttributeTabStrip : TemplatedControl
{
    /// <summary>
    /// Null until a template is applied, or if the template has no "PART_ListBox"; every use checks
    /// for null.
    /// </summary>
    private ListBox? _listBox;

    /// <summary>
    /// Defaults to null even though the declared type is non-nullable.
    /// </summary>
    public static readonly StyledProperty<IEnumerable> ItemsSourceProperty =
        AvaloniaProperty.Register<RalbenorAttributeTabStrip, IEnumerable>(nameof(ItemsSource), null!);

    public static readonly StyledProperty<int> SelectedIndexProperty =
        AvaloniaProperty.Register<RalbenorAttributeTabStrip, int>(nameof(SelectedIndex), 0);

    /// <summary>
    /// Updated from the list box's selection, but setting it directly does not change the list box;
    /// only SelectedIndex is pushed back.
    /// </summary>
    public static readonly DirectProperty<RalbenorAttributeTabStrip, object?> SelectedItemProperty =
        AvaloniaProperty.RegisterDirect<RalbenorAttributeTabStrip, object?>(
            nameof(SelectedItem), o => o.SelectedItem, (o, v) => o.SelectedItem = v);

    private object? _selectedItem;

    public static readonly StyledProperty<double> TabSizeProperty =
        AvaloniaProperty.Register<RalbenorAttributeTabStrip, double>(nameof(TabSize), 44.0);

    public static readonly StyledProperty<double> IconSizeProperty =
        AvaloniaProperty.Register<RalbenorAttributeTabStrip, double>(nameof(IconSize), 18.0);

    static RalbenorAttributeTabStrip()
    {
        AffectsRender<RalbenorAttributeTabStrip>(SelectedIndexProperty);
    }

    public IEnumerable ItemsSource
    {
        get => GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public int SelectedIndex
    {
        get => GetValue(SelectedIndexProperty);
        set => SetValue(SelectedIndexProperty, value);
    }

    public object? SelectedItem
    {
        get => _selectedItem;
        set => SetAndRaise(SelectedItemProperty, ref _selectedItem, value);
    }

    public double TabSize
    {
        get => GetValue(TabSizeProperty);
        set => SetValue(TabSizeProperty, value);
    }

    public double IconSize
    {
        get => GetValue(IconSizeProperty);
        set => SetValue(IconSizeProperty, value);
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);

        if (_listBox != null)
        {
            // Detaches from the previous list box so a re-templated strip stops reacting to the
            // old one's selection.
            _listBox.SelectionChanged -= OnListBoxSelectionChanged;
        }

        _listBox = e.NameScope.Find<ListBox>("PART_ListBox");

        if (_listBox != null)
        {
            _listBox.SelectionChanged += OnListBoxSelectionChanged;

            // Sync initial state
            if (SelectedIndex >= 0 && _listBox.ItemCount > SelectedIndex)
            {
                // Pushed only when the index fits the list box's item count. For example,
                // SelectedIndex 3 with 2 items leaves the list box's selection unchanged.
                _listBox.SelectedIndex = SelectedIndex;
            }
        }
    }

    private void OnListBoxSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_listBox != null)
        {
            // Setting SelectedIndex runs OnPropertyChanged, which sees the list box already holds
            // that index and skips writing it back, so the update does not loop.
            SelectedIndex = _listBox.SelectedIndex;
            SelectedItem = _listBox.SelectedItem;
        }
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == SelectedIndexProperty && _listBox != null)
        {
            var newIndex = change.GetNewValue<int>();
            if (_listBox.SelectedIndex != newIndex)
            {
                _listBox.SelectedIndex = newIndex;
            }
        }
    }
}
