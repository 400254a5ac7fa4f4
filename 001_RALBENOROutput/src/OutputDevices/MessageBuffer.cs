using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using DORMEREL.Devices.MessageFilters;

namespace RALBENOR.Output.OutputDevices;

/// <summary>
/// Class to hold the last packet received from a device,
/// because the lib may not return a complete message from the requested cmd from the serial port int a single read
/// </summary>
public sealed class MessageBuffer : IMessageBuffer
{
  private readonly IRalbenorLogger _logger = SerilogLogger.Instance;

  /// <summary>
  /// Chunks are keyed by arrival time; two chunks with the same timestamp are concatenated instead
  /// of one overwriting the other.
  /// </summary>
  private readonly ConcurrentDictionary<DateTimeOffset, byte[]> _data = new ConcurrentDictionary<DateTimeOffset, byte[]>();
  private IOutputDeviceLogger? _deviceLogger;

  /// <summary>
  /// Chunks older than this are dropped on the next read.
  /// </summary>
  private TimeSpan _timeout;

  /// <summary>
  /// The optional specified system timing provider.
  /// </summary>
  private readonly ITimingProvider _timingProvider;

  /// <summary>
  /// The specified owner name, this name will show in the logger.
  /// </summary>
  private readonly string _ownerName;

  private Action? _dataAvailable;


  public MessageBuffer(TimeSpan timeout, ITimingProvider timingProvider, string ownerName)
  {
    _timeout = timeout;
    _timingProvider = timingProvider ?? throw new ArgumentNullException(nameof(timingProvider));
    _ownerName = ownerName ?? throw new ArgumentNullException(nameof(ownerName));
  }

  /// <summary>
  /// Initialize a new instance of <see cref="MessageBuffer"/> with the default one-second timeout.
  /// </summary>
  public MessageBuffer(string ownerName) : this(TimeSpan.FromSeconds(1), new TimingProvider(), ownerName)
  {
  }
  
  /// <inheritdoc cref="IMessageBuffer"/>
  public void ChangeLogger(IOutputDeviceLogger logger)
  {
    _deviceLogger = logger;
  }

  /// <inheritdoc />
  public event Action DataAvailable
  {
    // Lock-free add: it retries until no other thread has replaced the delegate between the read
    // and the swap.
    add
    {
      Action? initialValue = _dataAvailable;
      Action? expectation;
      do
      {
        expectation = initialValue;
        var combined = (Action?)Delegate.Combine(expectation, value);
        initialValue = Interlocked.CompareExchange(ref _dataAvailable, combined, expectation);
      }
      while (initialValue != expectation);
    }
    // Lock-free remove with the same retry loop as add.
    remove
    {
      Action? initialValue = _dataAvailable;
      Action? expectation;
      do
      {
        expectation = initialValue;
        var removed = (Action?)Delegate.Remove(expectation, value);
        initialValue = Interlocked.CompareExchange(ref _dataAvailable, removed, expectation);
      }
      while (initialValue != expectation);
    }
  }

  /// <summary>
  /// Adds data the message buffer.
  /// </summary>
  /// <param name="data">Source packet to add.</param>
  public void AddData(byte[] data)
  {
    Guard.IsNotNull(data);
    // An empty read adds nothing and does not raise DataAvailable.
    if (data.Length == 0) return;

    _logger.LogDeviceInterop(DateTime.UtcNow.ToLongTimeString(), data);

    var now = _timingProvider.GetNowUtc();
    AddData(now, data);
    // Raised after the bytes are stored, so a handler that reads at once can see them.
    _dataAvailable?.Invoke();
  }


  private void AddData(DateTimeOffset now, byte[] data)
  {
    _data.AddOrUpdate(now, data, (_, old) =>
    {
      // Old bytes come first, so arrival order is kept within one timestamp.
      var merged = old.Concat(data).ToArray();
      _logger.LogDeviceInterop("Merged buffered data", merged);
      return merged;
    });
  }


  /// <summary>
  /// Changes the <see cref="MessageBuffer"/> default timeout for a given one.
  /// </summary>
  /// <param name="timeout"></param>
  public void ChangeTimeout(TimeSpan timeout)
  {
    _timeout = timeout;
  }

  private KeyValuePair<DateTimeOffset, byte[]> Aggregator(KeyValuePair<DateTimeOffset, byte[]> first,
    KeyValuePair<DateTimeOffset, byte[]> second)
  {
    var combined = first.Value.Concat(second.Value).ToArray();
    // Keeps the later key, so recovered leftovers get the timestamp of the newest chunk and last
    // longer before they expire.
    return new KeyValuePair<DateTimeOffset, byte[]>(second.Key, combined);
  }

  /// <summary>
  /// Reads the last packet data received and according to the given filter.
  /// </summary>
  /// <param name="filter">Message filter.</param>
  /// <returns>Byte[] containing the specified packet.</returns>
  public byte[] GetNextMessage(IMessageFilter filter)
  {
    var preFilteredPackets = new List<KeyValuePair<DateTimeOffset, byte[]>>(_data.Count);

    // Drains the whole dictionary: fresh chunks move to the list and every entry, expired or not,
    // is removed; whatever is not consumed is put back afterwards.
    RemoveExpiredEntries(preFilteredPackets);

    var messageData = Array.Empty<byte>();

    if (preFilteredPackets.Any())
    {
      messageData = ApplyMessageFilter(filter, preFilteredPackets);
    }

    // Logs only when there was buffered data, even if the filter found no message.
    if (preFilteredPackets.Count > 0)
    {
      _deviceLogger?.LogGetNextMessage(_ownerName, filter?.ToString(), messageData);
    }

    if (messageData.Length > 0)
    {
      _logger.LogDeviceInterop(DateTime.UtcNow.ToLongTimeString(), messageData);
    }

    return messageData;
  }

  private void RemoveExpiredEntries(IList<KeyValuePair<DateTimeOffset, byte[]>> preFilteredPackets)
  {
    var now = _timingProvider.GetNowUtc();

    foreach (var kvp in _data.ToArray())
    {
      var time = kvp.Key;

      // With a one-second timeout, a chunk stored 1.2 s ago is dropped and one stored 0.4 s ago is
      // kept.
      if (now - time < _timeout)
      {
        preFilteredPackets.Add(kvp);
      }

      _data.TryRemove(kvp);
    }
  }

  private byte[] ApplyMessageFilter(IMessageFilter? filter, IEnumerable<KeyValuePair<DateTimeOffset, byte[]>> preFilteredPackets)
  {
    byte[] messageData = [];

    // Chunks are joined oldest first into one byte run so that a message split across reads can be
    // matched.
    var messageReceived = preFilteredPackets.OrderBy(kvp => kvp.Key)
                                            .Aggregate(Aggregator);

    _logger.LogDeviceInterop(filter!.ToString()!, messageReceived.Value);

    var data = messageReceived.Value;
    var (strippedOffBytes, consumedBytes) = filter.FindMessage(messageReceived.Value);
    // -1 from the filter means no whole message yet, so all bytes are put back unchanged.
    if (strippedOffBytes is not -1 && consumedBytes is not -1)
    {
      // consumedBytes is treated as the last index of the message unless it equals the full
      // length. Example: with 10 bytes, a start of 2 and an end of 6, the message is bytes 2 to 6
      // and bytes 7 to 9 are kept.
      var consumedBytesOffset = messageReceived.Value.Length == consumedBytes ? consumedBytes : consumedBytes + 1;
      messageData = messageReceived.Value[strippedOffBytes..consumedBytesOffset].ToArray(); // Stripped and filtered.
      var discardable = messageReceived.Value[..strippedOffBytes];
      var recoverable = messageReceived.Value[consumedBytesOffset..];

      // Bytes before the message and bytes after it are kept together for later reads; only the
      // message itself is removed.
      data = discardable.Concat(recoverable).ToArray();
    }

    var key = messageReceived.Key;
    if (data.Length is not 0)
    {
      // Leftovers are stored again under the newest chunk's key, merging with any chunk that
      // arrived at that same moment.
      AddData(key, data); // Recover
    }

    return messageData;
  }
}
