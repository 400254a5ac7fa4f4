/*
 * Holds a device's editable settings as bindable reactive properties: DHCP client and server
 * flags, DMX timing and repeat rate, LED colour, fade type and speed, footswitch state and port
 * assignment. Three IPv4 address editors for the static IP, netmask and gateway are created in the
 * constructor and exposed through read-only properties.
 */
using Avalonia.Media;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.ViewModels;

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

    public RalbenorDeviceConfigurationViewModel()
    {
        // Each address field gets its own instance. The properties have no setters, so the same
        // editor serves its field for the view model's lifetime.
        _staticIpViewModel = new Ipv4AddressControlViewModel();
        _staticNetmaskViewModel = new Ipv4AddressControlViewModel();
        _staticGatewayViewModel = new Ipv4AddressControlViewModel();
    }

    public IIpv4AddressControlViewModel StaticGatewayViewModel => _staticGatewayViewModel;
    public IIpv4AddressControlViewModel StaticIpViewModel => _staticIpViewModel;
    public IIpv4AddressControlViewModel StaticNetmaskViewModel => _staticNetmaskViewModel;
}
