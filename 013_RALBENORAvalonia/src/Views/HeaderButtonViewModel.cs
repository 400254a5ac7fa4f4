/*
 * Models one header button as an Avalonia property object and holds its icon, command, tooltip,
 * visibility, toggle and dropdown settings as styled properties. The "current" icon, SVG geometry
 * and foreground, plus the button-role flags, are computed from those inputs and exposed as
 * read-only direct properties. The static constructor links each input property to the derived
 * properties that depend on it, so that bindings to the derived values are notified when an input
 * changes. HandleClick is the only code here that changes state on its own: it flips the toggle
 * state and the dropdown-open flag. The same file defines a Border subclass that is styled as a
 * plain Border but supplies its own automation peer.
 */
using System;
using System.Windows.Input;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using RALBENOR.Avalonia.Automation;
using RALBENOR.Avalonia.Assets.Icons;

namespace RALBENOR.Avalonia.Views
{
    public class HeaderButtonViewModel : AvaloniaObject
    {
        /// <summary>
        /// The default is an empty string rather than null, so CurrentIcon falls back to a non-null
        /// string when no toggled icon applies.
        /// </summary>
        public static readonly StyledProperty<string> FontAwesomeIconProperty =
            AvaloniaProperty.Register<HeaderButtonViewModel, string>(nameof(FontAwesomeIcon), defaultValue: string.Empty);

        public static readonly StyledProperty<ICommand?> CommandProperty =
            AvaloniaProperty.Register<HeaderButtonViewModel, ICommand?>(nameof(Command));

        public static readonly StyledProperty<object?> CommandParameterProperty =
            AvaloniaProperty.Register<HeaderButtonViewModel, object?>(nameof(CommandParameter));

        public static readonly StyledProperty<string> ToolTipProperty =
            AvaloniaProperty.Register<HeaderButtonViewModel, string>(nameof(ToolTip), defaultValue: string.Empty);

        public static readonly StyledProperty<string?> AutomationIdProperty =
            AvaloniaProperty.Register<HeaderButtonViewModel, string?>(nameof(AutomationId));

        public static readonly StyledProperty<bool> IsVisibleProperty =
            AvaloniaProperty.Register<HeaderButtonViewModel, bool>(nameof(IsVisible), defaultValue: true);

        public static readonly StyledProperty<bool> IsEnabledProperty =
            AvaloniaProperty.Register<HeaderButtonViewModel, bool>(nameof(IsEnabled), defaultValue: true);

        public static readonly StyledProperty<bool> IsHoverGatedProperty =
            AvaloniaProperty.Register<HeaderButtonViewModel, bool>(nameof(IsHoverGated), defaultValue: false);

        public static readonly StyledProperty<HeaderButtonType> TypeProperty =
            AvaloniaProperty.Register<HeaderButtonViewModel, HeaderButtonType>(nameof(Type), defaultValue: HeaderButtonType.Custom);

        /// <summary>
        /// The default is true, so a new button shows FontAwesomeIcon and SvgIcon, and uses
        /// ToggledForeground if one is set, until the first toggle.
        /// </summary>
        public static readonly StyledProperty<bool> ToggleStateProperty =
            AvaloniaProperty.Register<HeaderButtonViewModel, bool>(nameof(ToggleState), defaultValue: true);

        public static readonly StyledProperty<string> ToggledIconProperty =
            AvaloniaProperty.Register<HeaderButtonViewModel, string>(nameof(ToggledIcon), defaultValue: string.Empty);

        /// <summary>
        /// The default is None, which keeps UseSvgIcon false until a real icon is assigned.
        /// </summary>
        public static readonly StyledProperty<IconType> SvgIconProperty =
            AvaloniaProperty.Register<HeaderButtonViewModel, IconType>(nameof(SvgIcon), defaultValue: IconType.None);

        public static readonly StyledProperty<IconType> SvgIconToggledProperty =
            AvaloniaProperty.Register<HeaderButtonViewModel, IconType>(nameof(SvgIconToggled), defaultValue: IconType.None);

        /// <summary>
        /// Direct properties registered with only a getter are read-only, so they have no stored
        /// value or setter. Their change notifications come only from the class handlers in the
        /// static constructor.
        /// </summary>
        public static readonly DirectProperty<HeaderButtonViewModel, bool> UseSvgIconProperty =
            AvaloniaProperty.RegisterDirect<HeaderButtonViewModel, bool>(nameof(UseSvgIcon), o => o.UseSvgIcon);

        public static readonly DirectProperty<HeaderButtonViewModel, string> CurrentSvgGeometryProperty =
            AvaloniaProperty.RegisterDirect<HeaderButtonViewModel, string>(nameof(CurrentSvgGeometry), o => o.CurrentSvgGeometry);

        public static readonly StyledProperty<IBrush?> ToggledForegroundProperty =
            AvaloniaProperty.Register<HeaderButtonViewModel, IBrush?>(nameof(ToggledForeground));

        /// <summary>
        /// The default size is 16 when a button does not set one.
        /// </summary>
        public static readonly StyledProperty<double> IconSizeProperty =
            AvaloniaProperty.Register<HeaderButtonViewModel, double>(nameof(IconSize), defaultValue: 16);

        public static readonly StyledProperty<Thickness> MarginProperty =
            AvaloniaProperty.Register<HeaderButtonViewModel, Thickness>(nameof(Margin), defaultValue: new Thickness(0));

        public static readonly StyledProperty<IBrush?> ForegroundProperty =
            AvaloniaProperty.Register<HeaderButtonViewModel, IBrush?>(nameof(Foreground));

        public static readonly DirectProperty<HeaderButtonViewModel, string> CurrentIconProperty =
            AvaloniaProperty.RegisterDirect<HeaderButtonViewModel, string>(nameof(CurrentIcon), o => o.CurrentIcon);

        public static readonly DirectProperty<HeaderButtonViewModel, IBrush> CurrentForegroundProperty =
            AvaloniaProperty.RegisterDirect<HeaderButtonViewModel, IBrush>(nameof(CurrentForeground), o => o.CurrentForeground);

        /// <summary>
        /// For Palette buttons, HandleClick flips this flag. DropdownCloseCommand is held next to
        /// it, but nothing in this class calls that command.
        /// </summary>
        public static readonly StyledProperty<bool> IsDropdownOpenProperty =
            AvaloniaProperty.Register<HeaderButtonViewModel, bool>(nameof(IsDropdownOpen), defaultValue: false);

        public static readonly StyledProperty<ICommand?> DropdownCloseCommandProperty =
            AvaloniaProperty.Register<HeaderButtonViewModel, ICommand?>(nameof(DropdownCloseCommand));

        public static readonly DirectProperty<HeaderButtonViewModel, bool> IsToggleButtonProperty =
            AvaloniaProperty.RegisterDirect<HeaderButtonViewModel, bool>(nameof(IsToggleButton), o => o.IsToggleButton);

        public static readonly DirectProperty<HeaderButtonViewModel, bool> IsDropdownButtonProperty =
            AvaloniaProperty.RegisterDirect<HeaderButtonViewModel, bool>(nameof(IsDropdownButton), o => o.IsDropdownButton);

        public static readonly DirectProperty<HeaderButtonViewModel, bool> IsMenuButtonProperty =
            AvaloniaProperty.RegisterDirect<HeaderButtonViewModel, bool>(nameof(IsMenuButton), o => o.IsMenuButton);

        public static readonly DirectProperty<HeaderButtonViewModel, bool> IsHelpButtonProperty =
            AvaloniaProperty.RegisterDirect<HeaderButtonViewModel, bool>(nameof(IsHelpButton), o => o.IsHelpButton);

        public string FontAwesomeIcon
        {
            get => GetValue(FontAwesomeIconProperty);
            set => SetValue(FontAwesomeIconProperty, value);
        }

        public ICommand? Command
        {
            get => GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public object? CommandParameter
        {
            get => GetValue(CommandParameterProperty);
            set => SetValue(CommandParameterProperty, value);
        }

        public string ToolTip
        {
            get => GetValue(ToolTipProperty);
            set => SetValue(ToolTipProperty, value);
        }

        public string? AutomationId
        {
            get => GetValue(AutomationIdProperty);
            set => SetValue(AutomationIdProperty, value);
        }

        public bool IsVisible
        {
            get => GetValue(IsVisibleProperty);
            set => SetValue(IsVisibleProperty, value);
        }

        public bool IsEnabled
        {
            get => GetValue(IsEnabledProperty);
            set => SetValue(IsEnabledProperty, value);
        }

        public bool IsHoverGated
        {
            get => GetValue(IsHoverGatedProperty);
            set => SetValue(IsHoverGatedProperty, value);
        }

        public HeaderButtonType Type
        {
            get => GetValue(TypeProperty);
            set => SetValue(TypeProperty, value);
        }

        public bool ToggleState
        {
            get => GetValue(ToggleStateProperty);
            set => SetValue(ToggleStateProperty, value);
        }

        public string ToggledIcon
        {
            get => GetValue(ToggledIconProperty);
            set => SetValue(ToggledIconProperty, value);
        }

        public IconType SvgIcon
        {
            get => GetValue(SvgIconProperty);
            set => SetValue(SvgIconProperty, value);
        }

        public IconType SvgIconToggled
        {
            get => GetValue(SvgIconToggledProperty);
            set => SetValue(SvgIconToggledProperty, value);
        }

        /// <summary>
        /// The result depends only on SvgIcon, so it is refreshed only from the SvgIcon change
        /// handler.
        /// </summary>
        public bool UseSvgIcon => SvgIcon != IconType.None;

        /// <summary>
        /// The toggled geometry is used only when ToggleState is false and SvgIconToggled is set;
        /// otherwise SvgIcon is used. For example, with SvgIcon A, SvgIconToggled B and ToggleState
        /// false, B's geometry is returned; if SvgIconToggled is None, A's geometry is returned in
        /// either state.
        /// </summary>
        public string CurrentSvgGeometry =>
            IconTypeGeometry.GetGeometry(!ToggleState && SvgIconToggled != IconType.None
                ? SvgIconToggled
                : SvgIcon);

        public IBrush? ToggledForeground
        {
            get => GetValue(ToggledForegroundProperty);
            set => SetValue(ToggledForegroundProperty, value);
        }

        public double IconSize
        {
            get => GetValue(IconSizeProperty);
            set => SetValue(IconSizeProperty, value);
        }

        public Thickness Margin
        {
            get => GetValue(MarginProperty);
            set => SetValue(MarginProperty, value);
        }

        public IBrush? Foreground
        {
            get => GetValue(ForegroundProperty);
            set => SetValue(ForegroundProperty, value);
        }

        /// <summary>
        /// The alternate icon shows when ToggleState is false. For example, with FontAwesomeIcon
        /// "a" and ToggledIcon "b", a new button (ToggleState true) shows "a", and after one
        /// HandleClick it shows "b". If ToggledIcon is empty, "a" shows in both states.
        /// </summary>
        public string CurrentIcon
        {
            get => !ToggleState && !string.IsNullOrEmpty(ToggledIcon)
                ? ToggledIcon
                : FontAwesomeIcon;
        }

        /// <summary>
        /// Precedence is: an explicit Foreground always wins; then ToggledForeground, but only
        /// while ToggleState is true; otherwise the theme's secondary text brush. Unlike the icon,
        /// the toggled brush applies in the true state.
        /// </summary>
        public IBrush CurrentForeground
        {
            get
            {
                if (Foreground != null)
                {
                    return Foreground;
                }

                if (ToggledForeground != null)
                {
                    // When ToggleState is false, the untoggled look falls back to the theme brush,
                    // not to ToggledForeground.
                    return ToggleState ? ToggledForeground : SecondaryTextBrush;
                }

                return SecondaryTextBrush;
            }
        }

        /// <summary>
        /// The brush is looked up afresh on every read and not cached, so it follows the active
        /// theme variant at the moment CurrentForeground is evaluated.
        /// </summary>
        private static IBrush SecondaryTextBrush
        {
            get
            {
                // The lookup only succeeds when an application exists, the key resolves for the
                // current theme variant, and the resource is actually a brush.
                if (Application.Current?.TryGetResource(
                        "Text.Secondary.Brush",
                        Application.Current.ActualThemeVariant,
                        out object? resource) == true &&
                    resource is IBrush brush)
                {
                    return brush;
                }

                // Gray is the fallback when there is no application, the key is missing, or the
                // resource is not a brush.
                return Brushes.Gray;
            }
        }

        public bool IsDropdownOpen
        {
            get => GetValue(IsDropdownOpenProperty);
            set => SetValue(IsDropdownOpenProperty, value);
        }

        public ICommand? DropdownCloseCommand
        {
            get => GetValue(DropdownCloseCommandProperty);
            set => SetValue(DropdownCloseCommandProperty, value);
        }

        /// <summary>
        /// Only a non-empty ToggledIcon makes a button a toggle button; setting only SvgIconToggled
        /// does not make HandleClick flip ToggleState.
        /// </summary>
        public bool IsToggleButton => !string.IsNullOrEmpty(ToggledIcon);

        /// <summary>
        /// Only the Palette type counts as a dropdown button; Menu and Help have their own flags
        /// but no click behaviour in this class.
        /// </summary>
        public bool IsDropdownButton => Type == HeaderButtonType.Palette;

        public bool IsMenuButton => Type == HeaderButtonType.Menu;

        public bool IsHelpButton => Type == HeaderButtonType.Help;

        /// <summary>
        /// The two checks are independent, so a Palette button that also has a ToggledIcon flips
        /// both ToggleState and IsDropdownOpen on one click. A Custom button without a ToggledIcon
        /// changes nothing here. Running Command is not part of this method.
        /// </summary>
        public void HandleClick()
        {
            if (IsToggleButton)
            {
                ToggleState = !ToggleState;
            }

            if (IsDropdownButton)
            {
                IsDropdownOpen = !IsDropdownOpen;
            }
        }

        /// <summary>
        /// Each class handler maps a change to an input property onto notifications for every
        /// derived direct property that reads it. Because direct properties have no stored value, a
        /// new dependency in a getter needs a matching line here, or bindings will not refresh.
        /// </summary>
        static HeaderButtonViewModel()
        {
            FontAwesomeIconProperty.Changed.AddClassHandler<HeaderButtonViewModel>((vm, e) =>
            {
                // The icon strings themselves are passed as the old and new values, with null
                // mapped to an empty string.
                vm.RaisePropertyChanged(CurrentIconProperty, 
                    e.OldValue as string ?? string.Empty, 
                    e.NewValue as string ?? string.Empty);
            });

            ToggledIconProperty.Changed.AddClassHandler<HeaderButtonViewModel>((vm, e) =>
            {
                // These handlers read the getters after the change, so the old and new arguments
                // both carry the already-updated derived value.
                vm.RaisePropertyChanged(CurrentIconProperty, 
                    vm.CurrentIcon, 
                    vm.CurrentIcon);
                vm.RaisePropertyChanged(CurrentForegroundProperty, 
                    vm.CurrentForeground, 
                    vm.CurrentForeground);
                // IsToggleButton depends on ToggledIcon, so a change to ToggledIcon can turn
                // toggling on or off.
                vm.RaisePropertyChanged(IsToggleButtonProperty, 
                    vm.IsToggleButton, 
                    vm.IsToggleButton);
            });

            ToggledForegroundProperty.Changed.AddClassHandler<HeaderButtonViewModel>((vm, e) =>
            {
                vm.RaisePropertyChanged(CurrentForegroundProperty,
                    vm.CurrentForeground,
                    vm.CurrentForeground);
            });

            // The toggle state drives three derived values: the icon, the foreground brush and the
            // SVG geometry.
            ToggleStateProperty.Changed.AddClassHandler<HeaderButtonViewModel>((vm, e) =>
            {
                vm.RaisePropertyChanged(CurrentIconProperty, vm.CurrentIcon, vm.CurrentIcon);
                vm.RaisePropertyChanged(CurrentForegroundProperty, vm.CurrentForeground, vm.CurrentForeground);
                vm.RaisePropertyChanged(CurrentSvgGeometryProperty, vm.CurrentSvgGeometry, vm.CurrentSvgGeometry);
            });

            // Only SvgIcon affects UseSvgIcon, while both SVG inputs affect the geometry.
            SvgIconProperty.Changed.AddClassHandler<HeaderButtonViewModel>((vm, e) =>
            {
                vm.RaisePropertyChanged(UseSvgIconProperty, vm.UseSvgIcon, vm.UseSvgIcon);
                vm.RaisePropertyChanged(CurrentSvgGeometryProperty, vm.CurrentSvgGeometry, vm.CurrentSvgGeometry);
            });

            SvgIconToggledProperty.Changed.AddClassHandler<HeaderButtonViewModel>((vm, e) =>
            {
                vm.RaisePropertyChanged(CurrentSvgGeometryProperty, vm.CurrentSvgGeometry, vm.CurrentSvgGeometry);
            });

            ForegroundProperty.Changed.AddClassHandler<HeaderButtonViewModel>((vm, e) =>
            {
                vm.RaisePropertyChanged(CurrentForegroundProperty, 
                    vm.CurrentForeground, 
                    vm.CurrentForeground);
            });
            
            // The type drives the three role flags that the view uses to pick the button's kind.
            TypeProperty.Changed.AddClassHandler<HeaderButtonViewModel>((vm, e) =>
            {
                vm.RaisePropertyChanged(CurrentIconProperty, 
                    vm.CurrentIcon, 
                    vm.CurrentIcon);
                vm.RaisePropertyChanged(IsDropdownButtonProperty, 
                    vm.IsDropdownButton, 
                    vm.IsDropdownButton);
                vm.RaisePropertyChanged(IsMenuButtonProperty, 
                    vm.IsMenuButton, 
                    vm.IsMenuButton);
                vm.RaisePropertyChanged(IsHelpButtonProperty, 
                    vm.IsHelpButton, 
                    vm.IsHelpButton);
            });
        }
    }

    /// <summary>
    /// Provides the chevron part of a header button with its own automation behaviour while keeping
    /// the look of a plain Border.
    /// </summary>
    public sealed class HeaderChevronArea : Border
    {
        /// <summary>
        /// Reporting Border as the style key means styles and themes aimed at Border apply to this
        /// subclass too.
        /// </summary>
        protected override Type StyleKeyOverride => typeof(Border);

        /// <summary>
        /// Returns the custom peer in place of the default Border peer, so accessibility and
        /// UI-automation tools see this area through that peer.
        /// </summary>
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new HeaderChevronAutomationPeer(this);
        }
    }
}
