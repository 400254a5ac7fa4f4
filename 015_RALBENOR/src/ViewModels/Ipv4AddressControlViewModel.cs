/*
 * Holds an IPv4 address as four reactive octets plus a derived dotted string. The constructor
 * links octet changes to rebuilding that string. ParseIpAddress fills the octets from text, and
 * IsPropertiesAddressEqualTo compares the octets against parsed text.
 */
using System;
using System.Net;
using RALBENOR.Data.Logger;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.ViewModels;

public sealed partial class Ipv4AddressControlViewModel : ReactiveObject, IIpv4AddressControlViewModel
{
    private readonly byte _minimum = 0;
    [Reactive] private byte _byte0;
    [Reactive] private byte _byte1;
    [Reactive] private byte _byte2;
    [Reactive] private byte _byte3;
    [Reactive] private string _ipAddress;
    private readonly byte _maximum = 255;
    
    public Ipv4AddressControlViewModel()
    {
        this.WhenAnyValue(o => o.Byte0, o => o.Byte1, o => o.Byte2, o => o.Byte3)
            .Subscribe(_ =>
            {
                IpAddress = BuildIpAddressString();
            });
    }
    
    public byte Minimum => _minimum;
    public byte Maximum => _maximum;
    
    public void ParseIpAddress(string ipAddressString)
    {
        try
        {
            // Parse throws before any octet is assigned, so bad input leaves all four bytes as
            // they were. Each successful assignment fires the subscription, so IpAddress passes
            // through intermediate strings.
            var tokens = IPAddress.Parse(ipAddressString).GetAddressBytes();
            Byte0 = tokens[0];
            Byte1 = tokens[1];
            Byte2 = tokens[2];
            Byte3 = tokens[3];
        }
        catch (Exception ex)
        {
            // A parse failure is only logged, at info level, and is not rethrown.
            SerilogLogger.Instance.LogInfo($"Failed to parse IP address string: " +
                                           $"{ipAddressString}. Exception: {ex}");
        }
    }
    
    private string BuildIpAddressString()
    {
        return new IPAddress(
            [
                Byte0,
                Byte1,
                Byte2,
                Byte3,
            ])
            .ToString();
    }
    
    public bool IsPropertiesAddressEqualTo(string ipAddressString)
    {
        // This parse is not guarded, so an invalid string throws to the caller. Octets are
        // compared in order, returning false at the first mismatch.
        var tokens = IPAddress.Parse(ipAddressString).GetAddressBytes();
        if (Byte0 != tokens[0])
            return false;
        if (Byte1 != tokens[1])
            return false;
        if (Byte2 != tokens[2])
            return false;
        if (Byte3 != tokens[3])
            return false;
        
        return true;
    }
}
