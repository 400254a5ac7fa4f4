/*
 * Bindable device settings that raise property-change notifications. They cover the DHCP client
 * and server flags, the DMX MAB time, break time and repeat rate, and the LED colour as both a
 * colour and an index. They also cover the LED fade type and speed, the footswitch enabled and
 * inverted flags, and the port assignment. The static IP, netmask and gateway are each held as an
 * IPv4 address sub-view-model.
 */
using System.ComponentModel;
using Avalonia.Media;

namespace RALBENOR.ViewModels;

public interface IRalbenorDeviceConfigurationViewModel : INotifyPropertyChanged
{
    bool DhcpEnabled { get; set; }
    bool DhcpServerEnabled { get; set; }
    ushort DmxMabTime { get; set; }
    ushort DmxOutputBreakTime { get; set; }
    byte DmxRepeatRate { get; set; }
    /// <summary>
    /// RalbenorLedColor and RalbenorLedColourIndex are two forms of the same LED colour setting.
    /// </summary>
    Color RalbenorLedColor { get; set; }
    int RalbenorLedColourIndex { get; set; }
    int RalbenorLedFadeTypeIndex { get; set; }
    bool FootswitchEnabled { get; set; }
    bool FootswitchInverted { get; set; }
    byte LedFadeSpeed { get; set; }
    int PortAssignmentIndex { get; set; }
    IIpv4AddressControlViewModel StaticGatewayViewModel { get; }
    IIpv4AddressControlViewModel StaticIpViewModel { get; }
    IIpv4AddressControlViewModel StaticNetmaskViewModel { get; }
}
