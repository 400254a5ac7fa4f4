/*
 * Code-behind for an Avalonia user control that exposes a device name, a port label and a port as
 * nullable string styled properties, so parent views can set or bind them.
 */
using System.CodeDom.Compiler;
using Avalonia;
using Avalonia.Controls;

namespace RALBENOR.Views.DinPixie;

public partial class DinPixieDeviceHeading : UserControl
{
    /// <summary>
    /// Registered without a default value, so each of these properties reads null until it is set.
    /// </summary>
    public static readonly StyledProperty<string?> DeviceNameProperty =
        AvaloniaProperty.Register<DinPixieDeviceHeading, string?>(nameof(DeviceName));

    public static readonly StyledProperty<string?> PortLabelProperty =
        AvaloniaProperty.Register<DinPixieDeviceHeading, string?>(nameof(PortLabel));

    public static readonly StyledProperty<string?> PortProperty =
        AvaloniaProperty.Register<DinPixieDeviceHeading, string?>(nameof(Port));

    public DinPixieDeviceHeading()
    {
        // Loads the control's paired XAML content.
        InitializeComponent();
    }

    /// <summary>
    /// These wrappers go through GetValue and SetValue, so bindings and styles see every change.
    /// </summary>
    public string? DeviceName
    {
        get => GetValue(DeviceNameProperty);
        set => SetValue(DeviceNameProperty, value);
    }

    public string? PortLabel
    {
        get => GetValue(PortLabelProperty);
        set => SetValue(PortLabelProperty, value);
    }

    public string? Port
    {
        get => GetValue(PortProperty);
        set => SetValue(PortProperty, value);
    }
}
