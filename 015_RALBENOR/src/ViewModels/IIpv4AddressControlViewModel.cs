/*
 * Holds an IPv4 address as four separately settable bytes, with parsing from a string and
 * comparison of the bytes against a string.
 */
namespace RALBENOR.ViewModels
{
    public interface IIpv4AddressControlViewModel
    {
        byte Byte0 { get; set; }

        byte Byte1 { get; set; }

        byte Byte2 { get; set; }

        byte Byte3 { get; set; }

        byte Maximum { get; }

        byte Minimum { get; }

        string IpAddress { get; }

        bool IsPropertiesAddressEqualTo(string ipAddressString);

        void ParseIpAddress(string ipAddressString);
    }
}
