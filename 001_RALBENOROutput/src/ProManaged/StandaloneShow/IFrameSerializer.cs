/*
 * Packs show frames into records, each holding a time header and a checksum around the DMX data,
 * and unpacks them. The three Serialize overloads time frames from an optional reference point,
 * from a fixed reference, or from an explicit frame time.
 */
using RALBENOR.Output.Models;
using System;
using System.Collections;
using System.Collections.Generic;

namespace RALBENOR.Output.ProManaged.StandaloneShow;

public interface IFrameSerializer
{
  /// <summary>
  ///   First 4 bytes is frame time.
  /// </summary>
  ushort FrameHeaderSize { get; }

  /// <summary>
  ///   Last 2 bytes is frame checksum.
  /// </summary>
  ushort FrameCrcSize { get; }

  byte[] Serialize(IEshowParameters parameters, IEnumerable<StandaloneShowFrame> frames, DateTimeOffset? pointOfReference = null);
  byte[] Serialize(IEshowParameters parameters, DateTimeOffset pointOfReference, StandaloneShowFrame frame);
  byte[] Serialize(IEshowParameters parameters, StandaloneShowFrame frame, TimeSpan frameTime);
  /// <summary>
  /// expectedFramesCount says how many records to take from the buffer.
  /// </summary>
  IEnumerable<StandaloneShowFrame> Deserialize(byte[] serializedFrames, ushort dmxChannelsCount, uint expectedFramesCount);
  int GetSerializedFrameRecordLength(ushort dmxChannelsCount, int universesCount);
}
