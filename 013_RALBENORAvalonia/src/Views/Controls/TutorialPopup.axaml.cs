using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace RALBENOR.Avalonia.Views.Controls;

/// <summary>
/// Which edge of the popup the floating arrow attaches to.
/// </summary>
public enum TutorialArrowSide
{
    /// <summary>No arrow.</summary>
    None,
    /// <summary>Arrow on the left edge, pointing left (popup sits to the RIGHT of target).</summary>
    Left,
    /// <summary>Arrow on the right edge, pointing right (popup sits to the LEFT of target).</summary>
    Right,
    /// <summary>Arrow on the bottom edge, pointing down (popup sits ABOVE the target).</summary>
    Bottom,
}

/// <summary>
/// Rich tutorial popup with title, body, optional tips list, and a floating
/// arrow that points at the element being explained.
/// </summary>
public partial class TutorialPopup : UserControl
{
    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<TutorialPopup, string?>(nameof(Title));

    public static readonly StyledProperty<string?> BodyProperty =
        AvaloniaProperty.Register<TutorialPopup, string?>(nameof(Body));

    /// <summary>
    /// Registered as a direct property, so Tips is not styleable and has no default beyond the
    /// field initializer.
    /// </summary>
    public static readonly DirectProperty<TutorialPopup, IReadOnlyList<string>?> TipsProperty =
        AvaloniaProperty.RegisterDirect<TutorialPopup, IReadOnlyList<string>?>(
            nameof(Tips),
            getter: o => o.Tips,
            setter: (o, v) => o.Tips = v);

    public static readonly StyledProperty<TutorialArrowSide> ArrowSideProperty =
        AvaloniaProperty.Register<TutorialPopup, TutorialArrowSide>(nameof(ArrowSide));

    public static readonly DirectProperty<TutorialPopup, bool> ShowLeftArrowProperty =
        AvaloniaProperty.RegisterDirect<TutorialPopup, bool>(
            nameof(ShowLeftArrow),
            getter: o => o.ShowLeftArrow);

    public static readonly DirectProperty<TutorialPopup, bool> ShowRightArrowProperty =
        AvaloniaProperty.RegisterDirect<TutorialPopup, bool>(
            nameof(ShowRightArrow),
            getter: o => o.ShowRightArrow);

    public static readonly DirectProperty<TutorialPopup, bool> ShowBottomArrowProperty =
        AvaloniaProperty.RegisterDirect<TutorialPopup, bool>(
            nameof(ShowBottomArrow),
            getter: o => o.ShowBottomArrow);

    /// <summary>
    /// Offset of the arrow from the popup's top edge (for left/right arrows)
    /// or from its left edge (for the bottom arrow).
    /// </summary>
    public static readonly StyledProperty<double> ArrowOffsetProperty =
        AvaloniaProperty.Register<TutorialPopup, double>(nameof(ArrowOffset), 24);

    public string? Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string? Body
    {
        get => GetValue(BodyProperty);
        set => SetValue(BodyProperty, value);
    }

    /// <summary>
    /// Starts as an empty array rather than null, so the tips list binds to an empty source until
    /// Tips is set; null may still be assigned.
    /// </summary>
    private IReadOnlyList<string>? _tips = Array.Empty<string>();
    public IReadOnlyList<string>? Tips
    {
        get => _tips;
        // SetAndRaise notifies only when the reference changes; changing items inside the same
        // list does not refresh the popup.
        set => SetAndRaise(TipsProperty, ref _tips, value);
    }

    public TutorialArrowSide ArrowSide
    {
        get => GetValue(ArrowSideProperty);
        set => SetValue(ArrowSideProperty, value);
    }

    /// <summary>
    /// At most one of these three is true, so at most one arrow is ever visible.
    /// </summary>
    public bool ShowLeftArrow => ArrowSide == TutorialArrowSide.Left;
    public bool ShowRightArrow => ArrowSide == TutorialArrowSide.Right;
    public bool ShowBottomArrow => ArrowSide == TutorialArrowSide.Bottom;

    public double ArrowOffset
    {
        get => GetValue(ArrowOffsetProperty);
        set => SetValue(ArrowOffsetProperty, value);
    }

    static TutorialPopup()
    {
        // The Show*Arrow flags are computed from ArrowSide with no backing field, so bindings see
        // a change only if it is raised here on every ArrowSide change.
        ArrowSideProperty.Changed.AddClassHandler<TutorialPopup>((p, _) =>
        {
            // Old values are the negation of the new ones, so for each flag the reported
            // transition is only accurate when that side was entered or left; the other two may
            // raise a false-to-false or true-to-true notice.
            p.RaisePropertyChanged(ShowLeftArrowProperty, !p.ShowLeftArrow, p.ShowLeftArrow);
            p.RaisePropertyChanged(ShowRightArrowProperty, !p.ShowRightArrow, p.ShowRightArrow);
            p.RaisePropertyChanged(ShowBottomArrowProperty, !p.ShowBottomArrow, p.ShowBottomArrow);
        });
    }

    public TutorialPopup()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The popup does not hide itself; the host must handle this event to close it.
    /// </summary>
    public event EventHandler? CloseRequested;

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }
}
