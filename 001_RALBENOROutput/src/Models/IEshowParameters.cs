/*
 * Holds a show's settings as init-only properties, so they are fixed once set in construction; the
 * byte, ushort and uint types bound each count.
 */
namespace RALBENOR.Output.Models;

public interface IEshowParameters
{
  string Name { get; init; }

  byte OutputPortNumber { get; init; }
  bool OutputPortBackup { get; init; }
  ushort DmxChannelsCount { get; init; }
  ushort LoopCount { get; init; }
  byte DelayBeforeLooping { get; init; }
  uint FramesCount { get; init; }
  bool StartOnPowerup { get; init; }
}
