/*
 * Defines a fixed-size templated control whose appearance is driven by styled properties: a title
 * and subtitle, four flags (IsSelected, IsPreview, HasError, IsUsing), a main brush and four
 * background brushes. Each CLR property only forwards to GetValue or SetValue on its styled
 * property. Values can therefore come from bindings, styles or local assignment, and every change
 * goes through the Avalonia property system. Apart from the size set in the constructor, the class
 * holds no behavior of its own.
 */
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace RALBENOR.Avalonia;

public class RalbenorAddress : TemplatedControl
{
    /// <summary>
    /// Alpha 192 of 255 makes the default caption backing about three-quarters opaque black. As
    /// with each brush default here, this one SolidColorBrush object is shared by every instance
    /// that leaves the property unset, so changing its Color alters all of them.
    /// </summary>
    public static readonly StyledProperty<SolidColorBrush> CaptionBackgroundProperty =
        AvaloniaProperty.Register<RalbenorAddress, SolidColorBrush>(
            name : nameof ( CaptionBackground ),
            defaultValue : new SolidColorBrush ( Color.FromArgb ( 192, 0, 0, 0 ) )
        );

    /// <summary>
    /// Default is gray at alpha 64, about a quarter opaque.
    /// </summary>
    public static readonly StyledProperty<SolidColorBrush> PreviewBackgroundProperty =
        AvaloniaProperty.Register<RalbenorAddress, SolidColorBrush>(
            name : nameof ( PreviewBackground ),
            defaultValue : new SolidColorBrush ( Color.FromArgb ( 64, 128, 128, 128 ) )
        );

    /// <summary>
    /// Default is RGB 0,168,232 at alpha 128, about half opaque.
    /// </summary>
    public static readonly StyledProperty<SolidColorBrush> SelectionBackgroundProperty =
        AvaloniaProperty.Register<RalbenorAddress, SolidColorBrush>(
            name : nameof ( SelectionBackground ),
            defaultValue : new SolidColorBrush ( Color.FromArgb ( 128, 0, 168, 232 ) )
        );

    /// <summary>
    /// Default is pure red at alpha 64, so it stays translucent.
    /// </summary>
    public static readonly StyledProperty<SolidColorBrush> ErrorBackgroundProperty =
        AvaloniaProperty.Register<RalbenorAddress, SolidColorBrush>(
            name : nameof ( ErrorBackground ),
            defaultValue : new SolidColorBrush ( Color.FromArgb ( 64, 255, 0, 0 ) )
        );

    /// <summary>
    /// Title and SubTitle default to an empty string rather than null, so reads return text until a
    /// value is set.
    /// </summary>
    public static readonly StyledProperty<string> TitleProperty =
        AvaloniaProperty.Register<RalbenorAddress, string> (
            name : nameof ( Title ),
            defaultValue : string.Empty
        );

    public static readonly StyledProperty<string> SubTitleProperty =
        AvaloniaProperty.Register<RalbenorAddress, string> (
            name : nameof ( SubTitle ),
            defaultValue : string.Empty
        );

    public static readonly StyledProperty<bool> IsSelectedProperty =
        AvaloniaProperty.Register<RalbenorAddress, bool> (
            name : nameof ( IsSelected ),
            defaultValue : false
        );

    /// <summary>
    /// The default main brush is Colors.Transparent, with alpha 0.
    /// </summary>
    public static readonly StyledProperty<SolidColorBrush> BrushProperty =
        AvaloniaProperty.Register<RalbenorAddress, SolidColorBrush> (
            name : nameof ( Brush ),
            defaultValue : new SolidColorBrush ( Colors.Transparent )
        );

    /// <summary>
    /// All four flags default to false, and the class never sets them itself.
    /// </summary>
    public static readonly StyledProperty<bool> IsPreviewProperty =
        AvaloniaProperty.Register<RalbenorAddress, bool> (
            name : nameof ( IsPreview ),
            defaultValue : false
        );

    public static readonly StyledProperty<bool> HasErrorProperty =
        AvaloniaProperty.Register<RalbenorAddress, bool> (
            name : nameof ( HasError ),
            defaultValue : false
        );

    public static readonly StyledProperty<bool> IsUsingProperty =
        AvaloniaProperty.Register<RalbenorAddress, bool> (
            name : nameof ( IsUsing ),
            defaultValue : false
        );

    public string Title
    {
        get => GetValue ( TitleProperty );
        set => SetValue ( TitleProperty, value );
    }

    public string SubTitle
    {
        get => GetValue ( SubTitleProperty );
        set => SetValue ( SubTitleProperty, value );
    }

    public bool IsSelected
    {
        get => GetValue ( IsSelectedProperty );
        set => SetValue ( IsSelectedProperty, value );
    }

    public SolidColorBrush Brush
    {
        get => GetValue ( BrushProperty );
        set => SetValue ( BrushProperty, value );
    }

    public bool IsPreview
    {
        get => GetValue ( IsPreviewProperty );
        set => SetValue ( IsPreviewProperty, value );
    }

    public bool HasError
    {
        get => GetValue ( HasErrorProperty );
        set => SetValue ( HasErrorProperty, value );
    }

    public bool IsUsing
    {
        get => GetValue ( IsUsingProperty );
        set => SetValue ( IsUsingProperty, value );
    }

    public SolidColorBrush PreviewBackground
    {
        get => GetValue ( PreviewBackgroundProperty );
        set => SetValue ( PreviewBackgroundProperty, value );
    }

    public SolidColorBrush ErrorBackground
    {
        get => GetValue ( ErrorBackgroundProperty );
        set => SetValue ( ErrorBackgroundProperty, value );
    }

    public SolidColorBrush SelectionBackground
    {
        get => GetValue ( SelectionBackgroundProperty );
        set => SetValue ( SelectionBackgroundProperty, value );
    }

    public SolidColorBrush CaptionBackground
    {
        get => GetValue ( CaptionBackgroundProperty );
        set => SetValue ( CaptionBackgroundProperty, value );
    }

    /// <summary>
    /// Width and Height are set as local values, which outrank style setters, so a style cannot
    /// resize the control unless the local value is cleared or replaced.
    /// </summary>
    public RalbenorAddress ()
    {
        Width = 38;
        Height = 38;
    }
}
