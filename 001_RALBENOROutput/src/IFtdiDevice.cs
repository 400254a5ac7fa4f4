/*
 * Declares, as an internal contract, the operations available on an FTDI device handle. Every
 * method returns an Ftdi2xxWrapper FT_STATUS code instead of throwing or returning data, so
 * callers check that code and read any results from ref or out parameters. In typical use a caller
 * enumerates devices with GetNumberOfDevices and GetDeviceList, opens one through an OpenBy
 * method, configures the line with the Set methods, exchanges bytes through Read and Write, and
 * ends with Close. EEPROM access is split by chip family, each with its own structure type.
 */
using System.Runtime.Versioning;

namespace RALBENOR.Output;

internal interface IFtdiDevice
{
    bool IsOpen { get; }

    FtdiInterop.Ftdi2xxWrapper.FT_STATUS Close();
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS CyclePort();
    /// <summary>
    /// The caller allocates userAreaDataBuffer, sized from EEUserAreaSize; numBytesRead then
    /// reports how many bytes were filled, which may be fewer than the buffer length.
    /// </summary>
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS EEReadUserArea(byte[] userAreaDataBuffer, ref uint numBytesRead);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS EEUserAreaSize(ref uint userAreaSize);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS EEWriteUserArea(byte[] userAreaData);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS EraseEEPROM();
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS GetCOMPort(out string comPortName);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS GetDescription(out string description);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS GetDeviceID(ref uint deviceId);
    /// <summary>
    /// The caller supplies the array, so size it from GetNumberOfDevices to give each attached
    /// device a slot.
    /// </summary>
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS GetDeviceList(FtdiInterop.Ftdi2xxWrapper.FT_DEVICE_INFO_NODE[] deviceList);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS GetDeviceType(ref int deviceType);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS GetDriverVersion(ref uint driverVersion);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS GetEventType(ref uint eventType);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS GetLatency(ref byte latency);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS GetLibraryVersion(ref uint libraryVersion);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS GetLineStatus(ref byte lineStatus);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS GetModemStatus(ref byte modemStatus);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS GetNumberOfDevices(ref uint deviceCount);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS GetPinStates(ref byte bitMode);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS GetRxBytesAvailable(ref uint rxQueue);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS GetSerialNumber(out string serialNumber);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS GetTxBytesWaiting(ref uint txQueue);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS InTransferSize(uint transferSize);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS OpenByDescription(string description);
    /// <summary>
    /// The index is a position in the current device list, so after a Rescan or a replug the same
    /// index can refer to a different device.
    /// </summary>
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS OpenByIndex(uint index);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS OpenByLocation(uint location);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS OpenBySerialNumber(string serialNumber);
    /// <summary>
    /// purgeMask selects which driver buffers to clear, receive or transmit or both.
    /// </summary>
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS Purge(uint purgeMask);
    /// <summary>
    /// Two overloads read either raw bytes into a caller buffer or text through an out string; in
    /// both, numBytesRead holds the count actually received.
    /// </summary>
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS Read(out string dataBuffer, uint numBytesToRead, ref uint numBytesRead);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS ReadEEPROMLocation(uint address, ref ushort value);
    /// <summary>
    /// Each chip family has its own EEPROM structure type, so call the overload that matches the
    /// type reported by GetDeviceType.
    /// </summary>
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS ReadFT2232EEPROM(FtdiInterop.Ftdi2xxWrapper.FT2232_EEPROM_STRUCTURE eeprom);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS ReadFT2232HEEPROM(FtdiInterop.Ftdi2xxWrapper.FT2232H_EEPROM_STRUCTURE eeprom);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS ReadFT232BEEPROM(FtdiInterop.Ftdi2xxWrapper.FT232B_EEPROM_STRUCTURE eeprom);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS ReadFT232HEEPROM(FtdiInterop.Ftdi2xxWrapper.FT232H_EEPROM_STRUCTURE eeprom);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS ReadFT232REEPROM(FtdiInterop.Ftdi2xxWrapper.FT232R_EEPROM_STRUCTURE eeprom);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS ReadFT4232HEEPROM(FtdiInterop.Ftdi2xxWrapper.FT4232H_EEPROM_STRUCTURE eeprom);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS ReadXSeriesEEPROM(FtdiInterop.Ftdi2xxWrapper.FT_XSERIES_EEPROM_STRUCTURE eeprom);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS Reload(ushort vendorId, ushort productId);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS Rescan();
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS ResetDevice();
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS ResetPort();
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS RestartInTask();
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS SetBaudRate(uint baudRate);
    /// <summary>
    /// mask chooses which pins the bit mode applies to; bitMode chooses the mode.
    /// </summary>
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS SetBitMode(byte mask, byte bitMode);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS SetBreak(bool enable);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS SetCharacters(byte eventChar, bool eventCharEnable, byte errorChar, bool errorCharEnable);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS SetDataCharacteristics(byte dataBits, byte stopBits, byte parity);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS SetDeadmanTimeout(uint deadmanTimeout);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS SetDTR(bool enable);
    /// <summary>
    /// The supplied wait handle is signalled when any of the events selected by eventMask occurs;
    /// GetEventType then reports which one.
    /// </summary>
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS SetEventNotification(uint eventMask, System.Threading.EventWaitHandle eventHandle);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS SetFlowControl(ushort flowControl, byte xon, byte xoff);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS SetLatency(byte latency);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS SetResetPipeRetryCount(uint resetPipeRetryCount);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS SetRTS(bool enable);
    /// <summary>
    /// Both timeouts are in milliseconds and apply to subsequent Read and Write calls.
    /// </summary>
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS SetTimeouts(uint readTimeout, uint writeTimeout);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS StopInTask();
    /// <summary>
    /// The int and uint overloads differ only in the count type; numBytesWritten reports how many
    /// bytes the driver accepted, which can be fewer than requested.
    /// </summary>
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS Write(byte[] dataBuffer, uint numBytesToWrite, ref uint numBytesWritten);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS Write(string dataBuffer, int numBytesToWrite, ref uint numBytesWritten);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS Write(string dataBuffer, uint numBytesToWrite, ref uint numBytesWritten);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS WriteEEPROMLocation(uint address, ushort value);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS WriteFT2232EEPROM(FtdiInterop.Ftdi2xxWrapper.FT2232_EEPROM_STRUCTURE eeprom);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS WriteFT2232HEEPROM(FtdiInterop.Ftdi2xxWrapper.FT2232H_EEPROM_STRUCTURE eeprom);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS WriteFT232BEEPROM(FtdiInterop.Ftdi2xxWrapper.FT232B_EEPROM_STRUCTURE eeprom);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS WriteFT232HEEPROM(FtdiInterop.Ftdi2xxWrapper.FT232H_EEPROM_STRUCTURE eeprom);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS WriteFT232REEPROM(FtdiInterop.Ftdi2xxWrapper.FT232R_EEPROM_STRUCTURE eeprom);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS WriteFT4232HEEPROM(FtdiInterop.Ftdi2xxWrapper.FT4232H_EEPROM_STRUCTURE eeprom);
    FtdiInterop.Ftdi2xxWrapper.FT_STATUS WriteXSeriesEEPROM(FtdiInterop.Ftdi2xxWrapper.FT_XSERIES_EEPROM_STRUCTURE eeprom);
}
