/*
 * Avalonia user control exposing a dismiss command and its tooltip text as styled properties a
 * parent view can set or bind; the constructor loads the control's markup.
 */
using Avalonia.Controls;
using Avalonia;
using System.Windows.Input;
using RALBENOR.ViewModels.DinPixieV2;

namespace RALBENOR.Views.DinPixie;

public partial class DinPixieV2ResultBanner : UserControl
{
    /// <summary>
    /// Registered without a default value, so this command and the tooltip text below start as null
    /// until a binding or style sets them.
    /// </summary>
    public static readonly StyledProperty<ICommand?> DismissCommandProperty =
        AvaloniaProperty.Register<DinPixieV2ResultBanner, ICommand?>(nameof(DismissCommand));

    public ICommand? DismissCommand
    {
        get => GetValue(DismissCommandProperty);
        set => SetValue(DismissCommandProperty, value);
    }

    public static readonly StyledProperty<string?> DismissToolTipProperty =
        AvaloniaProperty.Register<DinPixieV2ResultBanner, string?>(nameof(DismissToolTip));

    public string? DismissToolTip
    {
        get => GetValue(DismissToolTipProperty);
        set => SetValue(DismissToolTipProperty, value);
    }

    public DinPixieV2ResultBanner() => InitializeComponent();
}
