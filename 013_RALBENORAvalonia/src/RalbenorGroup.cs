/*
 * Implements a headered content control that runs one command on a single press and another on a
 * double press, and on a double press can collapse or restore its content. Presses are filtered by
 * the Name of the element hit, so only elements whose Name contains "Group" react. ShowContent
 * drives the content's IsVisible directly, and CanHideContent decides whether double presses
 * toggle it. After the template is applied, UpdateHeader shows either the GroupGrid or the
 * PART_GroupHeader presenter, and it runs again whenever HeaderTemplate changes.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Presenters;
using Avalonia.Input;

namespace RALBENOR.Avalonia;

public class RalbenorGroup : HeaderedContentControl
{
    // Properties
    public static readonly DirectProperty<RalbenorGroup, ICommand?> ClickCommandProperty =
        AvaloniaProperty.RegisterDirect<RalbenorGroup, ICommand?> (
            nameof ( ClickCommand ),
            group => group.ClickCommand,
            ( button, command ) => button.ClickCommand = command,
            enableDataValidation : true );

    private ICommand? _clickCommand;

    // Used to "hide" all content and only show the header
    public static readonly DirectProperty<RalbenorGroup, bool> ShowContentProperty =
        AvaloniaProperty.RegisterDirect<RalbenorGroup, bool> (
            nameof ( ShowContent ),
            o => o.ShowContent,
            ( o, v ) => o.ShowContent = v ) ;

    /// <summary>
    /// Starts true, so content is visible until the first double press hides it; unlike
    /// CanHideContent, its registration passes no unsetValue.
    /// </summary>
    private bool _showContent = true;

    // Used to enable or disable the "hide" mechanism
    public static readonly DirectProperty<RalbenorGroup, bool> CanHideContentProperty =
        AvaloniaProperty.RegisterDirect<RalbenorGroup, bool> (
            nameof ( CanHideContent ),
            o => o.CanHideContent,
            ( o, v ) => o.CanHideContent = v,
            unsetValue : true ) ;
            
    private bool _canHideContent = true;

    public static readonly DirectProperty<RalbenorGroup, ICommand?> DoubleClickCommandProperty =
        AvaloniaProperty.RegisterDirect<RalbenorGroup, ICommand?> (
            nameof ( DoubleClickCommand ),
            group => group.DoubleClickCommand,
            ( button, command ) => button.DoubleClickCommand = command,
            enableDataValidation : true );

    private ICommand? _doubleClickCommand;

    public static readonly StyledProperty<object?> ClickCommandParameterProperty =
        AvaloniaProperty.Register<RalbenorGroup, object?> ( nameof ( ClickCommandParameter ) );

    public static readonly StyledProperty<object?> DoubleClickCommandParameterProperty =
        AvaloniaProperty.Register<RalbenorGroup, object?> ( nameof ( DoubleClickCommandParameter ) );

    public ICommand? ClickCommand
    {
        get => _clickCommand;
        set => SetAndRaise ( ClickCommandProperty, ref _clickCommand, value );
    }

    public bool ShowContent
    {
        get => _showContent;
        set
        {
            // Only content that is itself a Visual is hidden or shown; other content objects are
            // left as they are, and IsVisible is written even when the value did not change.
            SetAndRaise ( ShowContentProperty, ref _showContent, value );
            
            // Hide or show the content
            if ( Content is Visual visual )
                visual.IsVisible = value;
        }
        
    }

    public bool CanHideContent
    {
        get => _canHideContent;
        set => SetAndRaise ( CanHideContentProperty, ref _canHideContent, value );
    }


    public ICommand? DoubleClickCommand
    {
        get => _doubleClickCommand;
        set => SetAndRaise ( DoubleClickCommandProperty, ref _doubleClickCommand, value );
    }

    public object? ClickCommandParameter
    {
        get => GetValue ( ClickCommandParameterProperty );
        set => SetValue ( ClickCommandParameterProperty, value );
    }

    public object? DoubleClickCommandParameter
    {
        get => GetValue ( DoubleClickCommandParameterProperty );
        set => SetValue ( DoubleClickCommandParameterProperty, value );
    }

    private int _clickCount; // Click count of the last pointer press

    private Grid? _groupGrid;
    private ContentPresenter? _headerPresenter;

    static RalbenorGroup ()
    {
        // Registered for RalbenorToggle, not RalbenorGroup, so it does not cause this group to re-render.
        AffectsRender<RalbenorToggle> ( ShowContentProperty );
    }


    protected override void OnPointerPressed ( PointerPressedEventArgs e )
    {
        // A double click arrives as one press with ClickCount 1 and then one with ClickCount 2, so
        // ClickCommand runs before DoubleClickCommand; counts of 3 or more run neither.
        _clickCount = e.ClickCount;

        var name = ( e.Source as Control )?.Name;
        // Presses whose source has no Name, or a Name without the case-sensitive text "Group" (as
        // GroupGrid has), are ignored after the click count is recorded.
        if ( name == null || !name.Contains ( "Group" ) ) return;

        if ( _clickCount == 1 )
        {
            ClickCommand?.Execute ( ClickCommandParameter );

        } else if ( _clickCount == 2 )
        {
            DoubleClickCommand?.Execute ( DoubleClickCommandParameter );
            
            //Toggle the hide of the content
            if (CanHideContent) ShowContent = !ShowContent;
        }
    }

    protected override void OnPropertyChanged ( AvaloniaPropertyChangedEventArgs change )
    {
        base.OnPropertyChanged ( change );

        // A HeaderTemplate that is set or cleared after the template is applied has to trigger the
        // header choice again.
        if ( change.Property.Equals ( HeaderTemplateProperty ) ) UpdateHeader ();
    }

    protected override void OnApplyTemplate ( TemplateAppliedEventArgs e )
    {
        base.OnApplyTemplate ( e );

        // Find returns null when the template lacks these names; UpdateHeader checks both for
        // null.
        _groupGrid = e.NameScope.Find<Grid> ( "GroupGrid" );
        _headerPresenter = e.NameScope.Find<ContentPresenter> ( "PART_GroupHeader" );

        UpdateHeader ();
    }

    private void UpdateHeader ()
    {
        // Exactly one of the two is made visible: with no HeaderTemplate the built-in grid shows,
        // and with any HeaderTemplate the presenter shows.
        var shouldShowGrid = HeaderTemplate == null;

        if ( _groupGrid != null ) _groupGrid.IsVisible = shouldShowGrid;

        if ( _headerPresenter != null ) _headerPresenter.IsVisible = !shouldShowGrid;
    }
}
