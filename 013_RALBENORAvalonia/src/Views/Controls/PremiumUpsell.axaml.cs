/*
 * Defines a reusable Avalonia banner control whose text, icon visibility, layout, padding and
 * button command are exposed as styled properties. Consumers set or bind these values, and the
 * paired markup loaded in the constructor can bind to them to render the banner.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace RALBENOR.Avalonia.Views.Controls;

public partial class PremiumUpsell : UserControl
{
    /// <summary>
    /// Defaults to an empty string rather than null, so anything bound to Message always receives a
    /// string.
    /// </summary>
    public static readonly StyledProperty<string> MessageProperty =
        AvaloniaProperty.Register<PremiumUpsell, string>(nameof(Message), string.Empty);

    public static readonly StyledProperty<string> ButtonTextProperty =
        AvaloniaProperty.Register<PremiumUpsell, string>(nameof(ButtonText), "Upgrade");

    /// <summary>
    /// ShowIcon and ShowUpgradeButton default to true, while IsStacked and ShowLockIcon are
    /// registered without a default and so start as false.
    /// </summary>
    public static readonly StyledProperty<bool> ShowIconProperty =
        AvaloniaProperty.Register<PremiumUpsell, bool>(nameof(ShowIcon), true);

    public static readonly StyledProperty<bool> IsStackedProperty =
        AvaloniaProperty.Register<PremiumUpsell, bool>(nameof(IsStacked));

    /// <summary>
    /// The two-argument Thickness gives 12 on the left and right and 10 on the top and bottom.
    /// </summary>
    public static readonly StyledProperty<Thickness> BannerPaddingProperty =
        AvaloniaProperty.Register<PremiumUpsell, Thickness>(
            nameof(BannerPadding),
            new Thickness(12, 10));

    public static readonly StyledProperty<bool> ShowUpgradeButtonProperty =
        AvaloniaProperty.Register<PremiumUpsell, bool>(nameof(ShowUpgradeButton), true);

    public static readonly StyledProperty<bool> ShowLockIconProperty =
        AvaloniaProperty.Register<PremiumUpsell, bool>(nameof(ShowLockIcon));

    /// <summary>
    /// Registered as nullable, so the control starts with no command until one is set or bound.
    /// </summary>
    public static readonly StyledProperty<ICommand?> CommandProperty =
        AvaloniaProperty.Register<PremiumUpsell, ICommand?>(nameof(Command));

    public static readonly StyledProperty<object?> CommandParameterProperty =
        AvaloniaProperty.Register<PremiumUpsell, object?>(nameof(CommandParameter));

    /// <summary>
    /// These wrappers only forward to GetValue and SetValue. Bindings and styles write through the
    /// property system directly, so any extra logic added to a setter would be skipped for those
    /// writes.
    /// </summary>
    public string Message
    {
        get => GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public string ButtonText
    {
        get => GetValue(ButtonTextProperty);
        set => SetValue(ButtonTextProperty, value);
    }

    public bool ShowIcon
    {
        get => GetValue(ShowIconProperty);
        set => SetValue(ShowIconProperty, value);
    }

    public bool IsStacked
    {
        get => GetValue(IsStackedProperty);
        set => SetValue(IsStackedProperty, value);
    }

    public Thickness BannerPadding
    {
        get => GetValue(BannerPaddingProperty);
        set => SetValue(BannerPaddingProperty, value);
    }

    public bool ShowUpgradeButton
    {
        get => GetValue(ShowUpgradeButtonProperty);
        set => SetValue(ShowUpgradeButtonProperty, value);
    }

    public bool ShowLockIcon
    {
        get => GetValue(ShowLockIconProperty);
        set => SetValue(ShowLockIconProperty, value);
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

    public PremiumUpsell()
    {
        // Loads the paired markup; bindings there to the properties above exist only after this
        // runs.
        InitializeComponent();
    }
}
