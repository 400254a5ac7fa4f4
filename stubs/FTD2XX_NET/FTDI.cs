// Stand-in for FTDI's managed wrapper FTD2XX_NET (class FTDI) and the D2XX driver under it.
// There is no USB here: each "attached" device is a widget stand-in reached over TCP on loopback.
// The attached devices come from the setting FTD2XX_STANDIN (environment variable):
//   SERIAL@127.0.0.1:PORT[;SERIAL2@127.0.0.1:PORT2...]
// Opening a device connects to its widget; Write sends the bytes to it and Read returns what it sent
// back, as the D2XX driver does with the widget's UART.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace FTD2XX_NET;

public partial class FTDI
{
    /// <summary>Name of the setting that lists the attached stand-in devices.</summary>
    public const string DevicesSetting = "FTD2XX_STANDIN";

    private const uint FT_EVENT_RXCHAR = 1;

    private readonly object _rxLock = new();
    private readonly Queue<byte> _rx = new();
    private readonly Dictionary<Type, FT_EEPROM_DATA> _eeprom = new();
    private readonly Dictionary<uint, ushort> _eepromWords = new();
    private byte[] _userArea = new byte[64];
    private TcpClient? _client;
    private NetworkStream? _stream;
    private Thread? _reader;
    private (string Serial, IPEndPoint Endpoint, uint Index)? _device;
    private EventWaitHandle? _eventHandle;
    private uint _eventMask;
    private uint _eventType;
    private uint _readTimeout = 0;
    private uint _writeTimeout = 0;
    private uint _baudRate = 9600;
    private byte _latency = 16;
    private byte _bitMode;
    private byte _modemStatus;

    public FTDI()
    {
    }

    /// <summary>
    /// IsOpen here follows the TCP connection to the widget, where the real wrapper's IsOpen only
    /// checks that it holds a driver handle.
    /// </summary>
    public bool IsOpen => _client?.Connected == true;

    /// <summary>The devices listed in the setting, in order: serial number and loopback endpoint.</summary>
    private static List<(string Serial, IPEndPoint Endpoint)> AttachedDevices()
    {
        var list = new List<(string, IPEndPoint)>();
        var setting = Environment.GetEnvironmentVariable(DevicesSetting);
        if (string.IsNullOrWhiteSpace(setting)) return list;
        foreach (var entry in setting.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var at = entry.LastIndexOf('@');
            // Only loopback widgets are accepted: the stand-in never reaches another host.
            if (at > 0 && IPEndPoint.TryParse(entry[(at + 1)..], out var endpoint) && IPAddress.IsLoopback(endpoint.Address))
                list.Add((entry[..at], endpoint));
        }

        return list;
    }

    private FT_STATUS Open(int index)
    {
        var devices = AttachedDevices();
        if (index < 0 || index >= devices.Count) return FT_STATUS.FT_DEVICE_NOT_FOUND;
        if (IsOpen) Close();
        var (serial, endpoint) = devices[index];
        var client = new TcpClient { NoDelay = true };
        try
        {
            client.Connect(endpoint);
        }
        catch (SocketException)
        {
            client.Dispose();
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        _client = client;
        _stream = client.GetStream();
        _device = (serial, endpoint, (uint)index);
        lock (_rxLock) _rx.Clear();
        _reader = new Thread(ReadLoop) { IsBackground = true, Name = $"FTDI stand-in {serial}" };
        _reader.Start(_stream);
        return FT_STATUS.FT_OK;
    }

    private void ReadLoop(object? state)
    {
        var stream = (NetworkStream)state!;
        var buffer = new byte[4096];
        try
        {
            int n;
            while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                lock (_rxLock)
                {
                    for (var i = 0; i < n; i++) _rx.Enqueue(buffer[i]);
                    Monitor.PulseAll(_rxLock);
                }

                if ((_eventMask & FT_EVENT_RXCHAR) != 0)
                {
                    _eventType |= FT_EVENT_RXCHAR;
                    _eventHandle?.Set();
                }
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
        }
    }

    private FT_STATUS IfOpen(Action? action = null)
    {
        if (!IsOpen) return FT_STATUS.FT_INVALID_HANDLE;
        action?.Invoke();
        return FT_STATUS.FT_OK;
    }

    public FT_STATUS OpenBySerialNumber(string serialnumber) => Open(AttachedDevices().FindIndex(d => d.Serial == serialnumber));

    public FT_STATUS OpenByIndex(uint index) => Open((int)index);

    /// <summary>
    /// Location IDs here are list position plus one, matching the LocId that GetDeviceList reports,
    /// not a USB port location as in D2XX.
    /// </summary>
    public FT_STATUS OpenByLocation(uint location) => Open((int)location - 1);

    public FT_STATUS OpenByDescription(string description) => Open(AttachedDevices().FindIndex(d => DescriptionOf(d.Serial) == description));

    private static string DescriptionOf(string serial) => $"DMX USB PRO {serial}";

    public FT_STATUS Close()
    {
        if (_client is null) return FT_STATUS.FT_INVALID_HANDLE;
        _client.Dispose();
        _client = null;
        _stream = null;
        _device = null;
        return FT_STATUS.FT_OK;
    }

    public FT_STATUS GetNumberOfDevices(ref uint devcount)
    {
        devcount = (uint)AttachedDevices().Count;
        return FT_STATUS.FT_OK;
    }

    public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
    {
        var devices = AttachedDevices();
        if (devicelist.Length < devices.Count) return FT_STATUS.FT_INVALID_PARAMETER;
        for (var i = 0; i < devices.Count; i++)
        {
            devicelist[i] ??= new FT_DEVICE_INFO_NODE();
            devicelist[i].SerialNumber = devices[i].Serial;
            devicelist[i].Description = DescriptionOf(devices[i].Serial);
            devicelist[i].Type = FT_DEVICE.FT_DEVICE_232R;
            devicelist[i].ID = 0x04036001;
            devicelist[i].LocId = (uint)i + 1;
            // Flags bit 0 marks only the device this instance holds open, where D2XX sets it for a
            // device open in any handle.
            devicelist[i].Flags = _device?.Index == i ? 1u : 0u;
        }

        return FT_STATUS.FT_OK;
    }

    public FT_STATUS Write(byte[] dataBuffer, uint numBytesToWrite, ref uint numBytesWritten) => Write(dataBuffer, (int)numBytesToWrite, ref numBytesWritten);

    public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
    {
        var stream = _stream;
        if (stream is null) return FT_STATUS.FT_INVALID_HANDLE;
        try
        {
            stream.Write(dataBuffer, 0, numBytesToWrite);
            numBytesWritten = (uint)numBytesToWrite;
            return FT_STATUS.FT_OK;
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            numBytesWritten = 0;
            return FT_STATUS.FT_IO_ERROR;
        }
    }

    public FT_STATUS Write(string dataBuffer, int numBytesToWrite, ref uint numBytesWritten) => Write(Encoding.ASCII.GetBytes(dataBuffer), numBytesToWrite, ref numBytesWritten);

    public FT_STATUS Write(string dataBuffer, uint numBytesToWrite, ref uint numBytesWritten) => Write(Encoding.ASCII.GetBytes(dataBuffer), (int)numBytesToWrite, ref numBytesWritten);

    /// <summary>Reads up to the count, waiting at most the read timeout (0 = forever) for the first byte.</summary>
    public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
    {
        if (!IsOpen) return FT_STATUS.FT_INVALID_HANDLE;
        lock (_rxLock)
        {
            var deadline = Environment.TickCount64 + _readTimeout;
            while (_rx.Count < numBytesToRead && IsOpen)
            {
                var left = _readTimeout == 0 ? 100 : deadline - Environment.TickCount64;
                if (left <= 0) break;
                Monitor.Wait(_rxLock, TimeSpan.FromMilliseconds(Math.Min(left, 100)));
            }

            numBytesRead = 0;
            while (numBytesRead < numBytesToRead && _rx.Count > 0)
                dataBuffer[numBytesRead++] = _rx.Dequeue();
        }

        return FT_STATUS.FT_OK;
    }

    public FT_STATUS Read(out string dataBuffer, uint numBytesToRead, ref uint numBytesRead)
    {
        var bytes = new byte[numBytesToRead];
        var status = Read(bytes, numBytesToRead, ref numBytesRead);
        dataBuffer = Encoding.ASCII.GetString(bytes, 0, (int)numBytesRead);
        return status;
    }

    public FT_STATUS GetRxBytesAvailable(ref uint RxQueue)
    {
        if (!IsOpen) return FT_STATUS.FT_INVALID_HANDLE;
        lock (_rxLock) RxQueue = (uint)_rx.Count;
        return FT_STATUS.FT_OK;
    }

    public FT_STATUS GetTxBytesWaiting(ref uint TxQueue)
    {
        // Writes go straight to the widget's socket, so nothing waits in a transmit queue.
        TxQueue = 0;
        return IfOpen();
    }

    /// <summary>Purge mask bit 1 clears the receive queue (bit 2, transmit, has nothing queued).</summary>
    public FT_STATUS Purge(uint purgemask) => IfOpen(() =>
    {
        if ((purgemask & 1) != 0)
            lock (_rxLock) _rx.Clear();
    });

    /// <summary>
    /// Both resets only purge the receive queue here, where D2XX resets the device or the port.
    /// </summary>
    public FT_STATUS ResetDevice() => Purge(3);

    public FT_STATUS ResetPort() => Purge(3);

    public FT_STATUS CyclePort()
    {
        if (_device is not { } device) return FT_STATUS.FT_INVALID_HANDLE;
        Close();
        return Open((int)device.Index);
    }

    /// <summary>
    /// Reload and Rescan do nothing and report FT_OK here, where D2XX reloads the driver or rescans
    /// the USB bus.
    /// </summary>
    public FT_STATUS Reload(ushort VendorID, ushort ProductID) => FT_STATUS.FT_OK;

    public FT_STATUS Rescan() => FT_STATUS.FT_OK;

    public FT_STATUS RestartInTask() => IfOpen();

    public FT_STATUS StopInTask() => IfOpen();

    public FT_STATUS SetBaudRate(uint BaudRate) => BaudRate == 0 ? FT_STATUS.FT_INVALID_BAUD_RATE : IfOpen(() => _baudRate = BaudRate);

    public FT_STATUS SetDataCharacteristics(byte DataBits, byte StopBits, byte Parity) =>
        DataBits is FT_DATA_BITS.FT_BITS_7 or FT_DATA_BITS.FT_BITS_8 ? IfOpen() : FT_STATUS.FT_INVALID_PARAMETER;

    /// <summary>
    /// Flow control, break, event characters, deadman timeout, pipe retry count and transfer size
    /// are accepted and dropped here, where D2XX applies them to the chip.
    /// </summary>
    public FT_STATUS SetFlowControl(ushort FlowControl, byte Xon, byte Xoff) => IfOpen();

    public FT_STATUS SetTimeouts(uint ReadTimeout, uint WriteTimeout) => IfOpen(() =>
    {
        _readTimeout = ReadTimeout;
        // Write never applies the stored write timeout: the socket write blocks instead, unlike
        // D2XX, which ends a write once the timeout runs out.
        _writeTimeout = WriteTimeout;
    });

    public FT_STATUS SetLatency(byte Latency) => IfOpen(() => _latency = Latency);

    public FT_STATUS GetLatency(ref byte Latency)
    {
        Latency = _latency;
        return IfOpen();
    }

    /// <summary>
    /// The mask is ignored and only the mode is kept, and GetPinStates hands that mode back rather
    /// than pin levels read from the chip, as D2XX does.
    /// </summary>
    public FT_STATUS SetBitMode(byte Mask, byte BitMode) => IfOpen(() => _bitMode = BitMode);

    public FT_STATUS GetPinStates(ref byte BitMode)
    {
        BitMode = _bitMode;
        return IfOpen();
    }

    public FT_STATUS SetBreak(bool Enable) => IfOpen();

    public FT_STATUS SetCharacters(byte EventChar, bool EventCharEnable, byte ErrorChar, bool ErrorCharEnable) => IfOpen();

    public FT_STATUS SetDeadmanTimeout(uint DeadmanTimeout) => IfOpen();

    public FT_STATUS SetResetPipeRetryCount(uint ResetPipeRetryCount) => IfOpen();

    public FT_STATUS InTransferSize(uint InTransferSize) => IfOpen();

    /// <summary>DTR and RTS drive the modem lines the widget sees as DSR (0x20) and CTS (0x10).</summary>
    public FT_STATUS SetDTR(bool Enable) => IfOpen(() => _modemStatus = (byte)(Enable ? _modemStatus | 0x20 : _modemStatus & ~0x20));

    public FT_STATUS SetRTS(bool Enable) => IfOpen(() => _modemStatus = (byte)(Enable ? _modemStatus | 0x10 : _modemStatus & ~0x10));

    /// <summary>
    /// Modem status only echoes the DTR and RTS bits this handle set, not lines read from a device
    /// as in D2XX.
    /// </summary>
    public FT_STATUS GetModemStatus(ref byte ModemStatus)
    {
        ModemStatus = _modemStatus;
        return IfOpen();
    }

    public FT_STATUS GetLineStatus(ref byte LineStatus)
    {
        // Line status is always zero here, so overrun, parity, framing and break conditions never
        // show, unlike D2XX.
        LineStatus = 0;
        return IfOpen();
    }

    public FT_STATUS SetEventNotification(uint eventmask, EventWaitHandle eventhandle) => IfOpen(() =>
    {
        _eventMask = eventmask;
        _eventHandle = eventhandle;
    });

    public FT_STATUS GetEventType(ref uint EventType)
    {
        EventType = _eventType;
        _eventType = 0;
        return IfOpen();
    }

    public FT_STATUS GetCOMPort(out string ComPortName)
    {
        // D2XX reports an empty name for a device without a virtual COM port.
        ComPortName = string.Empty;
        return IfOpen();
    }

    public FT_STATUS GetDescription(out string Description)
    {
        Description = _device is { } d ? DescriptionOf(d.Serial) : string.Empty;
        return IfOpen();
    }

    public FT_STATUS GetSerialNumber(out string SerialNumber)
    {
        SerialNumber = _device?.Serial ?? string.Empty;
        return IfOpen();
    }

    public FT_STATUS GetDeviceID(ref uint DeviceID)
    {
        DeviceID = 0x04036001;
        return IfOpen();
    }

    public FT_STATUS GetDeviceType(ref FT_DEVICE DeviceType)
    {
        DeviceType = FT_DEVICE.FT_DEVICE_232R;
        return IfOpen();
    }

    public FT_STATUS GetDriverVersion(ref uint DriverVersion)
    {
        // Reports this assembly's own version packed as major, minor and build bytes rather than a
        // driver version: 1.2.3 gives 0x00010203.
        DriverVersion = typeof(FTDI).Assembly.GetName().Version is { } v ? (uint)(v.Major << 16 | v.Minor << 8 | v.Build & 0xFF) : 0;
        return IfOpen();
    }

    public FT_STATUS GetLibraryVersion(ref uint LibraryVersion)
    {
        LibraryVersion = typeof(FTDI).Assembly.GetName().Version is { } v ? (uint)(v.Major << 16 | v.Minor << 8 | v.Build & 0xFF) : 0;
        return FT_STATUS.FT_OK;
    }

    // EEPROM: kept in memory per handle, seeded from the device's own identity.
    public FT_STATUS ReadEEPROMLocation(uint Address, ref ushort EEValue)
    {
        EEValue = _eepromWords.TryGetValue(Address, out var value) ? value : (ushort)0xFFFF;
        return IfOpen();
    }

    public FT_STATUS WriteEEPROMLocation(uint Address, ushort EEValue) => IfOpen(() => _eepromWords[Address] = EEValue);

    public FT_STATUS EraseEEPROM() => IfOpen(() =>
    {
        _eepromWords.Clear();
        _eeprom.Clear();
    });

    public FT_STATUS EEUserAreaSize(ref uint UASize)
    {
        UASize = (uint)_userArea.Length;
        return IfOpen();
    }

    public FT_STATUS EEReadUserArea(byte[] UserAreaDataBuffer, ref uint numBytesRead)
    {
        if (!IsOpen) return FT_STATUS.FT_INVALID_HANDLE;
        numBytesRead = (uint)Math.Min(UserAreaDataBuffer.Length, _userArea.Length);
        Array.Copy(_userArea, UserAreaDataBuffer, numBytesRead);
        return FT_STATUS.FT_OK;
    }

    public FT_STATUS EEWriteUserArea(byte[] UserAreaDataBuffer)
    {
        if (UserAreaDataBuffer.Length > _userArea.Length) return FT_STATUS.FT_INVALID_PARAMETER;
        return IfOpen(() => UserAreaDataBuffer.CopyTo(_userArea, 0));
    }

    private FT_STATUS ReadEeprom<T>(T target) where T : FT_EEPROM_DATA
    {
        if (!IsOpen) return FT_STATUS.FT_INVALID_HANDLE;
        if (_eeprom.TryGetValue(typeof(T), out var stored))
        {
            foreach (var property in typeof(T).GetProperties())
                property.SetValue(target, property.GetValue(stored));
        }
        else
        {
            target.SerialNumber = _device?.Serial ?? string.Empty;
            target.Description = _device is { } d ? DescriptionOf(d.Serial) : string.Empty;
        }

        return FT_STATUS.FT_OK;
    }

    private FT_STATUS WriteEeprom<T>(T source) where T : FT_EEPROM_DATA, new()
    {
        if (!IsOpen) return FT_STATUS.FT_INVALID_HANDLE;
        var copy = new T();
        foreach (var property in typeof(T).GetProperties())
            property.SetValue(copy, property.GetValue(source));
        _eeprom[typeof(T)] = copy;
        return FT_STATUS.FT_OK;
    }

    public FT_STATUS ReadFT232BEEPROM(FT232B_EEPROM_STRUCTURE ee232b) => ReadEeprom(ee232b);
    public FT_STATUS ReadFT2232EEPROM(FT2232_EEPROM_STRUCTURE ee2232) => ReadEeprom(ee2232);
    public FT_STATUS ReadFT232REEPROM(FT232R_EEPROM_STRUCTURE ee232r) => ReadEeprom(ee232r);
    public FT_STATUS ReadFT2232HEEPROM(FT2232H_EEPROM_STRUCTURE ee2232h) => ReadEeprom(ee2232h);
    public FT_STATUS ReadFT4232HEEPROM(FT4232H_EEPROM_STRUCTURE ee4232h) => ReadEeprom(ee4232h);
    public FT_STATUS ReadFT232HEEPROM(FT232H_EEPROM_STRUCTURE ee232h) => ReadEeprom(ee232h);
    public FT_STATUS ReadXSeriesEEPROM(FT_XSERIES_EEPROM_STRUCTURE eeX) => ReadEeprom(eeX);
    public FT_STATUS WriteFT232BEEPROM(FT232B_EEPROM_STRUCTURE ee232b) => WriteEeprom(ee232b);
    public FT_STATUS WriteFT2232EEPROM(FT2232_EEPROM_STRUCTURE ee2232) => WriteEeprom(ee2232);
    public FT_STATUS WriteFT232REEPROM(FT232R_EEPROM_STRUCTURE ee232r) => WriteEeprom(ee232r);
    public FT_STATUS WriteFT2232HEEPROM(FT2232H_EEPROM_STRUCTURE ee2232h) => WriteEeprom(ee2232h);
    public FT_STATUS WriteFT4232HEEPROM(FT4232H_EEPROM_STRUCTURE ee4232h) => WriteEeprom(ee4232h);
    public FT_STATUS WriteFT232HEEPROM(FT232H_EEPROM_STRUCTURE ee232h) => WriteEeprom(ee232h);
    public FT_STATUS WriteXSeriesEEPROM(FT_XSERIES_EEPROM_STRUCTURE eeX) => WriteEeprom(eeX);
}
