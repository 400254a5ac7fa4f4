/*
 * Implements a switch-style toggle button that mirrors IsChecked into its own Enabled property in
 * both directions and raises Changed after a click. During arrange it computes its own pill radius
 * and indicator offset. Class handlers in the static constructor keep the two properties equal,
 * and each change of Enabled repositions the indicator through IndicatorMargin.
 */
using Avalonia;
using Avalonia.Controls.Primitives;

namespace RALBENOR.Avalonia;

public class RalbenorToggle : ToggleButton
{
    public delegate void ChangedHandler (bool enabled);

    public static readonly StyledProperty<bool> EnabledProperty =
        AvaloniaProperty.Register<RalbenorToggle, bool> ( name : nameof ( Enabled ) );

    public static readonly StyledProperty<CornerRadius> ToggleRadiusProperty =
        AvaloniaProperty.Register<RalbenorToggle, CornerRadius> (
            name : nameof ( ToggleRadius ),
            defaultValue : new CornerRadius ( 15 )
        );

    public static readonly StyledProperty<Thickness> IndicatorMarginProperty =
        AvaloniaProperty.Register<RalbenorToggle, Thickness> (
            name : nameof ( IndicatorMargin ),
            defaultValue : new Thickness ( 3 )
        );

    public static readonly StyledProperty<double> IndicatorSizeProperty =
        AvaloniaProperty.Register<RalbenorToggle, double> (
            name : nameof ( IndicatorSize ),
            defaultValue : 12
        );

    public bool Enabled
    {
        get => GetValue ( EnabledProperty );
        set => SetValue ( EnabledProperty, value );
    }

    /// <summary>
    /// Private setter: the value is recomputed as half the arranged height on every arrange, for
    /// example 15 for a height of 30, and the registered default of 15 applies before the first
    /// arrange.
    /// </summary>
    public CornerRadius ToggleRadius
    {
        get => GetValue ( ToggleRadiusProperty );
        private set => SetValue ( ToggleRadiusProperty, value );
    }

    public Thickness IndicatorMargin
    {
        get => GetValue ( IndicatorMarginProperty );
        private set => SetValue ( IndicatorMarginProperty, value );
    }

    public double IndicatorSize
    {
        get => GetValue ( IndicatorSizeProperty );
        set => SetValue ( IndicatorSizeProperty, value );
    }

    public event ChangedHandler? Changed;

    /// <summary>
    /// The two handlers cannot loop, because each writes only when the values differ: setting
    /// Enabled to true sets IsChecked to true, and that handler then finds them equal and stops.
    /// </summary>
    static RalbenorToggle ()
    {
        EnabledProperty.Changed.AddClassHandler<RalbenorToggle> (
            ( x, e ) => x.OnEnabledChanged ( e )
        );

        IsCheckedProperty.Changed.AddClassHandler<RalbenorToggle> (
            ( x, e ) => x.OnIsCheckedChanged ( e )
        );
    }

    public void SetEnabled ( bool value )
    {
        if ( Enabled == value ) return;

        Enabled = value;
    }

    private void OnEnabledChanged ( AvaloniaPropertyChangedEventArgs e )
    {
        var enabled = ( bool ) e.NewValue!;

        // Sync IsChecked
        if ( IsChecked != enabled ) IsChecked = enabled;

        UpdateIndicatorPosition ();
    }

    /// <summary>
    /// base.OnClick toggles IsChecked, and the class handler updates Enabled from it before Changed
    /// runs, so subscribers receive the new state; setting Enabled in code does not raise Changed.
    /// </summary>
    protected override void OnClick ()
    {
        base.OnClick ();

        Changed?.Invoke ( Enabled );
    }

    private void OnIsCheckedChanged ( AvaloniaPropertyChangedEventArgs e )
    {
        // IsChecked is nullable, and the indeterminate null state counts as false.
        var isChecked = ( e.NewValue as bool? ) ?? false;
        if ( Enabled != isChecked ) Enabled = isChecked;
    }

    // ---- Layout ----

    protected override Size ArrangeOverride ( Size finalSize )
    {
        // Let base layout do the main work
        var result = base.ArrangeOverride ( finalSize );

        // Pill shape for visual
        ToggleRadius = new CornerRadius ( finalSize.Height * 0.5 );

        // Reposition thumb manually
        UpdateIndicatorPosition ( finalSize.Width, finalSize.Height );

        return result;
    }

    /// <summary>
    /// When called from OnEnabledChanged no sizes are passed, so each size falls back to Height or
    /// Width, then Bounds, then 20 or 40; a null argument or an unset NaN size fails the &gt; 0
    /// test.
    /// </summary>
    private void UpdateIndicatorPosition (
        double? knownWidth = null,
        double? knownHeight = null )
    {
        // Measure height and width
        var height =
            knownHeight > 0 ? knownHeight.Value :
            Height > 0 ? Height :
            Bounds.Height > 0 ? Bounds.Height :
            20;

        var width =
            knownWidth > 0 ? knownWidth.Value :
            Width > 0 ? Width :
            Bounds.Width > 0 ? Bounds.Width :
            40;

        // Guard against zero sizes
        var thumb = IndicatorSize > 0 ? IndicatorSize : 16;

        // Calculate left offset
        var centerY = ( height - thumb ) / 2.0;
        // The horizontal gap equals the vertical gap centerY. For example, width 40, height 20 and
        // thumb 12 give centerY 4, so left is 24 when enabled and 4 when not.
        var left = Enabled
            ? ( width - thumb - centerY ) // right
            : centerY; // left

        IndicatorMargin = new Thickness ( left, 0, 0, 0 );
    }
}
