/*
 * A templated control showing one fixture: a header, a row of header buttons and a set of faders.
 * Left presses are routed either to a header button (its command or the panel's context menu) or
 * to SelectionCommand as a FixtureClick carrying the panel's Guid and key modifiers. The
 * background follows the selected, spotlit and group-member flags in a fixed priority, using theme
 * brushes that are looked up lazily and have hardcoded fallbacks. Menu commands wrap the bindable
 * Delete, Rename and Map commands and pass the Guid to them. When SizeFromMetrics is on, the size
 * comes from the fader count and FaderHeight rather than from the template.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reactive.Linq;
using System.Windows.Input;
using RALBENOR.Avalonia.Automation;
using RALBENOR.Avalonia.Views;
using RALBENOR.ViewModels.Show;
using ReactiveUI;
using System.Reactive;
using System.Reactive.Concurrency;
using Avalonia.Automation;
using Avalonia.Automation.Peers;

namespace RALBENOR.Avalonia
{
    public class FixturePanel : TemplatedControl, IKeyedClick, IHeaderButtonHost
    {
        /// <summary>
        /// Found in OnApplyTemplate. It stays null before the template is applied, or if the
        /// template has no part with that name, and ClickPoint falls back in that case.
        /// </summary>
        private Border _header;

        // Theme-aware brush resolution. Falls back to the hardcoded colors if the
        // resource key is missing.
        private static readonly Lazy<Brush> _brushSelected = new(() =>
            GetThemeBrush("Surface.Active.Brush", new SolidColorBrush(Color.Parse("#ff14323f"))));
        /// <summary>
        /// Each Lazy resolves once, on first access, against the theme variant active at that
        /// moment. A later theme switch does not re-resolve these brushes, because Lazy caches the
        /// first value.
        /// </summary>
        private static readonly Lazy<Brush> _brushUnselected = new(() =>
            GetThemeBrush("Surface.Primary.Brush", new SolidColorBrush(Color.Parse("#ff232527"))));
        /// <summary>
        /// Pushed onto every header button's Foreground while the panel is selected, and cleared
        /// when it is not.
        /// </summary>
        private static readonly Lazy<Brush> _brushHeaderSelectedText = new(() =>
            GetThemeBrush("Text.Primary.Brush", new SolidColorBrush(Colors.White)));

        // Group-sync visual states. Render over BRUSH_UNSELECTED when a fixture
        // is in the hovered/active sync group.
        private static readonly Lazy<Brush> _brushGroupMember = new(() =>
            GetThemeBrush("Accent.Primary.10.Brush", new SolidColorBrush(Color.Parse("#1a0ea5df"))));
        private static readonly Lazy<Brush> _brushSpotlit = new(() =>
            GetThemeBrush("Accent.Primary.25.Brush", new SolidColorBrush(Color.Parse("#400ea5df"))));

        /// <summary>
        /// Reading either accessor forces resolution, so the first read should happen after
        /// Application.Current exists, or the fallback is cached for good.
        /// </summary>
        public static Brush BRUSH_SELECTED => _brushSelected.Value;
        public static Brush BRUSH_UNSELECTED => _brushUnselected.Value;

        /// <summary>
        /// Returns the fallback when there is no current Application, when the key is not found, or
        /// when the resource found is not a Brush (for example a Color under that key).
        /// </summary>
        private static Brush GetThemeBrush(string resourceKey, Brush fallback)
        {
            var app = Application.Current;
            if (app != null)
            {
                var theme = app.ActualThemeVariant;
                if (app.TryFindResource(resourceKey, theme, out var resource) && resource is Brush brush)
                    return brush;
            }
            return fallback;
        }

        public static readonly StyledProperty<int> IdProperty =
            AvaloniaProperty.Register<FixturePanel, int>(nameof(Id));

        public static readonly StyledProperty<Guid> GuidProperty =
            AvaloniaProperty.Register<FixturePanel, Guid>(nameof(Guid));

        public static readonly StyledProperty<string> FixtureNameProperty =
            AvaloniaProperty.Register<FixturePanel, string>(nameof(FixtureName));

        public static readonly StyledProperty<string> FixtureManufacturerProperty =
            AvaloniaProperty.Register<FixturePanel, string>(nameof(FixtureManufacturer));

        public static readonly StyledProperty<string> FixtureModeProperty =
            AvaloniaProperty.Register<FixturePanel, string>(nameof(FixtureMode));

        public static readonly StyledProperty<string> DmxAddressProperty =
            AvaloniaProperty.Register<FixturePanel, string>(nameof(DmxAddress));

        public static readonly StyledProperty<string> FixtureSizeProperty =
            AvaloniaProperty.Register<FixturePanel, string>(nameof(FixtureSize));

        /// <summary>
        /// The default of 135 feeds FixturePanelMetrics.PanelSize during measure, and changing it
        /// re-measures the panel.
        /// </summary>
        public static readonly StyledProperty<double> FaderHeightProperty =
            AvaloniaProperty.Register<FixturePanel, double>(nameof(FaderHeight), 135.0);

        /// <summary>
        /// The constructor sets this to an empty collection, but a binding may replace it,
        /// including with null.
        /// </summary>
        public static readonly StyledProperty<ObservableCollection<HeaderButtonViewModel>> HeaderButtonsProperty =
            AvaloniaProperty.Register<FixturePanel, ObservableCollection<HeaderButtonViewModel>>(nameof(HeaderButtons));

        public int Id
        {
            get => GetValue(IdProperty);
            set => SetValue(IdProperty, value);
        }

        public Guid Guid
        {
            get => GetValue(GuidProperty);
            set => SetValue(GuidProperty, value);
        }

        public string FixtureName
        {
            get => GetValue(FixtureNameProperty);
            set => SetValue(FixtureNameProperty, value);
        }

        public string FixtureManufacturer
        {
            get => GetValue(FixtureManufacturerProperty);
            set => SetValue(FixtureManufacturerProperty, value);
        }

        public string FixtureMode
        {
            get => GetValue(FixtureModeProperty);
            set => SetValue(FixtureModeProperty, value);
        }

        public string DmxAddress
        {
            get => GetValue(DmxAddressProperty);
            set => SetValue(DmxAddressProperty, value);
        }

        public string FixtureSize
        {
            get => GetValue(FixtureSizeProperty);
            set => SetValue(FixtureSizeProperty, value);
        }

        public double FaderHeight
        {
            get => GetValue(FaderHeightProperty);
            set => SetValue(FaderHeightProperty, value);
        }

        public ObservableCollection<HeaderButtonViewModel> HeaderButtons
        {
            get => GetValue(HeaderButtonsProperty);
            set => SetValue(HeaderButtonsProperty, value);
        }

        /// <summary>
        /// Bound from outside. MenuDeleteCommand invokes it with this panel's Guid as the
        /// parameter.
        /// </summary>
        public static readonly DirectProperty<FixturePanel, ICommand> DeleteCommandProperty =
            AvaloniaProperty.RegisterDirect<FixturePanel, ICommand>(
                nameof(DeleteCommand),
                panel => panel.DeleteCommand,
                (panel, command) => panel.DeleteCommand = command,
                enableDataValidation: true);

        private ICommand _deleteCommand;
        public ICommand DeleteCommand
        {
            get => _deleteCommand;
            set => SetAndRaise(DeleteCommandProperty, ref _deleteCommand, value);
        }
        /// <summary>
        /// Created once in the constructor. It stays enabled or disabled by mirroring
        /// DeleteCommand's CanExecute for the Guid.
        /// </summary>
        public ReactiveCommand<Unit, Unit> MenuDeleteCommand { get; }

        public static readonly DirectProperty<FixturePanel, ICommand> RenameCommandProperty =
            AvaloniaProperty.RegisterDirect<FixturePanel, ICommand>(
                nameof(RenameCommand),
                panel => panel.RenameCommand,
                (panel, command) => panel.RenameCommand = command,
                enableDataValidation: true);

        private ICommand _renameCommand;
        public ICommand RenameCommand
        {
            get => _renameCommand;
            set => SetAndRaise(RenameCommandProperty, ref _renameCommand, value);
        }
        public ReactiveCommand<Unit, Unit> MenuRenameCommand { get; }

        public static readonly DirectProperty<FixturePanel, ICommand> MapCommandProperty =
            AvaloniaProperty.RegisterDirect<FixturePanel, ICommand>(
                nameof(MapCommand),
                panel => panel.MapCommand,
                (panel, command) => panel.MapCommand = command,
                enableDataValidation: true);

        private ICommand _mapCommand;
        public ICommand MapCommand
        {
            get => _mapCommand;
            set => SetAndRaise(MapCommandProperty, ref _mapCommand, value);
        }
        public ReactiveCommand<Unit, Unit> MenuMapCommand { get; }

        /// <summary>
        /// Every press is marked handled, so it never bubbles to parent controls even when nothing
        /// acts on it. A hit on a header button takes precedence and returns early, so a right
        /// press there does nothing. Otherwise selection happens only when the direct source
        /// element's name contains "Fixture"; unnamed children of the header do not select.
        /// </summary>
        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            e.Handled = true;

            var p = e.Source as Control;
            var name = p?.Name;
            var headerButton = GetHeaderButtonClick(p);

            if (headerButton != null)
            {
                var pPoint = e.GetCurrentPoint(this);

                if (pPoint.Properties.IsLeftButtonPressed)
                {
                    ActivateHeaderButton(headerButton, p);
                }

                return;
            }

            if (name == null || !name.Contains("Fixture"))
                return;

            var point = e.GetCurrentPoint(this);

            if (point.Properties.IsLeftButtonPressed)
            {
                PressHeader(e.KeyModifiers);
            }
        }

        /// <summary>
        /// HandleClick runs for every button first. A menu button selects this panel (with no
        /// modifiers) if it is not already selected, then opens the menu. A plain button executes
        /// its Command without checking CanExecute, and a null Command is ignored.
        /// </summary>
        public void ActivateHeaderButton(HeaderButtonViewModel button, Control source)
        {
            button.HandleClick();

            if (button.IsMenuButton)
            {
                if (!IsSelected)
                    PressHeader(KeyModifiers.None);

                OpenHeaderContextMenu(source);
            }
            else
            {
                button.Command?.Execute(button.CommandParameter);
            }
        }

        /// <summary>
        /// Nothing happens while SelectionCommand is unbound. CanExecute is not consulted before
        /// Execute.
        /// </summary>
        private void PressHeader(KeyModifiers modifiers)
        {
            SelectionCommand?.Execute(new FixtureClick(Guid, modifiers));
        }

        /// <summary>
        /// The center of the header border in this panel's coordinates. TranslatePoint yields null
        /// when the two visuals share no ancestor, for example when the panel is not in a tree. The
        /// fallback is the panel's horizontal middle at half the metric header height: a width of
        /// 200 with a header height of 30 gives (100, 15).
        /// </summary>
        public Point ClickPoint
        {
            get
            {
                if (_header != null)
                {
                    var translated = _header.TranslatePoint(
                        new Point(_header.Bounds.Width / 2, _header.Bounds.Height / 2),
                        this);
                    if (translated != null)
                        return translated.Value;
                }

                return new Point(Bounds.Width / 2, FixturePanelMetrics.HeaderHeight / 2);
            }
        }

        /// <summary>
        /// Runs the same selection path as a left press on the header, but skips the hit test and
        /// the name check.
        /// </summary>
        public void ClickFromUser(KeyModifiers modifiers)
        {
            PressHeader(modifiers);
        }

        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new FixturePanelAutomationPeer(this);
        }

        /// <summary>
        /// Walks visual parents from the source up to, but not including, this panel. The first
        /// element named HeaderButtonClickArea or HeaderButtonIcon decides the result. If that
        /// element has no HeaderButtonViewModel, the walk stops and returns null instead of
        /// searching further up.
        /// </summary>
        private HeaderButtonViewModel GetHeaderButtonClick(Control source)
        {
            if (source == null)
                return null;

            for (var current = source;
                current != null && !ReferenceEquals(current, this);
                current = current.GetVisualParent() as Control)
            {
                if (current.Name == "HeaderButtonClickArea")
                {
                    if (current.DataContext is HeaderButtonViewModel clickButton)
                        return clickButton;
                    break;
                }

                if (current.Name == "HeaderButtonIcon")
                {
                    // The icon reads the view model from its logical Parent's DataContext, not
                    // from a visual parent.
                    if (current.Parent is Control iconParent &&
                        iconParent.DataContext is HeaderButtonViewModel iconButton)
                    {
                        return iconButton;
                    }
                    break;
                }
            }

            return null;
        }

        /// <summary>
        /// Uses the panel's own ContextMenu, not FaderContextMenu. It is anchored to the clicked
        /// element, or to the panel when no source is given, and does nothing if no menu is set.
        /// </summary>
        private void OpenHeaderContextMenu(Control placementTarget)
        {
            if (ContextMenu == null)
                return;

            ContextMenu.PlacementTarget = placementTarget ?? this;
            ContextMenu.Open(this);
        }

        public ContextMenu FaderContextMenu
        {
            get => GetValue(FaderContextMenuProperty);
            set => SetValue(FaderContextMenuProperty, value);
        }

        public static readonly StyledProperty<ContextMenu> FaderContextMenuProperty =
            AvaloniaProperty.Register<FixturePanel, ContextMenu>(nameof(FaderContextMenu));

        /// <summary>
        /// These three flags are direct properties; each change recomputes the background in
        /// OnPropertyChanged.
        /// </summary>
        public static readonly DirectProperty<FixturePanel, bool> IsGroupMemberProperty =
               AvaloniaProperty.RegisterDirect<FixturePanel, bool>(nameof(IsGroupMember), o => o.IsGroupMember, (o, v) => o.IsGroupMember = v);
        private bool _isGroupMember;

        public static readonly DirectProperty<FixturePanel, bool> IsSpotlitProperty =
            AvaloniaProperty.RegisterDirect<FixturePanel, bool>(nameof(IsSpotlit), o => o.IsSpotlit, (o, v) => o.IsSpotlit = v);
        private bool _isSpotlit;

        public static readonly DirectProperty<FixturePanel, bool> IsSelectedProperty =
               AvaloniaProperty.RegisterDirect<FixturePanel, bool>(nameof(IsSelected), o => o.IsSelected, (o, v) => o.IsSelected = v);
        private bool _isSelected;

        public static readonly DirectProperty<FixturePanel, ICommand> SelectionCommandProperty =
               AvaloniaProperty.RegisterDirect<FixturePanel, ICommand>(nameof(SelectionCommand), FixturePanel => FixturePanel.SelectionCommand, (FixturePanel, command) => FixturePanel.SelectionCommand = command, enableDataValidation: true);

        private ICommand _selectionCommand;
        public ICommand SelectionCommand
        {
            get => _selectionCommand;
            set => SetAndRaise(SelectionCommandProperty, ref _selectionCommand, value);
        }

        public static readonly DirectProperty<FixturePanel, IList<IFaderViewModel>> FadersProperty =
               AvaloniaProperty.RegisterDirect<FixturePanel, IList<IFaderViewModel>>(nameof(Faders), o => o.Faders, (o, v) => o.Faders = v);
        private IList<IFaderViewModel> _faders;


        /// <summary>
        /// A change to IsSelected re-renders the panel, and a change to Faders or FaderHeight
        /// re-measures it. Replacing the Faders list triggers a measure, but adding to the same
        /// list in place does not, because SetAndRaise compares references. The automation id
        /// tracks FixtureName on every change.
        /// </summary>
        static FixturePanel()
        {
            AffectsRender<FixturePanel>(IsSelectedProperty);
            AffectsMeasure<FixturePanel>(FadersProperty, FaderHeightProperty);
            FixtureNameProperty.Changed.AddClassHandler<FixturePanel>((panel, _) =>
            {
                AutomationProperties.SetAutomationId(panel, AutomationIds.Fixture(panel.FixtureName));
            });
        }

        /// <summary>
        /// Each panel starts with a fresh random Guid, which a binding may overwrite.
        /// MenuMapCommand gets no can-execute observable, so it is always enabled, unlike the
        /// delete and rename wrappers.
        /// </summary>
        public FixturePanel()
        {
            Guid = Guid.NewGuid();
            HeaderButtons = new ObservableCollection<HeaderButtonViewModel>();

            MenuDeleteCommand = ReactiveCommand.Create(
                () => DeleteCommand?.Execute(Guid),
                CanExecuteOf(DeleteCommandProperty));
            MenuRenameCommand = ReactiveCommand.Create(
                () => RenameCommand?.Execute(Guid),
                CanExecuteOf(RenameCommandProperty));
            MenuMapCommand = ReactiveCommand.Create(
                () => MapCommand?.Execute(Guid),
                (IObservable<bool>)null);
        }

        /// <summary>
        /// For each value of the property, this emits CanExecute(Guid) immediately and again on
        /// every CanExecuteChanged from that command. Switch drops the old command's subscription
        /// when the property is rebound. A null command yields true, so the menu item is enabled
        /// even though Execute then does nothing. DistinctUntilChanged suppresses repeated equal
        /// values.
        /// </summary>
        private IObservable<bool> CanExecuteOf(AvaloniaProperty<ICommand> property)
        {
            return this.GetObservable(property)
                .Select(command => command != null
                    ? Observable.FromEventPattern(
                          h => command.CanExecuteChanged += h,
                          h => command.CanExecuteChanged -= h)
                        .Select(_ => command.CanExecute(Guid))
                        .StartWith(command.CanExecute(Guid))
                    : Observable.Return(true))
                .Switch()
                .DistinctUntilChanged();
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            // Selection drives three things that must stay in step: the background, the :selected
            // pseudo-class used by styles, and the header button foregrounds.
            if (change.Property == IsSelectedProperty)
            {
                UpdateBackground();
                PseudoClasses.Set(":selected", IsSelected);
                ApplyHeaderButtonForegroundForSelection();
            }
            else if (change.Property == IsGroupMemberProperty ||
                     change.Property == IsSpotlitProperty)
            {
                // Background render order is Selected > Spotlit > GroupMember > Unselected.
                UpdateBackground();
            }
        }

        /// <summary>
        /// For example, a fixture that is both selected and spotlit gets the selected brush, and
        /// one that is spotlit and a group member gets the spotlit brush.
        /// </summary>
        private void UpdateBackground()
        {
            Background = IsSelected ? BRUSH_SELECTED
                : IsSpotlit ? _brushSpotlit.Value
                : IsGroupMember ? _brushGroupMember.Value
                : BRUSH_UNSELECTED;
        }

        public bool IsGroupMember
        {
            get => _isGroupMember;
            set => SetAndRaise(IsGroupMemberProperty, ref _isGroupMember, value);
        }

        public bool IsSpotlit
        {
            get => _isSpotlit;
            set => SetAndRaise(IsSpotlitProperty, ref _isSpotlit, value);
        }

        public bool IsSelected
        {
            get => _isSelected;
            set => SetAndRaise(IsSelectedProperty, ref _isSelected, value);
        }

        public IList<IFaderViewModel> Faders
        {
            get => _faders;
            set => SetAndRaise(FadersProperty, ref _faders, value);
        }

        /// <summary>
        /// Properties may already have been set before the template existed, so the background,
        /// pseudo-class and foregrounds are re-applied once the template parts are available.
        /// </summary>
        protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
        {
            base.OnApplyTemplate(e);
            _header = e.NameScope.Find<Border>("FixtureHeaderBackground");
            UpdateBackground();
            PseudoClasses.Set(":selected", IsSelected);
            ApplyHeaderButtonForegroundForSelection();
        }

        /// <summary>
        /// Only buttons already in the collection are updated. Buttons added later while the panel
        /// is selected keep their foreground until the next selection change or template apply. A
        /// null foreground removes the override when the panel is unselected.
        /// </summary>
        private void ApplyHeaderButtonForegroundForSelection()
        {
            if (HeaderButtons == null)
                return;
            foreach (var btn in HeaderButtons)
                btn.Foreground = IsSelected ? _brushHeaderSelectedText.Value : null;
        }

        /// <summary>
        /// True by default, so fixed metric sizing is the normal mode.
        /// </summary>
        public static readonly StyledProperty<bool> SizeFromMetricsProperty =
            AvaloniaProperty.Register<FixturePanel, bool>(nameof(SizeFromMetrics), defaultValue: true);

        public bool SizeFromMetrics
        {
            get => GetValue(SizeFromMetricsProperty);
            set => SetValue(SizeFromMetricsProperty, value);
        }

        /// <summary>
        /// A null Faders list counts as zero faders. The computed size is returned no matter what
        /// availableSize offers, so the panel can exceed the space given, and the children's
        /// desired sizes do not affect it.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            if (!SizeFromMetrics)
                return base.MeasureOverride(availableSize);

            var count = Faders?.Count ?? 0;
            var size = FixturePanelMetrics.PanelSize(count, FaderHeight);
            // Still measure our template children against our reported size so
            // nested bindings see a stable layout pass.
            base.MeasureOverride(size);
            return size;
        }
    }
}
