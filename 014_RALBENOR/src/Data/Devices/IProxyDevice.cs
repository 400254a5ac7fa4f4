namespace RALBENOR.Data.Devices;

/// <summary>
/// A device reached through another one (<see cref="ProxyDevice"/>).
/// </summary>
public interface IProxyDevice
{
    OutputConfig Parent { get; }
    OutputConfig Device { get; }
}
