/*
 * Compares string IP addresses for equality or a shared subnet, with or without a netmask for each
 * address.
 */
namespace RALBENOR.Output.Network;

public interface INetworkAddressClassificator
{
  bool IsFromTheSameSubnet(in string ipAddress0, in string ipAddress1);
  bool IsFromTheSameSubnet(in string ipAddress0, in string netmask0, in string ipAddress1, in string netmask1);
  
  bool IsIpAddressTheSame(string ipAddress0, string ipAddress1);
}
