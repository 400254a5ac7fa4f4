using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Data;
using RALBENOR.Output.OutputDevices;
using RALBENOR.Utils;
using Serilog;


namespace RALBENOR.Output;

/// <summary>
///     Class for logging of sending/receiving data using by <see cref="OutputDevices.IOutputDevice" />
/// </summary>
public sealed class FolderOutputDeviceLogger: IOutputDeviceLogger, IDisposable
{
    /// <summary>
    /// default Regex for the invalid characters
    /// </summary>
    private readonly Regex _invalidRegStr;

    /// <summary>
    /// Queue of messages
    /// </summary>
    private readonly ConcurrentQueue<OutputLoggingMessage> _queue;

    /// <summary>
    /// timing provider to use
    /// </summary>
    private readonly ITimingProvider _timingProvider;
    private readonly IFilesystemProvider _filesystem;
    private readonly string _logFolderFullname;
    private bool _isRunning;
    public static TimeSpan QueueCheckingDelay {
        get;
    } = TimeSpan.FromMilliseconds(100);

    private ConcurrentQueue<OutputLoggingMessage> m_queue
    {
        get => this._queue;
    }

    private ITimingProvider m_timingProvider
    {
        get => this._timingProvider;
    }

    private IFilesystemProvider m_filesystem
    {
        get => this._filesystem;
    }

    private string m_logFolderFullname
    {
        get => this._logFolderFullname;
    }

    private bool m_isRunning
    {
        get => this._isRunning;
        set => this._isRunning = value;
    }

    /// <summary>
    ///     Constructor for the logger
    /// </summary>
    /// <param name="timingProvider">timing provider to use</param>
    /// <param name="filesystem">File system provider to use</param>
    /// <param name="logFolderFullname">Folder to place logging files into</param>
    /// <exception cref="ArgumentNullException"></exception>
    public FolderOutputDeviceLogger(
        ITimingProvider timingProvider,
        IFilesystemProvider filesystem,
        string logFolderFullname)
    {
        this._queue = new ConcurrentQueue<OutputLoggingMessage>();
        this._timingProvider =
            timingProvider ?? throw new ArgumentNullException(nameof(timingProvider));
        this._filesystem = filesystem ?? throw new ArgumentNullException(nameof(filesystem));
        this._logFolderFullname =
            logFolderFullname ?? throw new ArgumentNullException(nameof(logFolderFullname));

        var invalidChars =
            new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());
        // Builds one character class from every character invalid in file or path names, so each
        // one in a device name is matched on its own and replaced with "_".
        this._invalidRegStr = new Regex($@"([{Regex.Escape(invalidChars)}])");

        m_isRunning = true;
        // The writer runs in the background for the object's lifetime. Reading t.Exception marks a
        // fault as observed, so it is not raised as an unobserved task exception.
        _=Task.Run(_RunningWriter).ContinueWith(t => _=t.Exception, TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// destructor to stop the writer
    /// </summary>
    ~FolderOutputDeviceLogger()
    {
        // Clears the flag so a writer loop that is still running ends at its next check.
        m_isRunning = false;
    }

    /// <summary>
    /// Dispose function to save data and stop monitoring
    /// </summary>
    public void Dispose()
    {
        GC.SuppressFinalize(this);
        // Only clears the flag. The writer stops at its next loop check without a final drain, so
        // wait for AllMessagesLogged first if every queued message must reach disk.
        m_isRunning = false;
    }

    /// <summary>
    /// Running writer task method
    /// </summary>
    /// <returns>Task that completes when the logger is stopped</returns>
    private async Task _RunningWriter()
    {
        // The flag is read once per pass. After it turns false, the loop still finishes the
        // current drain and delay.
        while (m_isRunning) {
            try {
                // Drains everything queued so far in one go. A message whose write throws has
                // already been dequeued and is lost.
                while (m_queue.TryDequeue(out var c)) {
                    _TryWriteMessage(c);
                }

                //put 100 msecs pause to allow the queue to grow
                await m_timingProvider.DelayAsync(TimeSpan.FromMilliseconds(100), CancellationToken.None).ConfigureAwait(false);

            }
            catch (Exception ex)
            {
                // The error is logged and the loop goes on, so one failed file write does not stop
                // later messages.
                Log.Error(ex,"Error writing log while serial.");
            }
        }
    }

    /// <summary>
    /// property to check if all messages are logged
    /// </summary>
    public bool AllMessagesLogged
    {
        // True once the writer has dequeued everything, which can be before the last dequeued file
        // has finished writing.
        get => m_queue.IsEmpty;
    }

    /// <summary>
    ///     Method to log the packet into the designated log folder
    /// </summary>
    /// <param name="log">data to send</param>
    private void _TryWriteMessage(OutputLoggingMessage log)
    {
        // The name is "<timestamp>_<safe device name>_<Direction member name>", with no extension.
        var fileName = CreateLogFilename(log.DeviceName, log.TimeStamp);
        fileName = $"{fileName}_{log.Direction}";
        var fullFilename = m_filesystem.CombinePath(m_logFolderFullname, fileName);
        // Null data still produces a file, with empty contents.
        var data = log.Data ?? string.Empty;
        m_filesystem.WriteAllText(fullFilename, data);
    }

    /// <summary>
    /// Method to create log file name
    /// </summary>
    /// <param name="deviceName">name of the device</param>
    /// <param name="timestamp">Timestamp of the device</param>
    /// <returns></returns>
    public string CreateLogFilename(string deviceName, DateTimeOffset timestamp)
    {
        // Each invalid character becomes "_", so device "Port/1" gives "Port_1". A null name makes
        // Regex.Replace throw ArgumentNullException.
        var safe = _invalidRegStr.Replace(deviceName, "_");
        // The time is printed in the offset the timestamp carries. HH is the 24-hour hour, and
        // ten-millionths of a second are the finest unit.
        return $"{timestamp:yyyy.MM.dd_HH.mm.ss.fffffff}_{safe}";
    }

    /// <summary>
    ///     Log the received bytes
    /// </summary>
    /// <param name="deviceName">name of the devcie</param>
    /// <param name="data">data to log</param>
    public void LogReceive(string deviceName, byte[] data)
    {
        // Stamped with the current UTC time, so the file name shows UTC.
        _QueueLog(deviceName,
            Direction.Receive,
            m_timingProvider.GetNowUtc().UtcDateTime,
            data);
    }
    /// <inheritdoc />
    public void LogReceive(IOutputDevice outputDevice, DateTime timestamp, byte[] data)
    {
        // A caller's DateTime converts implicitly to DateTimeOffset. A Local or Unspecified kind
        // keeps its own clock time, so names from this overload need not be UTC.
        LogEx(outputDevice, Direction.Receive, timestamp, data);
    }
    /// <summary>
    ///     Log the received bytes
    /// </summary>
    /// <param name="outputDevice">name of the device</param>
    /// <param name="data">data to log</param>
    public void LogReceive(IOutputDevice outputDevice, byte[] data)
    {
        LogReceive(outputDevice, m_timingProvider.GetNowUtc().UtcDateTime, data);
    }

    /// <summary>
    ///     Logs the transmitting bytes
    /// </summary>
    /// <param name="outputDevice">name of the device</param>
    /// <param name="timestamp">time stamp info</param>
    /// <param name="data">data to log</param>
    public void LogSend(IOutputDevice outputDevice, DateTime timestamp, byte[] data)
    {
        LogEx(outputDevice, Direction.Send, timestamp, data);
    }

    /// <summary>
    ///     Logs the transmitting bytes
    /// </summary>
    /// <param name="deviceName">name of the output device</param>
    /// <param name="data">data to log</param>
    public void LogSend(string deviceName, byte[] data)
    {
        _QueueLog(deviceName,
            Direction.Send,
            m_timingProvider.GetNowUtc().UtcDateTime,
            data);
    }

    /// <summary>
    ///     Extended logging method
    /// </summary>
    /// <param name="outputDevice">output device to log</param>
    /// <param name="direction">data direction</param>
    /// <param name="timestamp">timestamp to log</param>
    /// <param name="data">data to send</param>
    /// <exception cref="ArgumentNullException">device is null if <paramref name="outputDevice" /></exception>
    private void LogEx(IOutputDevice outputDevice, Direction direction,
        DateTime timestamp,
        byte[]? data)
    {
        if (outputDevice == null)
        {
            throw new ArgumentNullException(nameof(outputDevice));
        }

        // GetName is called now, on the caller's thread, so the message keeps the name as it was
        // at logging time.
        _QueueLog(outputDevice.GetName(), direction, timestamp, data);
    }

    /// <summary>
    ///     Main logging functionality
    /// </summary>
    /// <param name="deviceName">name of the output device</param>
    /// <param name="direction">data direction</param>
    /// <param name="timestamp">timestamp to log</param>
    /// <param name="data">data to send</param>
    /// <exception cref="ArgumentNullException">if <paramref name="deviceName" /> is null</exception>
    private void _QueueLog(string deviceName,
        Direction direction,
        DateTimeOffset timestamp,
        byte[]? data)
    {
        if (deviceName == null)
        {
            throw new ArgumentNullException(nameof(deviceName));
        }

        // Hex with hyphens: bytes 0x0A, 0xFF give "0A-FF". Null and empty arrays both give an
        // empty string, and the message is still queued.
        var dataInHex = data == null ? string.Empty : BitConverter.ToString(data);
        var id = new OutputLoggingMessage(deviceName, direction, timestamp, dataInHex);
        m_queue.Enqueue(id);
    }

    /// <summary>
    ///     Internal method to log general data using filter
    /// </summary>
    /// <param name="deviceName">device name</param>
    /// <param name="direction">type of message</param>
    /// <param name="toLog">data to use</param>
    /// <exception cref="ArgumentNullException">device is null</exception>
    private void _QueueLog(string deviceName, Direction direction, string? toLog)
    {
        if (deviceName == null)
        {
            throw new ArgumentNullException(nameof(deviceName));
        }

        // The timestamp is taken at enqueue time, not when the file is written.
        var timestamp = m_timingProvider.GetNowUtc().UtcDateTime;
        var id = new OutputLoggingMessage(deviceName, direction, timestamp, toLog);
        m_queue.Enqueue(id);
    }

    /// <inheritdoc />
    public void LogGetNextMessage(string deviceName, string filter, byte[] result)
    {
        // The file holds the filter, a line break, then the hex of result. A null result makes
        // BitConverter.ToString throw ArgumentNullException.
        _QueueLog(deviceName, Direction.GetData,
            filter + Environment.NewLine + BitConverter.ToString(result));
    }

    /// <summary>
    ///     Save all data to the log file
    /// </summary>
    /// <param name="name">name of the log to use</param>
    /// <param name="actualData">actual data to save</param>
    public void LogAllBufferData(string name,
        IEnumerable<KeyValuePair<DateTimeOffset, byte[]?>> actualData)
    {
        var allData = new StringBuilder();

        foreach (var toSend in actualData)
        {
            var dataToSend = toSend.Value == null ? string.Empty : BitConverter.ToString(toSend.Value);
            // Entries with null or empty byte arrays are skipped entirely.
            if (!string.IsNullOrEmpty(dataToSend))
            {
                // One line per entry, "<key>:<hex>", with the key in the current culture's default
                // DateTimeOffset format.
                allData.AppendLine($"{toSend.Key}:{dataToSend}");
            }
        }

        // When every entry was skipped or the sequence was empty, nothing is queued and no file is
        // written.
        if (!string.IsNullOrEmpty(allData.ToString()))
        {
            _QueueLog(name, Direction.AllBufferData, allData.ToString());
        }
    }

    /// <summary>
    ///     Message queued for writing into the log folder
    /// </summary>
    private record OutputLoggingMessage(
        string DeviceName,
        Direction Direction,
        DateTimeOffset TimeStamp,
        string? Data);

    /// <summary>
    ///     Direction of the logged data
    /// </summary>
    private enum Direction
    {
        /// <summary>
        /// Member names become the file name suffix, so renaming one changes the names of files
        /// written afterwards.
        /// </summary>
        Send = 0,
        Receive = 1,
        GetData = 2,
        AllBufferData = 3,
    }
}
