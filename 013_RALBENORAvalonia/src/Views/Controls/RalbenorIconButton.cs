/*
 * Adds icon content to the shared button: IconText and FontAwesomeIconName are direct properties
 * with their own backing fields, and IconSize is a styled property that styles and templates can
 * set, with a default of 18.
 */
using Avalonia;

namespace RALBENOR.Avalonia.Views.Controls;

/// <summary>
/// Button showing either plain icon text or a Font Awesome icon name on top of the shared press and
/// toggle behaviour of RalbenorButtonBase.
/// </summary>
public class RalbenorIconButton : RalbenorButtonBase
{
    /// <summary>
    /// Change notifications come only from the setter's SetAndRaise, which ignores values equal to
    /// the current one.
    /// </summary>
    public static readonly DirectProperty<RalbenorIconButton, string?> IconTextProperty;

    private string _iconText;

    public static readonly DirectProperty<RalbenorIconButton, string?> FontAwesomeIconNameProperty;

    private string _fontAwesomeIconName;

    public static readonly StyledProperty<double> IconSizeProperty;

    public string? IconText
    {
        get
        {
            return _iconText;
        }
        set
        {
            SetAndRaise(IconTextProperty, ref _iconText, value);
        }
    }
        
    public string? FontAwesomeIconName
    {
        get
        {
            return _fontAwesomeIconName;
        }
        set
        {
            SetAndRaise(FontAwesomeIconNameProperty, ref _fontAwesomeIconName, value);
        }
    }

    public double IconSize
    {
        get => GetValue(IconSizeProperty);
        set => SetValue(IconSizeProperty, value);
    }

    static RalbenorIconButton()
    {
        IconTextProperty = AvaloniaProperty.RegisterDirect<RalbenorIconButton, string?>(
            "IconText",
            o => o.IconText,
            (o, v) => o.IconText = v);
            
        FontAwesomeIconNameProperty = AvaloniaProperty.RegisterDirect<RalbenorIconButton, string?>(
            "FontAwesomeIconName",
            o => o.FontAwesomeIconName,
            (o, v) => o.FontAwesomeIconName = v);
            
        // A template that reads IconSize gets 18 unless a style or a local value overrides it.
        IconSizeProperty = AvaloniaProperty.Register<RalbenorIconButton, double>(nameof(IconSize), defaultValue: 18);
            
        // Changing either icon source redraws the control; these triggers are added to the redraw
        // triggers the base class registers.
        AffectsRender<RalbenorIconButton>(IconTextProperty, FontAwesomeIconNameProperty);
    }
}
