using RALBENOR.Output.Models;

namespace RALBENOR.Output.ProManaged.StandaloneShow;

public interface IHeaderControlByteSerializer
{
  /// <summary>
  /// Serializes eShow parameters (for now control byte only) into a byte array.
  /// </summary>
  byte Serialize(IEshowParameters parameters);

  /// <summary>
  ///   Deserializes eShow parameters (for now control byte only) into a Eshow parameters instance.
  /// </summary>
  IEshowParameters Deserialize(byte controlByte, IEshowParameters parameters);
}
