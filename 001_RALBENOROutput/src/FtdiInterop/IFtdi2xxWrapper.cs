/*
 * Declares the FTDI D2XX device operations that the output code calls through. The library's
 * status, device-info, device-type and EEPROM structure types are aliased to nested types of
 * Ftdi2xxWrapper. Every method returns an FT_STATUS. Data read back arrives through ref or out
 * parameters, caller-owned arrays, or EEPROM structures the caller passes in.
 */
using System.Threading;
using FTD2XX_NET;

namespace RALBENOR.Output.FtdiInterop
{
    using FT_STATUS = Ftdi2xxWrapper.FT_STATUS;
    using FT_DEVICE_INFO_NODE = Ftdi2xxWrapper.FT_DEVICE_INFO_NODE;
    using FT_DEVICE = Ftdi2xxWrapper.FT_DEVICE;
    using FT2232_EEPROM_STRUCTURE = Ftdi2xxWrapper.FT2232_EEPROM_STRUCTURE;
    using FT2232H_EEPROM_STRUCTURE = Ftdi2xxWrapper.FT2232H_EEPROM_STRUCTURE;
    using FT232B_EEPROM_STRUCTURE = Ftdi2xxWrapper.FT232B_EEPROM_STRUCTURE;
    using FT232H_EEPROM_STRUCTURE = Ftdi2xxWrapper.FT232H_EEPROM_STRUCTURE;
    using FT232R_EEPROM_STRUCTURE = Ftdi2xxWrapper.FT232R_EEPROM_STRUCTURE;
    using FT4232H_EEPROM_STRUCTURE = Ftdi2xxWrapper.FT4232H_EEPROM_STRUCTURE;
    using FT_XSERIES_EEPROM_STRUCTURE = Ftdi2xxWrapper.FT_XSERIES_EEPROM_STRUCTURE;

    /// <summary>
    /// Being internal, this interface can be implemented and used only inside this assembly.
    /// </summary>
    internal interface IFtdi2xxWrapper
    {
        // Wrapper for: https://www.ftdichip.com/Support/SoftwareExamples/FTD2XX_NET.htm

        // Instance variable methods
        /// <summary>Returns true if the device is currently open, False otherwise.</summary>
        bool IsOpen { get; }
        /// <summary>
        /// After Close, the device must be opened again with one of the Open methods before further
        /// calls on it.
        /// </summary>
        FT_STATUS Close();
        /// <summary>
        /// Cycle the port.
        /// </summary>
        FT_STATUS CyclePort();

        // EEPROM methods
        FT_STATUS EEReadUserArea(byte[] UserAreaDataBuffer, ref uint numBytesRead);
        /// <summary>
        /// Reports the user-area capacity in bytes through UASize, which is the size to give the
        /// buffers for EEReadUserArea and EEWriteUserArea.
        /// </summary>
        FT_STATUS EEUserAreaSize(ref uint UASize);
        FT_STATUS EEWriteUserArea(byte[] UserAreaDataBuffer);
        FT_STATUS EraseEEPROM();
        /// <summary>
        /// Reads or writes a single 16-bit EEPROM word at a word address, unlike the typed
        /// structure methods, which cover the whole layout of one chip family.
        /// </summary>
        FT_STATUS ReadEEPROMLocation(uint Address, ref ushort EEValue);
        /// <summary>
        /// Each typed Read method fills the structure passed in for one chip family, so the
        /// structure has to match the device type that GetDeviceType reports.
        /// </summary>
        FT_STATUS ReadFT2232EEPROM(FT2232_EEPROM_STRUCTURE ee2232);
        FT_STATUS ReadFT2232HEEPROM(FT2232H_EEPROM_STRUCTURE ee2232h);
        FT_STATUS ReadFT232BEEPROM(FT232B_EEPROM_STRUCTURE ee232b);
        FT_STATUS ReadFT232HEEPROM(FT232H_EEPROM_STRUCTURE ee232h);
        FT_STATUS ReadFT232REEPROM(FT232R_EEPROM_STRUCTURE ee232r);
        FT_STATUS ReadFT4232HEEPROM(FT4232H_EEPROM_STRUCTURE ee4232h);
        FT_STATUS ReadXSeriesEEPROM(FT_XSERIES_EEPROM_STRUCTURE eeX);
        FT_STATUS WriteEEPROMLocation(uint Address, ushort EEValue);
        FT_STATUS WriteFT2232EEPROM(FT2232_EEPROM_STRUCTURE ee2232);
        FT_STATUS WriteFT2232HEEPROM(FT2232H_EEPROM_STRUCTURE ee2232h);
        FT_STATUS WriteFT232BEEPROM(FT232B_EEPROM_STRUCTURE ee232b);
        FT_STATUS WriteFT232HEEPROM(FT232H_EEPROM_STRUCTURE ee232h);
        FT_STATUS WriteFT232REEPROM(FT232R_EEPROM_STRUCTURE ee232r);
        FT_STATUS WriteFT4232HEEPROM(FT4232H_EEPROM_STRUCTURE ee4232h);
        FT_STATUS WriteXSeriesEEPROM(FT_XSERIES_EEPROM_STRUCTURE eeX);

        // Misc methods
        FT_STATUS GetCOMPort(out string ComPortName);
        FT_STATUS GetDescription(out string Description);
        FT_STATUS GetDeviceID(ref uint DeviceID); 
        /// <summary>
        /// The caller supplies the array, so it should be sized from the count that
        /// GetNumberOfDevices returns before this call.
        /// </summary>
        FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist);
        FT_STATUS GetDeviceType(ref FT_DEVICE DeviceType);
        FT_STATUS GetDriverVersion(ref uint DriverVersion);
        FT_STATUS GetEventType(ref uint EventType);
        FT_STATUS GetLatency(ref byte Latency);
        FT_STATUS GetLibraryVersion(ref uint LibraryVersion);
        FT_STATUS GetLineStatus(ref byte LineStatus);
        FT_STATUS GetModemStatus(ref byte ModemStatus);
        FT_STATUS GetNumberOfDevices(ref uint devcount);
        /// <summary>
        /// Gives the current levels of the data-bus pins as one byte, which is meaningful in the
        /// bit-bang modes selected through SetBitMode.
        /// </summary>
        FT_STATUS GetPinStates(ref byte BitMode);
        FT_STATUS GetRxBytesAvailable(ref uint RxQueue);
        FT_STATUS GetSerialNumber(out string SerialNumber);
        FT_STATUS GetTxBytesWaiting(ref uint TxQueue);
        FT_STATUS InTransferSize(uint InTransferSize);
        FT_STATUS OpenByDescription(string description);
        FT_STATUS OpenByIndex(uint index);
        FT_STATUS OpenByLocation(uint location);
        FT_STATUS OpenBySerialNumber(string serialnumber);
        /// <summary>
        /// purgemask is a bitwise combination of the library's purge flags that chooses the receive
        /// buffer, the transmit buffer or both.
        /// </summary>
        FT_STATUS Purge(uint purgemask);
        /// <summary>
        /// numBytesRead reports how many bytes actually arrived, which can be fewer than
        /// numBytesToRead when the read timeout set through SetTimeouts expires.
        /// </summary>
        FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead);
        FT_STATUS Read(out string dataBuffer, uint numBytesToRead, ref uint numBytesRead);
        FT_STATUS Reload(ushort VendorID, ushort ProductID);
        FT_STATUS Rescan();
        FT_STATUS ResetDevice();
        FT_STATUS ResetPort();
        FT_STATUS RestartInTask();
        FT_STATUS SetBaudRate(uint BaudRate);
        /// <summary>
        /// Mask sets the direction of each pin, one bit per pin, and BitMode chooses the mode, with
        /// zero resetting to the default mode.
        /// </summary>
        FT_STATUS SetBitMode(byte Mask, byte BitMode);
        FT_STATUS SetBreak(bool Enable);
        FT_STATUS SetCharacters(byte EventChar, bool EventCharEnable, byte ErrorChar, bool ErrorCharEnable);
        FT_STATUS SetDataCharacteristics(byte DataBits, byte StopBits, byte Parity);
        FT_STATUS SetDeadmanTimeout(uint DeadmanTimeout);
        FT_STATUS SetDTR(bool Enable);
        /// <summary>
        /// The handle is signalled when any event in eventmask occurs, and GetEventType then tells
        /// which event it was.
        /// </summary>
        FT_STATUS SetEventNotification(uint eventmask, EventWaitHandle eventhandle);
        FT_STATUS SetFlowControl(ushort FlowControl, byte Xon, byte Xoff);
        FT_STATUS SetLatency(byte Latency);
        FT_STATUS SetResetPipeRetryCount(uint ResetPipeRetryCount);
        FT_STATUS SetRTS(bool Enable);
        FT_STATUS SetTimeouts(uint ReadTimeout, uint WriteTimeout);
        FT_STATUS StopInTask();
        /// <summary>
        /// The four Write overloads take a byte array or a string with an int or uint count, and
        /// numBytesWritten reports how much was actually sent.
        /// </summary>
        FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten);
        FT_STATUS Write(byte[] dataBuffer, uint numBytesToWrite, ref uint numBytesWritten);
        FT_STATUS Write(string dataBuffer, int numBytesToWrite, ref uint numBytesWritten);
        FT_STATUS Write(string dataBuffer, uint numBytesToWrite, ref uint numBytesWritten);
    }
}
