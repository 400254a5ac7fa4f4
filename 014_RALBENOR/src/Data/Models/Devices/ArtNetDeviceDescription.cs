/*
 * Immutable device settings whose constructor throws on null for each of the four strings. Port
 * defaults to zero unless an initializer sets it.
 */
namespace RALBENOR.Data.Models.Devices;

public record ArtNetDeviceDescription : IDeviceDescription
{
    public ArtNetDeviceDescription(
        string name,
        string shortName,
        string networkAddress,
        string networkMask)
    {
        Name = name ?? throw new ArgumentNullException(nameof(name));
        ShortName = shortName ?? throw new ArgumentNullException(nameof(shortName));
        NetworkAddress = networkAddress ?? throw new ArgumentNullException(nameof(networkAddress));
        NetworkMask = networkMask ?? throw new ArgumentNullException(nameof(networkMask));
    }

    public string Name { get; }

    /// <summary>
    /// Unlike Name, this can be replaced by an object initializer or a with-expression.
    /// </summary>
    public string ShortName { get; init; }

    public string NetworkAddress { get; }

    public string NetworkMask { get; }

    public ushort Port { get; init; }
}
