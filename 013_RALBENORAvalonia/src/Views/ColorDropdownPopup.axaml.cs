using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace RALBENOR.Avalonia.Views;

/// <summary>
/// Dropdown popup for selecting colors.
/// Shows Default option followed by a list of predefined colors.
/// </summary>
public partial class ColorDropdownPopup : UserControl
{
    /// <summary>
    /// A direct property so the host can bind a callback in XAML. The callback is invoked with the
    /// packed ARGB uint of the chosen colour.
    /// </summary>
    public static readonly DirectProperty<ColorDropdownPopup, Action<uint>?> ColorSelectedActionProperty =
        AvaloniaProperty.RegisterDirect<ColorDropdownPopup, Action<uint>?>(
            nameof(ColorSelectedAction),
            popup => popup.ColorSelectedAction,
            (popup, action) => popup.ColorSelectedAction = action);

    private Action<uint>? _colorSelectedAction;

    /// <summary>
    /// Action to invoke when a color is selected
    /// </summary>
    public Action<uint>? ColorSelectedAction
    {
        get => _colorSelectedAction;
        set => SetAndRaise(ColorSelectedActionProperty, ref _colorSelectedAction, value);
    }

    /// <summary>
    /// Event raised when the dropdown requests to be closed (e.g., user clicked outside)
    /// </summary>
    public event EventHandler? CloseRequested;

    /// <summary>
    /// Raises the CloseRequested event
    /// </summary>
    protected virtual void OnCloseRequested()
    {
        // Nothing in this class raises it; callers of OnCloseRequested decide when.
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    public static readonly DirectProperty<ColorDropdownPopup, uint> DefaultColorProperty =
        AvaloniaProperty.RegisterDirect<ColorDropdownPopup, uint>(
            nameof(DefaultColor),
            popup => popup.DefaultColor,
            (popup, color) => popup.DefaultColor = color);

    private uint _defaultColor = 0x00000000;

    /// <summary>
    /// Zero means "no explicit colour". UpdateDefaultColorDisplay tests for exactly this value.
    /// </summary>
    private const uint GroupHeaderDefault = 0x00000000;

    /// <summary>
    /// The default color to display
    /// </summary>
    public uint DefaultColor
    {
        get => _defaultColor;
        set
        {
            SetAndRaise(DefaultColorProperty, ref _defaultColor, value);
            // Runs on every set, even when SetAndRaise sees no change. Before InitializeComponent
            // has loaded the XAML, FindControl returns null and this does nothing, which is why
            // the constructor calls it again after loading.
            UpdateDefaultColorDisplay();
        }
    }

    /// <summary>
    /// Standard colors available for selection (excluding Default, including Gray as first custom option)
    /// </summary>
    public static readonly (string Name, uint Color)[] StandardColors = new[]
    {
        ("Gray", 0xFF525252), // RGB(82, 82, 82)
        ("Brown", 0xFF8B5A3C), // RGB(139, 90, 60)
        ("Orange", 0xFFD45E2A), // RGB(212, 94, 42)
        ("Yellow", 0xFFB8861C), // RGB(184, 134, 28)
        ("Green", 0xFF2B8F4F), // RGB(43, 143, 79)
        ("Blue", 0xFF0A7BA6), // RGB(10, 123, 166)
        ("Purple", 0xFF7B4B9E), // RGB(123, 75, 158)
        ("Pink", 0xFFC64A7B), // RGB(198, 74, 123)
        ("Red", 0xFFB83A3A) // RGB(184, 58, 58)
    };

    /// <summary>
    /// Theme-aligned ON color used when isLedContext=true. Resolves Blue.500 from the active theme
    /// at access time. Fallback to raw hex is only for safety if resources are unavailable.
    /// </summary>
    private static uint LedBorderDefault => GetThemeColorAsUInt32("Blue.500", 0xFF0EA5DF);

    /// <summary>
    /// Helper to get a theme color resource as UInt32 with fallback
    /// </summary>
    private static uint GetThemeColorAsUInt32(string resourceKey, uint fallback)
    {
        // Application.Current is null outside a running app, for example at design time or in
        // tests, so the fallback is used.
        var app = Application.Current;
        if (app != null)
        {
            var theme = app.ActualThemeVariant;
            // Only a Color resource is accepted. A brush stored under the same key falls through
            // to the fallback.
            if (app.TryFindResource(resourceKey, theme, out var resource) && resource is Color color)
            {
                // ToUInt32 packs the colour as ARGB, the same layout as the StandardColors values.
                return color.ToUInt32();
            }
        }

        return fallback;
    }

    /// <summary>
    /// Gets the correct default color for the given context (LED vs default)
    /// </summary>
    /// <param name="isLedContext">True for LED colors, false for default colors (existing behavior)</param>
    /// <returns>The appropriate default color as UInt32</returns>
    public static uint GetDefaultColorForContext(bool isLedContext = false)
    {
        // The LED default is resolved from the theme on each call, so the result can differ after
        // a theme change. The non-LED default is always 0x00000000.
        return isLedContext ? LedBorderDefault : GroupHeaderDefault;
    }

    /// <summary>
    /// Gets the available colors for the specified context
    /// </summary>
    /// <param name="isLedContext">True for LED colors, false for default colors (existing behavior)</param>
    /// <returns>Array of (name, color) tuples to display in the dropdown</returns>
    public static (string Name, uint Color)[] GetColorsForContext(bool isLedContext = false)
    {
        var defaultColor = GetDefaultColorForContext(isLedContext);

        // The default entry is always first, so index 0 of the result is the default and
        // StandardColors[i] is at index i + 1.
        var defaultOption = (isLedContext ? "LED Blue" : "Default", defaultColor);
        // Builds a new array of 10 entries on each call. StandardColors itself is not modified.
        return new[] { defaultOption }.Concat(StandardColors).ToArray();
    }

    /// <summary>
    /// Read-only: no setter is registered, so XAML can only bind one way.
    /// </summary>
    public static readonly DirectProperty<ColorDropdownPopup, IBrush> GrayColorProperty =
        AvaloniaProperty.RegisterDirect<ColorDropdownPopup, IBrush>(
            nameof(GrayColor),
            popup => popup.GrayColor);

    /// <summary>
    /// Each getter returns a new brush on each read. No change notification is ever raised, so a
    /// binding takes the value once.
    /// </summary>
    public IBrush GrayColor => new SolidColorBrush(Color.FromUInt32(StandardColors[0].Color));

    public static readonly DirectProperty<ColorDropdownPopup, IBrush> BrownColorProperty =
        AvaloniaProperty.RegisterDirect<ColorDropdownPopup, IBrush>(
            nameof(BrownColor),
            popup => popup.BrownColor);

    public IBrush BrownColor => new SolidColorBrush(Color.FromUInt32(StandardColors[1].Color));

    public static readonly DirectProperty<ColorDropdownPopup, IBrush> OrangeColorProperty =
        AvaloniaProperty.RegisterDirect<ColorDropdownPopup, IBrush>(
            nameof(OrangeColor),
            popup => popup.OrangeColor);

    public IBrush OrangeColor => new SolidColorBrush(Color.FromUInt32(StandardColors[2].Color));

    public static readonly DirectProperty<ColorDropdownPopup, IBrush> YellowColorProperty =
        AvaloniaProperty.RegisterDirect<ColorDropdownPopup, IBrush>(
            nameof(YellowColor),
            popup => popup.YellowColor);

    public IBrush YellowColor => new SolidColorBrush(Color.FromUInt32(StandardColors[3].Color));

    public static readonly DirectProperty<ColorDropdownPopup, IBrush> GreenColorProperty =
        AvaloniaProperty.RegisterDirect<ColorDropdownPopup, IBrush>(
            nameof(GreenColor),
            popup => popup.GreenColor);

    public IBrush GreenColor => new SolidColorBrush(Color.FromUInt32(StandardColors[4].Color));

    public static readonly DirectProperty<ColorDropdownPopup, IBrush> BlueColorProperty =
        AvaloniaProperty.RegisterDirect<ColorDropdownPopup, IBrush>(
            nameof(BlueColor),
            popup => popup.BlueColor);

    public IBrush BlueColor => new SolidColorBrush(Color.FromUInt32(StandardColors[5].Color));

    public static readonly DirectProperty<ColorDropdownPopup, IBrush> PurpleColorProperty =
        AvaloniaProperty.RegisterDirect<ColorDropdownPopup, IBrush>(
            nameof(PurpleColor),
            popup => popup.PurpleColor);

    public IBrush PurpleColor => new SolidColorBrush(Color.FromUInt32(StandardColors[6].Color));

    public static readonly DirectProperty<ColorDropdownPopup, IBrush> PinkColorProperty =
        AvaloniaProperty.RegisterDirect<ColorDropdownPopup, IBrush>(
            nameof(PinkColor),
            popup => popup.PinkColor);

    public IBrush PinkColor => new SolidColorBrush(Color.FromUInt32(StandardColors[7].Color));

    public static readonly DirectProperty<ColorDropdownPopup, IBrush> RedColorProperty =
        AvaloniaProperty.RegisterDirect<ColorDropdownPopup, IBrush>(
            nameof(RedColor),
            popup => popup.RedColor);

    public IBrush RedColor => new SolidColorBrush(Color.FromUInt32(StandardColors[8].Color));

    public ColorDropdownPopup()
    {
        InitializeComponent();
        // Must run after InitializeComponent. Before the XAML is loaded, every FindControl lookup
        // returns null and no row would get handlers.
        AttachColorItemHandlers();

        // Initialize display state
        UpdateDefaultColorDisplay();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private IBrush HoverBrush
    {
        get
        {
            if (Application.Current?.TryGetResource("Surface.Hover.Brush",
                Application.Current.ActualThemeVariant, out var resource) == true)
            {
                if (resource is IBrush brush)
                    return brush;
            }

            // Fallback used when the resource is missing or is not an IBrush.
            return new SolidColorBrush(Color.FromRgb(34, 34, 34));
        }
    }

    private void AttachItemHandlers(Border item, Action onPressed)
    {
        // Any pointer button, including right-click, both reports a colour and moves the tick.
        // Nothing here closes the popup; the host decides that.
        item.PointerPressed += (_, _) => onPressed();
        // Looked up again on each hover so a theme-variant switch takes effect without reattaching
        // handlers.
        item.PointerEntered += (_, _) => item.Background = HoverBrush;
        // Resets to Transparent, not to the row's XAML Background. A row given a different
        // background in XAML would lose it after the first hover.
        item.PointerExited += (_, _) => item.Background = Brushes.Transparent;
    }

    private void AttachColorItemHandlers()
    {
        var defaultItem = this.FindControl<Border>("DefaultItem");
        if (defaultItem != null)
            AttachItemHandlers(defaultItem, () =>
            {
                // Reports DefaultColor as it is at click time, so the host gets 0 unless it set a
                // different value.
                OnColorSelected(DefaultColor);
                ShowCheckmark("DefaultCheck");
            });

        var grayItem = this.FindControl<Border>("GrayItem");
        if (grayItem != null)
            AttachItemHandlers(grayItem, () =>
            {
                // Indices here must stay in step with the StandardColors order and with the
                // matching swatch getters. Reordering that array changes what every row reports.
                OnColorSelected(StandardColors[0].Color);
                ShowCheckmark("GrayCheck");
            });

        var brownItem = this.FindControl<Border>("BrownItem");
        if (brownItem != null)
            AttachItemHandlers(brownItem, () =>
            {
                OnColorSelected(StandardColors[1].Color);
                ShowCheckmark("BrownCheck");
            });

        var orangeItem = this.FindControl<Border>("OrangeItem");
        if (orangeItem != null)
            AttachItemHandlers(orangeItem, () =>
            {
                OnColorSelected(StandardColors[2].Color);
                ShowCheckmark("OrangeCheck");
            });

        var yellowItem = this.FindControl<Border>("YellowItem");
        if (yellowItem != null)
            AttachItemHandlers(yellowItem, () =>
            {
                OnColorSelected(StandardColors[3].Color);
                ShowCheckmark("YellowCheck");
            });

        var greenItem = this.FindControl<Border>("GreenItem");
        if (greenItem != null)
            AttachItemHandlers(greenItem, () =>
            {
                OnColorSelected(StandardColors[4].Color);
                ShowCheckmark("GreenCheck");
            });

        var blueItem = this.FindControl<Border>("BlueItem");
        if (blueItem != null)
            AttachItemHandlers(blueItem, () =>
            {
                OnColorSelected(StandardColors[5].Color);
                ShowCheckmark("BlueCheck");
            });

        var purpleItem = this.FindControl<Border>("PurpleItem");
        if (purpleItem != null)
            AttachItemHandlers(purpleItem, () =>
            {
                OnColorSelected(StandardColors[6].Color);
                ShowCheckmark("PurpleCheck");
            });

        var pinkItem = this.FindControl<Border>("PinkItem");
        if (pinkItem != null)
            AttachItemHandlers(pinkItem, () =>
            {
                OnColorSelected(StandardColors[7].Color);
                ShowCheckmark("PinkCheck");
            });

        var redItem = this.FindControl<Border>("RedItem");
        if (redItem != null)
            AttachItemHandlers(redItem, () =>
            {
                OnColorSelected(StandardColors[8].Color);
                ShowCheckmark("RedCheck");
            });
    }

    /// <summary>
    /// Show checkmark for the selected color item and hide all others
    /// </summary>
    private void ShowCheckmark(string checkmarkName)
    {
        // Hide all checkmarks
        string[] allCheckmarks =
        {
            "DefaultCheck", "GrayCheck", "BrownCheck", "OrangeCheck", "YellowCheck",
            "GreenCheck", "BlueCheck", "PurpleCheck", "PinkCheck", "RedCheck"
        };

        // Clears all ticks first so that at most one is visible. Re-clicking the same row leaves
        // just that tick showing.
        foreach (var checkName in allCheckmarks)
        {
            var checkmark = this.FindControl<TextBlock>(checkName);
            if (checkmark != null)
                checkmark.IsVisible = false;
        }

        // Show the selected checkmark
        var selectedCheckmark = this.FindControl<TextBlock>(checkmarkName);
        // An unknown name hides every tick and shows none.
        if (selectedCheckmark != null)
            selectedCheckmark.IsVisible = true;
    }

    /// <summary>
    /// Update the default color display based on the DefaultColor property
    /// </summary>
    private void UpdateDefaultColorDisplay()
    {
        var defaultRectangle = this.FindControl<global::Avalonia.Controls.Shapes.Rectangle>("DefaultRectangle");
        if (defaultRectangle != null)
        {
            // Only the exact value 0x00000000 counts as "no explicit default". Any other value,
            // including other colours with zero alpha, is painted as given.
            var isTransparent = DefaultColor == GroupHeaderDefault;
            // When no explicit default: dark fill (ColorGray.Dark) as visual anchor.
            // When explicit color set: use the actual color.
            if (isTransparent)
            {
                // Shown when DefaultColor equals GroupHeaderDefault (0x00000000, fully
                // transparent). A transparent swatch would be invisible, so a fixed dark fill
                // RGB(41, 42, 44) stands in for it.
                defaultRectangle.Fill = new SolidColorBrush(Color.FromRgb(41, 42, 44));
            }
            else
            {
                defaultRectangle.Fill = new SolidColorBrush(Color.FromUInt32(DefaultColor));
            }
        }
    }

    private void OnColorSelected(uint color)
    {
        // Invoke the callback to notify parent that a color was selected
        ColorSelectedAction?.Invoke(color);
    }
}
