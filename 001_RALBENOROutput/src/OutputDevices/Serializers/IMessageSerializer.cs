/*
 * Produces the bytes of one message through a single Create call.
 */
namespace RALBENOR.Output.OutputDevices.Serializers;

public interface IMessageSerializer
{
  byte[] Create();
}
