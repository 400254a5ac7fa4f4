/*
 * Defines a reusable Avalonia user control that holds a title, a message and two optional brushes
 * as styled properties, so each can be set, styled or bound like any built-in control property.
 * The CLR properties only read and write these registered values.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace RALBENOR.Avalonia;

public partial class AutomationEmptyState : UserControl
{
    /// <summary>
    /// Registered with string.Empty as its default, so Title reads as empty rather than null when
    /// unset; Message below works the same way.
    /// </summary>
    public static readonly StyledProperty<string> TitleProperty =
        AvaloniaProperty.Register<AutomationEmptyState, string>(nameof(Title), string.Empty);

    public static readonly StyledProperty<string> MessageProperty =
        AvaloniaProperty.Register<AutomationEmptyState, string>(nameof(Message), string.Empty);

    /// <summary>
    /// No default is given, so both brush properties stay null until something assigns them.
    /// </summary>
    public static readonly StyledProperty<IBrush?> SourceTileBrushProperty =
        AvaloniaProperty.Register<AutomationEmptyState, IBrush?>(nameof(SourceTileBrush));

    public static readonly StyledProperty<IBrush?> SourceBrushProperty =
        AvaloniaProperty.Register<AutomationEmptyState, IBrush?>(nameof(SourceBrush));
    
    public AutomationEmptyState()
    {
        // Loads the XAML paired with this partial class.
        InitializeComponent();
    }

    public string Title
    {
        // Goes through GetValue and SetValue, so bindings and styles see every change.
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Message
    {
        get => GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public IBrush? SourceTileBrush
    {
        get => GetValue(SourceTileBrushProperty);
        set => SetValue(SourceTileBrushProperty, value);
    }

    public IBrush? SourceBrush
    {
        get => GetValue(SourceBrushProperty);
        set => SetValue(SourceBrushProperty, value);
    }
}
