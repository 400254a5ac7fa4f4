using Avalonia.Media;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.ViewModels;

/// <summary>
/// Settings of one output device: network addressing, DMX signal timing, LED colour and fade, and
/// footswitch.
/// </summary>
public interface IRalbenorDeviceConfigurationViewModel
{
    IIpv4AddressControlViewModel StaticGatewayViewModel { get; }
    IIpv4AddressControlViewModel StaticIpViewModel { get; }
    IIpv4AddressControlViewModel StaticNetmaskViewModel { get; }
    bool DhcpEnabled { get; set; }
    bool DhcpServerEnabled { get; set; }
    /// <summary>
    /// DMX MAB and break times are held as 16-bit values and the repeat rate as 8-bit; the units
    /// are not set here.
    /// </summary>
    ushort DmxMabTime { get; set; }
    ushort DmxOutputBreakTime { get; set; }
    byte DmxRepeatRate { get; set; }
    Color RalbenorLedColor { get; set; }
    /// <summary>
    /// Index fields hold a selection position in a list, not the value itself.
    /// </summary>
    int RalbenorLedColourIndex { get; set; }
    int RalbenorLedFadeTypeIndex { get; set; }
    bool FootswitchEnabled { get; set; }
    bool FootswitchInverted { get; set; }
    byte LedFadeSpeed { get; set; }
    int PortAssignmentIndex { get; set; }
}

internal partial class RalbenorDeviceConfigurationViewModel : ReactiveObject, IRalbenorDeviceConfigurationViewModel
{
    [Reactive] private bool _dhcpEnabled;
    [Reactive] private bool _dhcpServerEnabled;
    [Reactive] private ushort _dmxMabTime;
    [Reactive] private ushort _dmxOutputBreakTime;
    [Reactive] private byte _dmxRepeatRate;
    [Reactive] private Color _ralbenorLedColor;
    [Reactive] private int _ralbenorLedColourIndex;
    [Reactive] private int _ralbenorLedFadeTypeIndex;
    [Reactive] private bool _footswitchEnabled;
    [Reactive] private bool _footswitchInverted;
    [Reactive] private byte _ledFadeSpeed;
    [Reactive] private int _portAssignmentIndex;
    private readonly IIpv4AddressControlViewModel _staticIpViewModel;
    private readonly IIpv4AddressControlViewModel _staticNetmaskViewModel;
    private readonly IIpv4AddressControlViewModel _staticGatewayViewModel;

    /// <summary>
    /// Each address editor is created once here and never replaced, so bindings to these properties
    /// stay valid for the whole lifetime.
    /// </summary>
    public RalbenorDeviceConfigurationViewModel()
    {
        _staticIpViewModel = new Ipv4AddressControlViewModel();
        _staticNetmaskViewModel = new Ipv4AddressControlViewModel();
        _staticGatewayViewModel = new Ipv4AddressControlViewModel();
    }

    public IIpv4AddressControlViewModel StaticGatewayViewModel => _staticGatewayViewModel;
    public IIpv4AddressControlViewModel StaticIpViewModel => _staticIpViewModel;
    public IIpv4AddressControlViewModel StaticNetmaskViewModel => _staticNetmaskViewModel;
}
