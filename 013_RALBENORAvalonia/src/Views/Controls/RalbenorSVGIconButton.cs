/*
 * Adds vector image properties to the shared button. SvgPath and SvgUri are direct properties over
 * private fields, and SvgWidth and SvgHeight are styled properties with a default size of 24 by
 * 24. All four are registered so that changing any of them redraws the control.
 */
using System;
using Avalonia;

namespace RALBENOR.Avalonia.Views.Controls;

/// <summary>
/// Button drawing a vector image, given either as path data in SvgPath or as a file in SvgUri, with
/// the same press and toggle behaviour as RalbenorButtonBase.
/// </summary>
public class RalbenorSVGIconButton : RalbenorButtonBase
{
    /// <summary>
    /// Nullable; null means no path data is set.
    /// </summary>
    public static readonly DirectProperty<RalbenorSVGIconButton, string?> SvgPathProperty;

    private string? _svgPath;

    public static readonly DirectProperty<RalbenorSVGIconButton, Uri?> SvgUriProperty;

    private Uri? _svgUri;

    public static readonly StyledProperty<double> SvgWidthProperty;
    public static readonly StyledProperty<double> SvgHeightProperty;
        

    public string? SvgPath
    {
        get
        {
            return _svgPath;
        }
        set
        {
            // SetAndRaise stores the value and raises a change only if it differs, so assigning
            // the same string again does nothing.
            SetAndRaise(SvgPathProperty, ref _svgPath, value);
        }
    }
        
    public Uri? SvgUri
    {
        get
        {
            return _svgUri;
        }
        set
        {
            SetAndRaise(SvgUriProperty, ref _svgUri, value);
        }
    }

    public double SvgWidth
    {
        get => GetValue(SvgWidthProperty);
        set => SetValue(SvgWidthProperty, value);
    }
        
    public double SvgHeight
    {
        get => GetValue(SvgHeightProperty);
        set => SetValue(SvgHeightProperty, value);
    }

    static RalbenorSVGIconButton()
    {
        SvgPathProperty = AvaloniaProperty.RegisterDirect<RalbenorSVGIconButton, string?>(
            nameof(SvgPath),
            o => o.SvgPath,
            (o, v) => o.SvgPath = v);
            
        SvgUriProperty = AvaloniaProperty.RegisterDirect<RalbenorSVGIconButton, Uri?>(
            nameof(SvgUri),
            o => o.SvgUri,
            (o, v) => o.SvgUri = v);
            
        // Styled rather than direct, so width and height can come from styles; without a style or
        // local value, each is 24.
        SvgWidthProperty = AvaloniaProperty.Register<RalbenorSVGIconButton, double>(nameof(SvgWidth), defaultValue: 24);
        SvgHeightProperty = AvaloniaProperty.Register<RalbenorSVGIconButton, double>(nameof(SvgHeight), defaultValue: 24);
            
        // These redraw triggers are added to those the base class already registers.
        AffectsRender<RalbenorSVGIconButton>(SvgPathProperty, SvgUriProperty, SvgWidthProperty, SvgHeightProperty);
    }
}
