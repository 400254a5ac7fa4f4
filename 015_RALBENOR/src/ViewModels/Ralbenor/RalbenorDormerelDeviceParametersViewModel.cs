/*
 * Converts between an IP address input control and a device description of type T. GetParameters
 * builds a new T carrying the entered address, and SetParameters loads a description's address
 * into the control.
 */
using System.Net;
using RALBENOR.Commands;
using DORMEREL.Devices.Ralbenor;

namespace RALBENOR.ViewModels.Ralbenor;

public class RalbenorDormerelDeviceParametersViewModel<T> : RalbenorBaseViewModel
    where T : IRalbenorDormerelDeviceDescription, new()
{
    // False for a master device's config panel; true for a sub-device's.
    private bool _isSubDevice;

    public RalbenorDormerelDeviceParametersViewModel(
        RALBENOR.DependencyInjection.ViewModelServices services) : base(services) { }

    public bool IsSubDevice
    {
        get => _isSubDevice;
        set => _isSubDevice = value;
    }

    public Ipv4AddressControlViewModel IpAddress { get; } = new();

    public virtual T GetParameters()
    {
        var parameters = new T();

        // An empty control yields 0.0.0.0. IPAddress.Parse throws a FormatException on text that
        // is not an address.
        string ip = IpAddress.IpAddress ?? "0.0.0.0";
        parameters.Ipv4Address = IPAddress.Parse(ip);
        return parameters;
    }

    public virtual void SetParameters(T parameters)
    {
        // Throws on null before the address is formatted into the control.
        CommunityToolkit.Diagnostics.Guard.IsNotNull(parameters);

        IpAddress.ParseIpAddress(parameters.Ipv4Address.ToString());
    }
}
