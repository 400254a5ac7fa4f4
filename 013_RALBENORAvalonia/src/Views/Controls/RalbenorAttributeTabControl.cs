/*
 * A tab control that shows the selected tab's content in a separate host and mirrors the selected
 * tab's title, count, chip and toggle settings onto read-only properties that the template can
 * bind to. A change of selection runs UpdateSelectedContent, which disposes the subscriptions to
 * the previous tab and subscribes to the new one, so only one tab feeds the mirrored properties at
 * a time. A shared toggle found in the template is kept in two-way sync with the selected tab's
 * IsToggleChecked. Template application and changes to the item collection refresh the first/last
 * flags, the IsSelected states and availability. Items that are not RalbenorAttributeTabItem get
 * one as their container, with the item as its DataContext.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Presenters;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace RALBENOR.Avalonia.Views.Controls
{
    /// <summary>
    /// Only the content host and toggle are looked up in OnApplyTemplate; if either is absent, Find
    /// yields null and the code that uses it returns early.
    /// </summary>
    [TemplatePart("PART_ItemsPresenter", typeof(ItemsPresenter))]
    [TemplatePart("PART_SelectedContentHost", typeof(ContentPresenter))]
    [TemplatePart("PART_Toggle", typeof(RalbenorToggle))]
    public class RalbenorAttributeTabControl : SelectingItemsControl
    {
        private ContentPresenter _selectedContentHost;
        private RalbenorToggle _toggle;
        /// <summary>
        /// These handles belong to the currently selected tab and are replaced on every selection
        /// change, so a previously selected tab can no longer write into the mirrored properties.
        /// </summary>
        private IDisposable _selectedContentSubscription;
        private IDisposable _selectedTitleSubscription;
        private IDisposable _selectedCountSubscription;
        private IDisposable _selectedChipSubscription;
        /// <summary>
        /// These toggle sync handles are created by SyncToggleWithSelectedItem and disposed by it
        /// or by ClearToggleSync.
        /// </summary>
        private IDisposable _toggleToItemSubscription;
        private IDisposable _itemToToggleSubscription;
        private IDisposable _toggleLiveOverrideSubscription;
        /// <summary>
        /// This is the tab that toggle changes are written back to; while it is null, the toggle
        /// observer does nothing.
        /// </summary>
        private RalbenorAttributeTabItem _currentToggleTarget;

        /// <summary>
        /// Only these class names are ever applied to the toggle, and any other color class on a
        /// tab is ignored.
        /// </summary>
        private static readonly string[] ValidToggleColorClasses = 
        {
            "oscillator", "audio", "midi", "emublue"
        };

        public static readonly DirectProperty<RalbenorAttributeTabControl, object> SelectedContentProperty =
            AvaloniaProperty.RegisterDirect<RalbenorAttributeTabControl, object>(
                nameof(SelectedContent),
                o => o.SelectedContent);

        private object _selectedContent;

        public static readonly DirectProperty<RalbenorAttributeTabControl, string> SelectedTitleProperty =
            AvaloniaProperty.RegisterDirect<RalbenorAttributeTabControl, string>(
                nameof(SelectedTitle),
                o => o.SelectedTitle);

        /// <summary>
        /// Maps a count to whether it is above zero, for example 3 gives true while 0 or -1 gives
        /// false.
        /// </summary>
        public static readonly IValueConverter IsPositive =
            new FuncValueConverter<int, bool>(count => count > 0);

        public static readonly DirectProperty<RalbenorAttributeTabControl, int> SelectedCountProperty =
            AvaloniaProperty.RegisterDirect<RalbenorAttributeTabControl, int>(
                nameof(SelectedCount),
                o => o.SelectedCount);

        private int _selectedCount;

        /// <summary>
        /// Holds the selected tab's chip, with an empty chip stored as null so that "" and null
        /// look the same to bindings.
        /// </summary>
        public static readonly DirectProperty<RalbenorAttributeTabControl, string> SelectedChipProperty =
            AvaloniaProperty.RegisterDirect<RalbenorAttributeTabControl, string>(
                nameof(SelectedChip),
                o => o.SelectedChip);

        private string _selectedChip;

        public static readonly DirectProperty<RalbenorAttributeTabControl, bool> SelectedShowToggleProperty =
            AvaloniaProperty.RegisterDirect<RalbenorAttributeTabControl, bool>(
                nameof(SelectedShowToggle),
                o => o.SelectedShowToggle);

        private bool _selectedShowToggle;

        public static readonly DirectProperty<RalbenorAttributeTabControl, string> SelectedToggleColorClassProperty =
            AvaloniaProperty.RegisterDirect<RalbenorAttributeTabControl, string>(
                nameof(SelectedToggleColorClass),
                o => o.SelectedToggleColorClass);

        public static readonly DirectProperty<RalbenorAttributeTabControl, bool> IsSelectedUnavailableProperty =
            AvaloniaProperty.RegisterDirect<RalbenorAttributeTabControl, bool>(
                nameof(IsSelectedUnavailable),
                o => o.IsSelectedUnavailable);

        private bool _isSelectedUnavailable;

        /// <summary>
        /// These start empty rather than null, so bindings see an empty string before any selection
        /// has happened.
        /// </summary>
        private string _selectedTitle = string.Empty;
        private string _selectedToggleColorClass = string.Empty;
        public static readonly StyledProperty<object> UnavailableContentProperty =
            AvaloniaProperty.Register<RalbenorAttributeTabControl, object>(nameof(UnavailableContent));

        public static readonly StyledProperty<string> UnavailableTipProperty =
            AvaloniaProperty.Register<RalbenorAttributeTabControl, string>(nameof(UnavailableTip));

        public static readonly StyledProperty<object> NoticeProperty =
            AvaloniaProperty.Register<RalbenorAttributeTabControl, object>(nameof(Notice));

        public static readonly StyledProperty<IBrush> TabStripBackgroundProperty =
            AvaloniaProperty.Register<RalbenorAttributeTabControl, IBrush>(nameof(TabStripBackground));

        public static readonly StyledProperty<IBrush> SelectedTabBackgroundProperty =
            AvaloniaProperty.Register<RalbenorAttributeTabControl, IBrush>(nameof(SelectedTabBackground));

        public static readonly StyledProperty<IBrush> UnselectedTabBackgroundProperty =
            AvaloniaProperty.Register<RalbenorAttributeTabControl, IBrush>(nameof(UnselectedTabBackground));

        public static readonly StyledProperty<IBrush> UnselectedIconColorProperty =
            AvaloniaProperty.Register<RalbenorAttributeTabControl, IBrush>(nameof(UnselectedIconColor));

        public static readonly StyledProperty<IBrush> SelectedIconColorProperty =
            AvaloniaProperty.Register<RalbenorAttributeTabControl, IBrush>(nameof(SelectedIconColor));

        /// <summary>
        /// The tab width and tab height both default to 44.
        /// </summary>
        public static readonly StyledProperty<double> TabWidthProperty =
            AvaloniaProperty.Register<RalbenorAttributeTabControl, double>(nameof(TabWidth), 44.0);

        public static readonly StyledProperty<double> TabHeightProperty =
            AvaloniaProperty.Register<RalbenorAttributeTabControl, double>(nameof(TabHeight), 44.0);

        /// <summary>
        /// CornerRadius takes top-left, top-right, bottom-right, bottom-left, so tabs are rounded
        /// on their left side and the content area on every corner but the top-left.
        /// </summary>
        public static readonly StyledProperty<CornerRadius> TabCornerRadiusProperty =
            AvaloniaProperty.Register<RalbenorAttributeTabControl, CornerRadius>(nameof(TabCornerRadius), new CornerRadius(4, 0, 0, 4));

        public static readonly StyledProperty<IBrush> ContentBackgroundProperty =
            AvaloniaProperty.Register<RalbenorAttributeTabControl, IBrush>(nameof(ContentBackground));

        public static readonly StyledProperty<CornerRadius> ContentCornerRadiusProperty =
            AvaloniaProperty.Register<RalbenorAttributeTabControl, CornerRadius>(nameof(ContentCornerRadius), new CornerRadius(0, 4, 4, 4));

        public static readonly StyledProperty<Thickness> ContentPaddingProperty =
            AvaloniaProperty.Register<RalbenorAttributeTabControl, Thickness>(nameof(ContentPadding), new Thickness(8));

        public static readonly StyledProperty<double> TitleFontSizeProperty =
            AvaloniaProperty.Register<RalbenorAttributeTabControl, double>(nameof(TitleFontSize), 14.0);

        public static readonly StyledProperty<IBrush> TitleForegroundProperty =
            AvaloniaProperty.Register<RalbenorAttributeTabControl, IBrush>(nameof(TitleForeground));

        static RalbenorAttributeTabControl()
        {
            // AlwaysSelected makes the base selection keep one item selected whenever items exist.
            SelectionModeProperty.OverrideDefaultValue<RalbenorAttributeTabControl>(SelectionMode.AlwaysSelected);

            // A change to any of these brushes or radii triggers a redraw.
            AffectsRender<RalbenorAttributeTabControl>(
                TabStripBackgroundProperty,
                ContentBackgroundProperty,
                SelectedTabBackgroundProperty,
                UnselectedTabBackgroundProperty,
                UnselectedIconColorProperty,
                SelectedIconColorProperty,
                TabCornerRadiusProperty,
                ContentCornerRadiusProperty);

            // Content is refreshed first, which also refreshes IsSelected and availability, and
            // the first/last flags follow after it.
            SelectedItemProperty.Changed.AddClassHandler<RalbenorAttributeTabControl>((control, e) =>
            {
                control.UpdateSelectedContent();
                control.UpdateItemPositions();
            });
        }

        public RalbenorAttributeTabControl()
        {
            // Runs on every add, remove or reset of the items.
            ItemsView.CollectionChanged += (_, _) =>
            {
                UpdateItemPositions();
                // Picks the first tab once items exist and nothing is selected. For example,
                // adding a tab to an empty control sets SelectedIndex to 0, and the selection
                // handler then loads its content.
                if (SelectedIndex < 0 && ItemCount > 0)
                {
                    SelectedIndex = 0;
                }
                UpdateSelectionStates();
                UpdateAvailability();
            };
        }

        /// <summary>
        /// Selection may have been set before the template existed, and UpdateSelectedContent
        /// returned early then, so every update is re-run here once the parts are known.
        /// </summary>
        protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
        {
            base.OnApplyTemplate(e);
            _selectedContentHost = e.NameScope.Find<ContentPresenter>("PART_SelectedContentHost");
            _toggle = e.NameScope.Find<RalbenorToggle>("PART_Toggle");
            UpdateSelectedContent();
            UpdateItemPositions();
            UpdateSelectionStates();
            UpdateAvailability();
        }

        /// <summary>
        /// Called only for items that NeedsContainerOverride reports as needing a wrapper.
        /// </summary>
        protected override Control CreateContainerForItemOverride(object item, int index, object recycleKey)
        {
            return new RalbenorAttributeTabItem();
        }

        /// <summary>
        /// Items that are already RalbenorAttributeTabItem serve as their own containers; any other item
        /// is wrapped in a new one.
        /// </summary>
        protected override bool NeedsContainerOverride(object item, int index, out object recycleKey)
        {
            recycleKey = null;
            return item is not RalbenorAttributeTabItem;
        }

        /// <summary>
        /// Prepares a container for its item and sets its first/last flags.
        /// </summary>
        protected override void PrepareContainerForItemOverride(Control container, object item, int index)
        {
            base.PrepareContainerForItemOverride(container, item, index);

            if (container is RalbenorAttributeTabItem tabItem)
            {
                // DataContext is set only for wrapped data items, so a tab item that is its own
                // container keeps its own DataContext.
                if (item is not RalbenorAttributeTabItem)
                {
                    tabItem.DataContext = item;
                }
                // The flags set here use the count at prepare time, and they can go stale as items
                // are added later, which is why CollectionChanged recomputes every position.
                UpdateItemPosition(tabItem, index);
            }
        }

        /// <summary>
        /// Resets the flags so that a container that is reused does not keep a stale first/last
        /// look.
        /// </summary>
        protected override void ClearContainerForItemOverride(Control container)
        {
            base.ClearContainerForItemOverride(container);

            if (container is RalbenorAttributeTabItem tabItem)
            {
                tabItem.IsFirst = false;
                tabItem.IsLast = false;
            }
        }

        /// <summary>
        /// Selects the given tab by its container index; a tab that is not a container of this
        /// control gives -1 and is ignored.
        /// </summary>
        public void SelectItem(RalbenorAttributeTabItem item)
        {
            var index = IndexFromContainer(item);
            if (index >= 0)
            {
                SelectedIndex = index;
            }
        }

        /// <summary>
        /// Rebinds all selected-tab state. It disposes the old subscriptions, resets the mirrored
        /// values and then subscribes to the new selection. Without a content host it stops after
        /// the reset.
        /// </summary>
        private void UpdateSelectedContent()
        {
            _selectedContentSubscription?.Dispose();
            _selectedContentSubscription = null;

            _selectedTitleSubscription?.Dispose();
            _selectedTitleSubscription = null;

            _selectedCountSubscription?.Dispose();
            _selectedCountSubscription = null;
            // Count and chip are reset before resubscribing, so a data item or an empty selection
            // leaves them at 0 and null instead of keeping the previous tab's values.
            SelectedCount = 0;

            _selectedChipSubscription?.Dispose();
            _selectedChipSubscription = null;
            SelectedChip = null;

            // IsSelected and availability are refreshed even when no template has been applied
            // yet.
            UpdateSelectionStates();
            UpdateAvailability();

            if (_selectedContentHost == null)
                return;

            var selectedItem = SelectedItem;

            // A tab item that is itself the selected item provides its content, title, count, chip
            // and toggle settings.
            if (selectedItem is RalbenorAttributeTabItem tabItem)
            {
                _selectedContentHost.Content = tabItem.Content;
                SelectedContent = tabItem.Content;
                SelectedShowToggle = tabItem.ShowToggle;
                SelectedToggleColorClass = tabItem.ToggleColorClass;
                UpdateToggleColorClass(tabItem.ToggleColorClass);
                SyncToggleWithSelectedItem(tabItem);

                // GetObservable emits the current value as soon as it is subscribed, so the title,
                // count and chip of the new tab are applied right away and then follow later
                // changes.
                _selectedTitleSubscription = tabItem.GetObservable(RalbenorAttributeTabItem.TitleProperty)
                    .Subscribe(title => SelectedTitle = title);

                _selectedCountSubscription = tabItem.GetObservable(RalbenorAttributeTabItem.CountProperty)
                    .Subscribe(count => SelectedCount = count);

                _selectedChipSubscription = tabItem.GetObservable(RalbenorAttributeTabItem.ChipProperty)
                    .Subscribe(chip => SelectedChip = string.IsNullOrEmpty(chip) ? null : chip);

                // Tracks later changes to the tab's Content so the host and SelectedContent follow
                // it.
                _selectedContentSubscription = tabItem
                    .GetObservable(ContentControl.ContentProperty)
                    .Subscribe(content =>
                    {
                        _selectedContentHost.Content = content;
                        SelectedContent = content;
                    });
            }
            else if (selectedItem != null)
            {
                // A selected data item, for example an item wrapped in a generated container, is
                // shown directly as content, with no title and no toggle.
                _selectedContentHost.Content = selectedItem;
                SelectedContent = selectedItem;
                SelectedTitle = string.Empty;
                SelectedShowToggle = false;
                SelectedToggleColorClass = string.Empty;
                UpdateToggleColorClass(string.Empty);
                ClearToggleSync();
            }
            else
            {
                // With nothing selected, the host is emptied and the toggle is detached.
                _selectedContentHost.Content = null;
                SelectedContent = null;
                SelectedTitle = string.Empty;
                SelectedShowToggle = false;
                SelectedToggleColorClass = string.Empty;
                UpdateToggleColorClass(string.Empty);
                ClearToggleSync();
            }
        }

        /// <summary>
        /// Removes all four allowed classes and then adds the given one if it is allowed. For
        /// example, "audio" leaves the toggle with only the audio class, while "foo" or an empty
        /// string leaves it with none.
        /// </summary>
        private void UpdateToggleColorClass(string colorClass)
        {
            if (_toggle == null)
                return;

            foreach (var validClass in ValidToggleColorClasses)
            {
                _toggle.Classes.Remove(validClass);
            }

            if (!string.IsNullOrEmpty(colorClass) && ValidToggleColorClasses.Contains(colorClass))
            {
                _toggle.Classes.Add(colorClass);
            }
        }

        /// <summary>
        /// Links the template toggle to one tab in both directions. The old links are disposed
        /// first, and without a toggle the target stays null.
        /// </summary>
        private void SyncToggleWithSelectedItem(RalbenorAttributeTabItem tabItem)
        {
            _toggleToItemSubscription?.Dispose();
            _itemToToggleSubscription?.Dispose();
            _toggleLiveOverrideSubscription?.Dispose();
            _toggleToItemSubscription = null;
            _itemToToggleSubscription = null;
            _toggleLiveOverrideSubscription = null;
            _currentToggleTarget = null;

            if (_toggle == null)
                return;

            _currentToggleTarget = tabItem;
            // The toggle takes the tab's state before the write-back observer is attached, so the
            // observer's first emission matches the tab and causes no write.
            _toggle.IsChecked = tabItem.IsToggleChecked;
            _toggleToItemSubscription = _toggle.GetObservable(ToggleButton.IsCheckedProperty)
                .Subscribe(isChecked =>
                {
                    // An indeterminate (null) state is not written back, and the inequality check
                    // avoids a redundant write that would echo back through the item-to-toggle
                    // observer.
                    if (_currentToggleTarget != null && isChecked.HasValue && _currentToggleTarget.IsToggleChecked != isChecked.Value)
                    {
                        // SetCurrentValue changes the value without replacing any binding set on
                        // the tab's property.
                        _currentToggleTarget.SetCurrentValue(RalbenorAttributeTabItem.IsToggleCheckedProperty, isChecked.Value);
                    }
                });

            // The liveOverride class on the toggle follows the tab's IsToggleLiveOverride.
            _toggleLiveOverrideSubscription = tabItem.GetObservable(RalbenorAttributeTabItem.IsToggleLiveOverrideProperty)
                .Subscribe(held => _toggle.Classes.Set("liveOverride", held));

            _itemToToggleSubscription = tabItem.GetObservable(RalbenorAttributeTabItem.IsToggleCheckedProperty)
                .Subscribe(isChecked =>
                {
                    // The inequality check ends the round trip, since a value set here comes back
                    // through the toggle observer and finds the tab already equal.
                    if (_toggle != null && _toggle.IsChecked != isChecked)
                    {
                        _toggle.IsChecked = isChecked;
                    }
                });
        }

        /// <summary>
        /// Detaches the toggle from any tab and removes the liveOverride class that a previous tab
        /// may have left on it.
        /// </summary>
        private void ClearToggleSync()
        {
            _toggleToItemSubscription?.Dispose();
            _itemToToggleSubscription?.Dispose();
            _toggleLiveOverrideSubscription?.Dispose();
            _toggleToItemSubscription = null;
            _itemToToggleSubscription = null;
            _toggleLiveOverrideSubscription = null;
            _currentToggleTarget = null;
            _toggle?.Classes.Set("liveOverride", false);
        }

        /// <summary>
        /// Sets IsSelected on each container from SelectedIndex; an index with no
        /// RalbenorAttributeTabItem container is skipped.
        /// </summary>
        private void UpdateSelectionStates()
        {
            var selectedIndex = SelectedIndex;
            var itemCount = ItemCount;

            for (int i = 0; i < itemCount; i++)
            {
                if (ContainerFromIndex(i) is RalbenorAttributeTabItem item)
                {
                    item.IsSelected = (i == selectedIndex);
                }
            }
        }

        /// <summary>
        /// Works in two passes. The first pass finds whether any tab is available, and the second
        /// marks unavailable tabs only when an available one exists. For example, with three tabs
        /// where only the second is available, the first and third get true; when none is
        /// available, all get false.
        /// </summary>
        internal void UpdateAvailability()
        {
            var itemCount = ItemCount;
            var hasAvailable = false;
            for (int i = 0; i < itemCount; i++)
            {
                if (ContainerFromIndex(i) is RalbenorAttributeTabItem tab && tab.IsAvailable)
                {
                    hasAvailable = true;
                    break;
                }
            }

            for (int i = 0; i < itemCount; i++)
            {
                if (ContainerFromIndex(i) is RalbenorAttributeTabItem tab)
                {
                    tab.SetNotOnSelection(!tab.IsAvailable && hasAvailable);
                }
            }

            // Only a selected tab item can be unavailable; a selected data item or an empty
            // selection yields false.
            var selected = SelectedItem as RalbenorAttributeTabItem;
            IsSelectedUnavailable = selected != null && !selected.IsAvailable;
        }

        /// <summary>
        /// Recomputes the first/last flags of every container against the current item count.
        /// </summary>
        private void UpdateItemPositions()
        {
            var itemCount = ItemCount;
            for (int i = 0; i < itemCount; i++)
            {
                if (ContainerFromIndex(i) is RalbenorAttributeTabItem tabItem)
                {
                    UpdateItemPosition(tabItem, i);
                }
            }
        }

        /// <summary>
        /// With three items, index 0 is first and index 2 is last; a single item is both.
        /// </summary>
        private void UpdateItemPosition(RalbenorAttributeTabItem tabItem, int index)
        {
            tabItem.IsFirst = index == 0;
            tabItem.IsLast = index == ItemCount - 1;
        }

        /// <summary>
        /// The mirrored properties have private setters and are written only by the update methods
        /// above; SetAndRaise raises a change only when the value actually differs.
        /// </summary>
        public object SelectedContent
        {
            get => _selectedContent;
            private set => SetAndRaise(SelectedContentProperty, ref _selectedContent, value);
        }

        public string SelectedTitle
        {
            get => _selectedTitle;
            private set => SetAndRaise(SelectedTitleProperty, ref _selectedTitle, value);
        }

        public int SelectedCount
        {
            get => _selectedCount;
            private set => SetAndRaise(SelectedCountProperty, ref _selectedCount, value);
        }

        public string SelectedChip
        {
            get => _selectedChip;
            private set => SetAndRaise(SelectedChipProperty, ref _selectedChip, value);
        }

        public bool SelectedShowToggle
        {
            get => _selectedShowToggle;
            private set => SetAndRaise(SelectedShowToggleProperty, ref _selectedShowToggle, value);
        }

        public string SelectedToggleColorClass
        {
            get => _selectedToggleColorClass;
            private set => SetAndRaise(SelectedToggleColorClassProperty, ref _selectedToggleColorClass, value);
        }

        public bool IsSelectedUnavailable
        {
            get => _isSelectedUnavailable;
            private set => SetAndRaise(IsSelectedUnavailableProperty, ref _isSelectedUnavailable, value);
        }

        /// <summary>
        /// The styled properties below hold no logic of their own here and are read by the template
        /// and styles.
        /// </summary>
        public object UnavailableContent
        {
            get => GetValue(UnavailableContentProperty);
            set => SetValue(UnavailableContentProperty, value);
        }

        public string UnavailableTip
        {
            get => GetValue(UnavailableTipProperty);
            set => SetValue(UnavailableTipProperty, value);
        }

        public object Notice
        {
            get => GetValue(NoticeProperty);
            set => SetValue(NoticeProperty, value);
        }

        public IBrush TabStripBackground
        {
            get => GetValue(TabStripBackgroundProperty);
            set => SetValue(TabStripBackgroundProperty, value);
        }

        public IBrush SelectedTabBackground
        {
            get => GetValue(SelectedTabBackgroundProperty);
            set => SetValue(SelectedTabBackgroundProperty, value);
        }

        public IBrush UnselectedTabBackground
        {
            get => GetValue(UnselectedTabBackgroundProperty);
            set => SetValue(UnselectedTabBackgroundProperty, value);
        }

        public IBrush UnselectedIconColor
        {
            get => GetValue(UnselectedIconColorProperty);
            set => SetValue(UnselectedIconColorProperty, value);
        }

        public IBrush SelectedIconColor
        {
            get => GetValue(SelectedIconColorProperty);
            set => SetValue(SelectedIconColorProperty, value);
        }

        /// <summary>
        /// Holds the width of each tab, 44 unless set.
        /// </summary>
        public double TabWidth
        {
            get => GetValue(TabWidthProperty);
            set => SetValue(TabWidthProperty, value);
        }

        public double TabHeight
        {
            get => GetValue(TabHeightProperty);
            set => SetValue(TabHeightProperty, value);
        }

        /// <summary>
        /// Holds the corner radius of each tab, which by default rounds the left side only.
        /// </summary>
        public CornerRadius TabCornerRadius
        {
            get => GetValue(TabCornerRadiusProperty);
            set => SetValue(TabCornerRadiusProperty, value);
        }

        public IBrush ContentBackground
        {
            get => GetValue(ContentBackgroundProperty);
            set => SetValue(ContentBackgroundProperty, value);
        }

        public CornerRadius ContentCornerRadius
        {
            get => GetValue(ContentCornerRadiusProperty);
            set => SetValue(ContentCornerRadiusProperty, value);
        }

        public Thickness ContentPadding
        {
            get => GetValue(ContentPaddingProperty);
            set => SetValue(ContentPaddingProperty, value);
        }

        public double TitleFontSize
        {
            get => GetValue(TitleFontSizeProperty);
            set => SetValue(TitleFontSizeProperty, value);
        }

        public IBrush TitleForeground
        {
            get => GetValue(TitleForegroundProperty);
            set => SetValue(TitleForegroundProperty, value);
        }
    }
}
