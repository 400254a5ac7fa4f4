/*
 * Read-only RDM header values and parameter data, each typed to its byte or ushort width.
 */
namespace RALBENOR.Output.OutputDevices.Serializers.Rdm;

public interface IRdmParameter
{
  byte PortId { get; }
  byte MessageCount { get; }
  ushort SubDevice { get; }
  byte CommandClass { get; }
  ushort ParameterId { get; }
  byte[] ParameterData { get; }
}
