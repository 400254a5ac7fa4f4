using RALBENOR.Output.Models;

namespace RALBENOR.Output.ProManaged.StandaloneShow;

public interface IHeaderSerializer
{
  /// <summary>
  ///   A 1-byte control, four-byte counter, and two bytes for CRC of the previous two items.
  /// </summary>
  ushort HeaderFullSize { get; }

  /// <summary>
  ///   Serializes eShow parameters into a byte array.
  /// </summary>
  byte[] Serialize(IEshowParameters parameters);

  /// <summary>
  ///   Deserializes eShow parameters into a Eshow parameters instance.
  /// </summary>
  IEshowParameters Deserialize(byte[] header);

  /// <summary>Deserializes eShow parameters while still knowing whether there was a header to read.</summary>
  StandaloneShowHeaderReadResult TryDeserialize(byte[] header);
}
