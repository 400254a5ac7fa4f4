/*
 * Pairs a device's output configuration with its parent's; the explicit constructor and
 * Deconstruct give it positional-record syntax, and ToString shows the pair as parent -> device.
 */
namespace RALBENOR.Data.Devices;

public sealed record ProxyDevice : IProxyDevice
{
    public ProxyDevice(OutputConfig Parent, OutputConfig Device)
    {
        this.Parent = Parent;
        this.Device = Device;
    }

    public OutputConfig Parent { get; init; }

    public OutputConfig Device { get; init; }

    public void Deconstruct(out OutputConfig Parent, out OutputConfig Device)
    {
        Parent = this.Parent;
        Device = this.Device;
    }

    public override string ToString()
    {
        return $"{Parent} -> {Device}";
    }
}
