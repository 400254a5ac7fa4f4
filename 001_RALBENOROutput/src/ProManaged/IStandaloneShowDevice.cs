/*
 * Stores, reads, erases and starts a standalone show in a device's memory. The serializer and the
 * timestamp, CRC and header sizes together describe the byte layout, and they match the parameters
 * of IEshowSerializer.Deserialize. Erase, read and write report progress through an async callback
 * given an int and the token.
 */
using RALBENOR.Output.ProManaged.StandaloneShow;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Output.ProManaged;

public interface IStandaloneShowDevice
{
  IEshowSerializer EshowSerializer { get; }

  ushort ShowSlotsPerFrame { get; }
  byte ShowFrameTimestampSize { get; }
  byte ShowCrcSize { get; }
  byte ShowHeaderSize { get; }

  public Task<uint> GetMemorySizeInBytesAsync(CancellationToken cancellationToken);
  public Task ShowEraseMemoryAsync(Func<int, CancellationToken, Task> reportProgress, CancellationToken cancellationToken);
  public Task<byte[]> ShowReadAsync(Func<int, CancellationToken, Task> reportProgress, CancellationToken cancellationToken);
  /// <summary>
  /// maxReadLength caps the number of bytes read; the other overload sets no cap.
  /// </summary>
  public Task<byte[]> ShowReadAsync(Func<int, CancellationToken, Task> reportProgress, uint maxReadLength, CancellationToken cancellationToken);
  public Task ShowStartAsync(CancellationToken cancellationToken);
  public ValueTask ShowStopAsync(CancellationToken cancellationToken);
  public Task ShowWriteAsync(byte[] showData, Func<int, CancellationToken, Task> reportProgress, CancellationToken cancellationToken);
  public byte ConvertOutputPortToCountOfUniversesInTheFrame(byte outputPort);
}
