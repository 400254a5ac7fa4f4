/*
 * Answers questions about output configurations: whether one uses an ArtNet method, whether two
 * share a subnet or an IP address, and whether two ArtNet configurations can reach the same
 * device. Address comparisons go to a network address classificator. The choice of a config
 * creator goes to an output device classificator. Either classificator can be passed to the
 * constructor, and a default instance is used when the argument is null.
 */
namespace RALBENOR.Output.OutputDevices;

using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Output.Network;

public sealed class OutputDeviceChecker : IOutputDeviceChecker
{
    private readonly IOutputDeviceClassificator _outputDeviceClassificator;
    private readonly INetworkAddressClassificator _networkAddressClassificator;

    public OutputDeviceChecker(
        IOutputDeviceClassificator outputDeviceClassificator = null,
        INetworkAddressClassificator networkAddressClassificator = null
    )
    {
        _outputDeviceClassificator = outputDeviceClassificator ?? new OutputDeviceClassificator();
        _networkAddressClassificator = networkAddressClassificator ?? new NetworkAddressClassificator();
    }

    private IOutputDeviceClassificator OutputDeviceClassificator => _outputDeviceClassificator;
    private INetworkAddressClassificator NetworkAddressClassificator => _networkAddressClassificator;

    /// <summary>
    /// Guard.IsNotNull throws ArgumentNullException for a null config, so any call that starts with
    /// this check also rejects null.
    /// </summary>
    public bool IsArtNetConfig( OutputConfig config )
    {
        Guard.IsNotNull( config );
        return config.Method is OutputMethod.ArtNet or OutputMethod.ArtNetDmx;
    }

    /// <summary>
    /// The comparison uses each config's AddressForOutput together with its own NetworkMask, not
    /// its Address.
    /// </summary>
    public bool IsFromTheSameSubnet( OutputConfig config0, OutputConfig config1 )
    {
        if ( config0 == null )
        {
            throw new ArgumentNullException( nameof( config0 ) );
        }

        if ( config1 == null )
        {
            throw new ArgumentNullException( nameof( config1 ) );
        }

        return NetworkAddressClassificator.IsFromTheSameSubnet(
            config0.AddressForOutput,
            config0.NetworkMask,
            config1.AddressForOutput,
            config1.NetworkMask
        );
    }

    public bool IsIpAddressTheSame( string ipAddress0, string ipAddress1 )
    {
        return NetworkAddressClassificator.IsIpAddressTheSame( ipAddress0, ipAddress1 );
    }

    /// <summary>
    /// A config with any non-ArtNet method throws ArgumentOutOfRangeException. Configs on different
    /// subnets always give false. For example, ArtNet with ArtNetDmx on the same subnet gives true
    /// without comparing addresses, while ArtNetDmx with ArtNetDmx gives true only when both
    /// Address values are the same IP.
    /// </summary>
    public bool CanArtNetConfigsReachTheSameDevice( OutputConfig config0, OutputConfig config1 )
    {
        if ( !IsArtNetConfig( config0 ) )
        {
            throw new ArgumentOutOfRangeException( nameof( config0 ) + ".Method", nameof( config0 ) + " should be of only ArtNet methods." );
        }

        if ( !IsArtNetConfig( config1 ) )
        {
            throw new ArgumentOutOfRangeException( nameof( config1 ) + ".Method", nameof( config1 ) + " should be of only ArtNet methods." );
        }

        // Different subnets => can't reach the same device
        if ( !IsFromTheSameSubnet( config0, config1 ) )
        {
            return false;
        }

        // When the subnet is shared, any pair that includes a plain ArtNet config counts as able
        // to reach the same device.
        if ( config0.Method.Equals( OutputMethod.ArtNet ) && config1.Method.Equals( OutputMethod.ArtNet ) )
        {
            return true;
        }

        if ( config0.Method.Equals( OutputMethod.ArtNet ) && config1.Method.Equals( OutputMethod.ArtNetDmx ) )
        {
            return true;
        }

        if ( config0.Method.Equals( OutputMethod.ArtNetDmx ) && config1.Method.Equals( OutputMethod.ArtNet ) )
        {
            return true;
        }

        // This is reached only when both configs are ArtNetDmx. It compares Address, not the
        // AddressForOutput used for the subnet check.
        return IsIpAddressTheSame( config0.Address, config1.Address );
    }

    public IOutputConfigCreator CreateOutputConfigCreator( IOutputDevice device, OutputConfig config, IOutputHub outputHub )
    {
        if ( device == null )
        {
            throw new ArgumentNullException( nameof( device ) );
        }

        if ( config == null )
        {
            throw new ArgumentNullException( nameof( config ) );
        }

        // Only configs classified as FTDI get a creator. Any other config throws
        // NotSupportedException naming its method. outputHub is not checked for null and is passed
        // through as given.
        return OutputDeviceClassificator.IsFtdiDevice( config )
            ? new DmxDevicesOutputConfigCreator( OutputDeviceClassificator, device, outputHub )
            : throw new NotSupportedException( $"Unsupported {nameof( OutputMethod )} value: {config.Method}." );
    }
}
