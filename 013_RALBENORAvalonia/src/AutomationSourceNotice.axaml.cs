/*
 * A notice control that shows an icon, text and background, with close and hold actions, all
 * exposed as styled properties that can be bound or styled from markup. Pressing and releasing the
 * pointer on the hold handlers sends true and then false to HoldCommand, so the command can track
 * whether the notice is being held. Each property is a thin wrapper over GetValue and SetValue on
 * its registered styled property.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Input;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

#pragma warning disable CA1506
#pragma warning disable XAMDIAG01

namespace RALBENOR.Avalonia;

public partial class AutomationSourceNotice: UserControl
{
    public AutomationSourceNotice()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The command properties default to null, so close and hold do nothing until a command is
    /// assigned.
    /// </summary>
    public static readonly StyledProperty<ICommand?> CloseCommandProperty =
        AvaloniaProperty.Register<AutomationSourceNotice, ICommand?>(nameof(CloseCommand));

    public static readonly StyledProperty<string> CloseToolTipProperty =
        AvaloniaProperty.Register<AutomationSourceNotice, string>(nameof(CloseToolTip), string.Empty);

    public static readonly StyledProperty<ICommand?> HoldCommandProperty =
        AvaloniaProperty.Register<AutomationSourceNotice, ICommand?>(nameof(HoldCommand));

    public static readonly StyledProperty<string> TextProperty =
        AvaloniaProperty.Register<AutomationSourceNotice, string>(nameof(Text), string.Empty);

    public static readonly StyledProperty<IBrush?> IconBrushProperty =
        AvaloniaProperty.Register<AutomationSourceNotice, IBrush?>(nameof(IconBrush));

    public static readonly StyledProperty<IBrush?> NoticeBackgroundProperty =
        AvaloniaProperty.Register<AutomationSourceNotice, IBrush?>(nameof(NoticeBackground));

    /// <summary>
    /// Used as the icon whenever no Icon value is set.
    /// </summary>
    public static readonly StyledProperty<string> IconProperty =
        AvaloniaProperty.Register<AutomationSourceNotice, string>(nameof(Icon), "fa-solid fa-power-off");

    public static readonly StyledProperty<string> NoticeIdProperty =
        AvaloniaProperty.Register<AutomationSourceNotice, string>(nameof(NoticeId), "AutomationSource.OffNotice");

    public ICommand? CloseCommand
    {
        get => GetValue(CloseCommandProperty);

        set => SetValue(CloseCommandProperty, value);
    }

    public string CloseToolTip
    {
        get => GetValue(CloseToolTipProperty);

        set => SetValue(CloseToolTipProperty, value);
    }

    public ICommand? HoldCommand
    {
        get => GetValue(HoldCommandProperty);

        set => SetValue(HoldCommandProperty, value);
    }

    public string Text
    {
        get => GetValue(TextProperty);

        set => SetValue(TextProperty, value);
    }

    public IBrush? IconBrush
    {
        get => GetValue(IconBrushProperty);

        set => SetValue(IconBrushProperty, value);
    }

    public IBrush? NoticeBackground
    {
        get => GetValue(NoticeBackgroundProperty);

        set => SetValue(NoticeBackgroundProperty, value);
    }

    public string Icon
    {
        get => GetValue(IconProperty);

        set => SetValue(IconProperty, value);
    }

    public string NoticeId
    {
        get => GetValue(NoticeIdProperty);

        set => SetValue(NoticeIdProperty, value);
    }

    /// <summary>
    /// A null command or a false CanExecute makes this a no-op. Press and release are checked
    /// separately, so a command that turns disabled mid-press receives true but never the matching
    /// false.
    /// </summary>
    private void Hold(bool held)
    {
        if (HoldCommand?.CanExecute(held) ?? false)
        {
            HoldCommand.Execute(held);
        }
    }

    /// <summary>
    /// The sender and event arguments go unused; the handler signature only has to match the
    /// pointer event so the markup can attach it.
    /// </summary>
    [SuppressMessage("Style", "IDE0060:Разрешите удаление неиспользуемого параметра", Justification = "Required by XAML compiler.")]
    private void OnHoldPointerPressed(object? sender, PointerEventArgs e)
        => Hold(true);

    [SuppressMessage("Style", "IDE0060:Разрешите удаление неиспользуемого параметра", Justification = "Required by XAML compiler.")]
    private void OnHoldPointerReleased(object? sender, PointerEventArgs e)
        => Hold(false);
}
