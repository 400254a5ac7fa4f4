/*
 * Converts standalone shows between bytes and IEshow models, covering the header and the frames.
 * Deserialize either takes the device's timestamp, CRC and header sizes or takes none.
 * TryDeserializeHeader reports a status where DeserializeHeader returns only the parameters.
 */
using System;
using RALBENOR.Output.Models;
using System.Collections.Generic;

namespace RALBENOR.Output.ProManaged.StandaloneShow;

public interface IEshowSerializer
{
  public string FileExtension { get; }
  public string FileFormatVersion { get; }

  IEshow Deserialize(byte[] data, byte showFrameTimestampSize, byte showCrcSize, byte showHeaderSize);
  IEshow Deserialize(byte[] data);
  /// <summary>Reads the parameters while still knowing whether there was anything to read.</summary>
  StandaloneShowHeaderReadResult TryDeserializeHeader(byte[] data);
  IEshowParameters DeserializeHeader(byte[] data, byte showHeaderSize, byte showCrcSize);
  /// <summary>
  /// Record length grows with the channel count, the timestamp size and the universes per frame.
  /// </summary>
  int GetFrameRecordLength(ushort dmxChannelsCount, byte showFrameTimestampSize, int countOfUnversesInTheFrame);
  /// <summary>
  /// The reference time and a second serializer are both optional.
  /// </summary>
  byte[] Serialize(IEshowParameters paramerters, IEnumerable<StandaloneShowFrame> frames, DateTimeOffset? pointOfReferenceUtc = null, IEshowSerializer? eshowSerializer = null);
  IReadOnlyCollection<byte> SerializeHeader(IEshowParameters parameters);
}
