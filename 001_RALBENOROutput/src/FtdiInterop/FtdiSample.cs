/*
 * Exposes the FTD2XX_NET FTDI driver class through the program's own IFtdi2xxWrapper types. Every
 * member forwards to one private FTDI instance and maps the library's FT_STATUS result to the
 * program's FT_STATUS through Convert. Methods with structure parameters first build the
 * library-typed structure from the caller's object and pass that new object to the driver.
 * ReadFT2232EEPROM and ReadFT2232HEEPROM do this by listing fields; the others use
 * PropertyCopy<T>.CopyFrom. Apart from _ftdi, the wrapper holds no state of its own, so every
 * device setting lives in the driver object.
 */
using System;
using System.Linq;
using System.Threading;
using RALBENOR.Utils;
using FTD2XX_NET;
using static RALBENOR.Output.FtdiInterop.Ftdi2xxWrapper;

namespace RALBENOR.Output.FtdiInterop;

/// <summary>
/// Example Wrapper Class.
/// Uses OOP Delegation to "wrap" an existing 3rd Party API inside an API that is "ready-to-use" in our environmen
/// </summary>
internal class FtdiSample : FtdiWrapperBase, IFtdi2xxWrapper
{
    /// <summary>
    /// Reads the flag from the wrapped FTDI object on each access; nothing is cached here.
    /// </summary>
    public bool IsOpen => this._ftdi.IsOpen;

    /// <summary>
    /// The cast keeps the numeric value, so each program status member has to share its number with
    /// the library member of the same meaning. For example, a library status with value 3 becomes
    /// the program status with value 3, whatever that one is named.
    /// </summary>
    private static FT_STATUS Convert(FTDI.FT_STATUS status) => (FT_STATUS)status; // type-unsafe a normal programmer WILL not do with live codebase

    public FT_STATUS Close() => Convert(this._ftdi.Close());

    public FT_STATUS CyclePort() => Convert(this._ftdi.CyclePort());

    /// <summary>
    /// ref and out arguments in these one-line forwards go straight to the library call, so
    /// whatever it writes lands in the caller's own variables.
    /// </summary>
    public FT_STATUS EEReadUserArea(byte[] UserAreaDataBuffer, ref uint numBytesRead) => Convert(this._ftdi.EEReadUserArea(UserAreaDataBuffer, ref numBytesRead));

    public FT_STATUS EEUserAreaSize(ref uint UASize) => Convert(this._ftdi.EEUserAreaSize(ref UASize));

    public FT_STATUS EEWriteUserArea(byte[] UserAreaDataBuffer) => Convert(this._ftdi.EEWriteUserArea(UserAreaDataBuffer));

    public FT_STATUS EraseEEPROM() => Convert(this._ftdi.EraseEEPROM());

    public FT_STATUS GetCOMPort(out string ComPortName) => Convert(this._ftdi.GetCOMPort(out ComPortName));

    public FT_STATUS GetDescription(out string Description) => Convert(this._ftdi.GetDescription(out Description));

    public FT_STATUS GetDeviceID(ref uint DeviceID) => Convert(this._ftdi.GetDeviceID(ref DeviceID));

    /// <summary>
    /// Select builds one new library node per element of devicelist, casting Type by number as
    /// Convert does for status. The driver receives that fresh array. A null devicelist throws
    /// inside Select before the driver is called.
    /// </summary>
    public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist) => Convert(this._ftdi.GetDeviceList(devicelist.Select(o => new FTDI.FT_DEVICE_INFO_NODE
    {
        Description = o.Description,
        Flags = o.Flags,
        ftHandle = o.ftHandle,
        ID = o.ID,
        LocId = o.LocId,
        SerialNumber = o.SerialNumber,
        Type = (FTDI.FT_DEVICE)o.Type,
    }).ToArray()));

    /// <summary>
    /// The caller's int is cast by number to the library's FT_DEVICE and held in a local, which is
    /// what the driver receives by ref.
    /// </summary>
    public FT_STATUS GetDeviceType(ref int DeviceType)
    {
        FTDI.FT_DEVICE myFtType = (FTDI.FT_DEVICE)DeviceType;
        return Convert(this._ftdi.GetDeviceType(ref myFtType));
    }

    public FT_STATUS GetDriverVersion(ref uint DriverVersion) => Convert(this._ftdi.GetDriverVersion(ref DriverVersion));

    public FT_STATUS GetEventType(ref uint EventType) => Convert(this._ftdi.GetEventType(ref EventType));

    public FT_STATUS GetLatency(ref byte Latency) => Convert(this._ftdi.GetLatency(ref Latency));

    public FT_STATUS GetLibraryVersion(ref uint LibraryVersion) => Convert(this._ftdi.GetLibraryVersion(ref LibraryVersion));

    public FT_STATUS GetLineStatus(ref byte LineStatus) => Convert(this._ftdi.GetLineStatus(ref LineStatus));

    public FT_STATUS GetModemStatus(ref byte ModemStatus) => Convert(this._ftdi.GetModemStatus(ref ModemStatus));

    /// <summary>
    /// Counting and querying members like this one take no device structure and only forward the
    /// reference and map the status.
    /// </summary>
    public FT_STATUS GetNumberOfDevices(ref uint devcount) => Convert(this._ftdi.GetNumberOfDevices(ref devcount));

    public FT_STATUS GetPinStates(ref byte BitMode) => Convert(this._ftdi.GetPinStates(ref BitMode));

    public FT_STATUS GetRxBytesAvailable(ref uint RxQueue) => Convert(this._ftdi.GetRxBytesAvailable(ref RxQueue));

    public FT_STATUS GetSerialNumber(out string SerialNumber) => Convert(this._ftdi.GetSerialNumber(out SerialNumber));

    public FT_STATUS GetTxBytesWaiting(ref uint TxQueue) => Convert(this._ftdi.GetTxBytesWaiting(ref TxQueue));

    public FT_STATUS InTransferSize(uint InTransferSize) => Convert(this._ftdi.InTransferSize(InTransferSize));

    /// <summary>
    /// The four Open overloads differ only in how the device is chosen: description, index,
    /// location or serial number. Each returns the mapped status of the matching driver call.
    /// </summary>
    public FT_STATUS OpenByDescription(string description) => Convert(this._ftdi.OpenByDescription(description));

    public FT_STATUS OpenByIndex(uint index) => Convert(this._ftdi.OpenByIndex(index));

    public FT_STATUS OpenByLocation(uint location) => Convert(this._ftdi.OpenByLocation(location));

    public FT_STATUS OpenBySerialNumber(string serialnumber) => Convert(this._ftdi.OpenBySerialNumber(serialnumber));

    public FT_STATUS Purge(uint purgemask) => Convert(this._ftdi.Purge(purgemask));

    /// <summary>
    /// The two Read overloads differ in buffer kind: a caller-supplied byte array, or a string
    /// produced by the library through out.
    /// </summary>
    public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead) => Convert(this._ftdi.Read(dataBuffer, numBytesToRead, ref numBytesRead));

    public FT_STATUS Read(out string dataBuffer, uint numBytesToRead, ref uint numBytesRead) => Convert(this._ftdi.Read(out dataBuffer, numBytesToRead, ref numBytesRead));

    public FT_STATUS ReadEEPROMLocation(uint Address, ref ushort EEValue) => Convert(this._ftdi.ReadEEPROMLocation(Address, ref EEValue));

    public FT_STATUS ReadFT2232EEPROM(FT2232_EEPROM_STRUCTURE ee2232)
    {
        // Fields are copied one by one into a new library structure; a null ee2232 throws
        // NullReferenceException on the first field read, before the driver is reached.
        FTDI.FT2232_EEPROM_STRUCTURE myFt2232EEstruct = new FTDI.FT2232_EEPROM_STRUCTURE
        {
            AIsHighCurrent = ee2232.AIsHighCurrent,
            AIsVCP = ee2232.AIsVCP,
            BIsHighCurrent = ee2232.BIsHighCurrent,
            BIsVCP = ee2232.BIsVCP,
            Description = ee2232.Description,
            IFAIsFastSer = ee2232.IFAIsFastSer,
            IFAIsFifo = ee2232.IFAIsFifo,
            IFAIsFifoTar = ee2232.IFAIsFifoTar,
            IFBIsFastSer = ee2232.IFBIsFastSer,
            IFBIsFifo = ee2232.IFBIsFifo,
            IFBIsFifoTar = ee2232.IFBIsFifoTar,
            Manufacturer = ee2232.Manufacturer,
            ManufacturerID = ee2232.ManufacturerID,
            MaxPower = ee2232.MaxPower,
            ProductID = ee2232.ProductID,
            PullDownEnable = ee2232.PullDownEnable,
            RemoteWakeup = ee2232.RemoteWakeup,
            SelfPowered = ee2232.SelfPowered,
            SerialNumber = ee2232.SerialNumber,
            SerNumEnable = ee2232.SerNumEnable,
            USBVersion = ee2232.USBVersion,
            USBVersionEnable = ee2232.USBVersionEnable,
            VendorID = ee2232.VendorID
        };

        return Convert(this._ftdi.ReadFT2232EEPROM(myFt2232EEstruct));
    }

    public FT_STATUS ReadFT2232HEEPROM(FT2232H_EEPROM_STRUCTURE ee2232h)
    {
        // Same field-by-field copy as the FT2232 case, adding the per-channel drive current,
        // Schmitt input and slew settings and PowerSaveEnable.
        FTDI.FT2232H_EEPROM_STRUCTURE myFt2232HEEstruct = new FTDI.FT2232H_EEPROM_STRUCTURE
        {
            AHDriveCurrent = ee2232h.AHDriveCurrent,
            AHSchmittInput = ee2232h.AHSchmittInput,
            AHSlowSlew = ee2232h.AHSlowSlew,
            AIsVCP = ee2232h.AIsVCP,
            ALDriveCurrent = ee2232h.ALDriveCurrent,
            ALSchmittInput = ee2232h.ALSchmittInput,
            ALSlowSlew = ee2232h.ALSlowSlew,
            BHDriveCurrent = ee2232h.BHDriveCurrent,
            BHSchmittInput = ee2232h.BHSchmittInput,
            BHSlowSlew = ee2232h.BHSlowSlew,
            BIsVCP = ee2232h.BIsVCP,
            BLDriveCurrent = ee2232h.BLDriveCurrent,
            BLSchmittInput = ee2232h.BLSchmittInput,
            BLSlowSlew = ee2232h.BLSlowSlew,
            Description = ee2232h.Description,
            IFAIsFastSer = ee2232h.IFAIsFastSer,
            IFAIsFifo = ee2232h.IFAIsFifo,
            IFAIsFifoTar = ee2232h.IFAIsFifoTar,
            IFBIsFastSer = ee2232h.IFBIsFastSer,
            IFBIsFifo = ee2232h.IFBIsFifo,
            IFBIsFifoTar = ee2232h.IFBIsFifoTar,
            Manufacturer = ee2232h.Manufacturer,
            ManufacturerID = ee2232h.ManufacturerID,
            MaxPower = ee2232h.MaxPower,
            PowerSaveEnable = ee2232h.PowerSaveEnable,
            ProductID = ee2232h.ProductID,
            PullDownEnable = ee2232h.PullDownEnable,
            RemoteWakeup = ee2232h.RemoteWakeup,
            SelfPowered = ee2232h.SelfPowered,
            SerialNumber = ee2232h.SerialNumber,
            SerNumEnable = ee2232h.SerNumEnable,
            VendorID = ee2232h.VendorID
        };

        return Convert(this._ftdi.ReadFT2232HEEPROM(myFt2232HEEstruct));
    }

    public FT_STATUS ReadFT232BEEPROM(FT232B_EEPROM_STRUCTURE ee232b)
    {
        // From here on, each EEPROM method builds its library structure with
        // PropertyCopy<T>.CopyFrom instead of an explicit initializer, so which fields carry over
        // depends on that helper.
        FTDI.FT232B_EEPROM_STRUCTURE myFt232BEEstruct = PropertyCopy<FTDI.FT232B_EEPROM_STRUCTURE>.CopyFrom(ee232b);
        return Convert(this._ftdi.ReadFT232BEEPROM(myFt232BEEstruct));
    }

    public FT_STATUS ReadFT232HEEPROM(FT232H_EEPROM_STRUCTURE ee232h)
    {
        FTDI.FT232H_EEPROM_STRUCTURE myFt232HEEstruct = PropertyCopy<FTDI.FT232H_EEPROM_STRUCTURE>.CopyFrom(ee232h);
        return Convert(this._ftdi.ReadFT232HEEPROM(myFt232HEEstruct));
    }

    public FT_STATUS ReadFT232REEPROM(FT232R_EEPROM_STRUCTURE ee232r)
    {
        FTDI.FT232R_EEPROM_STRUCTURE myFt232REEstruct = PropertyCopy<FTDI.FT232R_EEPROM_STRUCTURE>.CopyFrom(ee232r);
        return Convert(this._ftdi.ReadFT232REEPROM(myFt232REEstruct));
    }

    public FT_STATUS ReadFT4232HEEPROM(FT4232H_EEPROM_STRUCTURE ee4232h)
    {
        FTDI.FT4232H_EEPROM_STRUCTURE myFt4232HEEstruct = PropertyCopy<FTDI.FT4232H_EEPROM_STRUCTURE>.CopyFrom(ee4232h);
        return Convert(this._ftdi.ReadFT4232HEEPROM(myFt4232HEEstruct));
    }

    public FT_STATUS ReadXSeriesEEPROM(FT_XSERIES_EEPROM_STRUCTURE eeX)
    {
        FTDI.FT_XSERIES_EEPROM_STRUCTURE myFt4232HEEstruct = PropertyCopy<FTDI.FT_XSERIES_EEPROM_STRUCTURE>.CopyFrom(eeX);
        return Convert(this._ftdi.ReadXSeriesEEPROM(myFt4232HEEstruct));
    }

    /// <summary>
    /// VendorID and ProductID go to the driver unchanged; no range check is made here.
    /// </summary>
    public FT_STATUS Reload(ushort VendorID, ushort ProductID) => Convert(this._ftdi.Reload(VendorID, ProductID));

    public FT_STATUS Rescan() => Convert(this._ftdi.Rescan());

    public FT_STATUS ResetDevice() => Convert(this._ftdi.ResetDevice());

    public FT_STATUS ResetPort() => Convert(this._ftdi.ResetPort());

    public FT_STATUS RestartInTask() => Convert(this._ftdi.RestartInTask());

    public FT_STATUS SetBaudRate(uint BaudRate) => Convert(this._ftdi.SetBaudRate(BaudRate));

    /// <summary>
    /// Mask and BitMode are passed through as raw bytes; their meaning is left to the driver.
    /// </summary>
    public FT_STATUS SetBitMode(byte Mask, byte BitMode) => Convert(this._ftdi.SetBitMode(Mask, BitMode));

    public FT_STATUS SetBreak(bool Enable) => Convert(this._ftdi.SetBreak(Enable));

    public FT_STATUS SetCharacters(byte EventChar, bool EventCharEnable, byte ErrorChar, bool ErrorCharEnable) => Convert(this._ftdi.SetCharacters(EventChar, EventCharEnable, ErrorChar, ErrorCharEnable));

    public FT_STATUS SetDataCharacteristics(byte DataBits, byte StopBits, byte Parity) => Convert(this._ftdi.SetDataCharacteristics(DataBits, StopBits, Parity));

    public FT_STATUS SetDeadmanTimeout(uint DeadmanTimeout) => Convert(this._ftdi.SetDeadmanTimeout(DeadmanTimeout));

    public FT_STATUS SetDTR(bool Enable) => Convert(this._ftdi.SetDTR(Enable));

    /// <summary>
    /// The wait handle is handed to the driver as given, together with the event mask.
    /// </summary>
    public FT_STATUS SetEventNotification(uint eventmask, EventWaitHandle eventhandle) => Convert(this._ftdi.SetEventNotification(eventmask, eventhandle));

    public FT_STATUS SetFlowControl(ushort FlowControl, byte Xon, byte Xoff) => Convert(this._ftdi.SetFlowControl(FlowControl, Xon, Xoff));

    public FT_STATUS SetLatency(byte Latency) => Convert(this._ftdi.SetLatency(Latency));

    public FT_STATUS SetResetPipeRetryCount(uint ResetPipeRetryCount) => Convert(this._ftdi.SetResetPipeRetryCount(ResetPipeRetryCount));

    public FT_STATUS SetRTS(bool Enable) => Convert(this._ftdi.SetRTS(Enable));

    public FT_STATUS SetTimeouts(uint ReadTimeout, uint WriteTimeout) => Convert(this._ftdi.SetTimeouts(ReadTimeout, WriteTimeout));

    public FT_STATUS StopInTask() => Convert(this._ftdi.StopInTask());

    /// <summary>
    /// The four Write overloads differ only in buffer type, byte array or string, and count type,
    /// int or uint. Each picks the library overload with the same signature and passes
    /// numBytesWritten by ref.
    /// </summary>
    public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten) => Convert(this._ftdi.Write(dataBuffer, numBytesToWrite, ref numBytesWritten));

    public FT_STATUS Write(byte[] dataBuffer, uint numBytesToWrite, ref uint numBytesWritten) => Convert(this._ftdi.Write(dataBuffer, numBytesToWrite, ref numBytesWritten));

    public FT_STATUS Write(string dataBuffer, int numBytesToWrite, ref uint numBytesWritten) => Convert(this._ftdi.Write(dataBuffer, numBytesToWrite, ref numBytesWritten));

    public FT_STATUS Write(string dataBuffer, uint numBytesToWrite, ref uint numBytesWritten) => Convert(this._ftdi.Write(dataBuffer, numBytesToWrite, ref numBytesWritten));

    /// <summary>
    /// Address and value go to the driver unchanged; as with the other calls, only the status comes
    /// back.
    /// </summary>
    public FT_STATUS WriteEEPROMLocation(uint Address, ushort EEValue) => Convert(this._ftdi.WriteEEPROMLocation(Address, EEValue));

    public FT_STATUS WriteFT2232EEPROM(FT2232_EEPROM_STRUCTURE ee2232)
    {
        // The write path converts with PropertyCopy even for FT2232, while ReadFT2232EEPROM above
        // lists each field by hand.
        FTDI.FT2232_EEPROM_STRUCTURE myFt2232EEstruct = PropertyCopy<FTDI.FT2232_EEPROM_STRUCTURE>.CopyFrom(ee2232);
        return Convert(this._ftdi.WriteFT2232EEPROM(myFt2232EEstruct));
    }

    public FT_STATUS WriteFT2232HEEPROM(FT2232H_EEPROM_STRUCTURE ee2232h)
    {
        FTDI.FT2232H_EEPROM_STRUCTURE myFt2232HEEstruct = PropertyCopy<FTDI.FT2232H_EEPROM_STRUCTURE>.CopyFrom(ee2232h);
        return Convert(this._ftdi.WriteFT2232HEEPROM(myFt2232HEEstruct));
    }

    public FT_STATUS WriteFT232BEEPROM(FT232B_EEPROM_STRUCTURE ee232b)
    {
        FTDI.FT232B_EEPROM_STRUCTURE myFt232BEEstruct = PropertyCopy<FTDI.FT232B_EEPROM_STRUCTURE>.CopyFrom(ee232b);
        return Convert(this._ftdi.WriteFT232BEEPROM(myFt232BEEstruct));
    }

    public FT_STATUS WriteFT232HEEPROM(FT232H_EEPROM_STRUCTURE ee232h)
    {
        FTDI.FT232H_EEPROM_STRUCTURE myFt232HEEstruct = PropertyCopy<FTDI.FT232H_EEPROM_STRUCTURE>.CopyFrom(ee232h);
        return Convert(this._ftdi.WriteFT232HEEPROM(myFt232HEEstruct));
    }

    public FT_STATUS WriteFT232REEPROM(FT232R_EEPROM_STRUCTURE ee232r)
    {
        FTDI.FT232R_EEPROM_STRUCTURE myFt232REEstruct = PropertyCopy<FTDI.FT232R_EEPROM_STRUCTURE>.CopyFrom(ee232r);
        return Convert(this._ftdi.WriteFT232REEPROM(myFt232REEstruct));
    }

    public FT_STATUS WriteFT4232HEEPROM(FT4232H_EEPROM_STRUCTURE ee4232h)
    {
        FTDI.FT4232H_EEPROM_STRUCTURE myFt4232HEEstruct = PropertyCopy<FTDI.FT4232H_EEPROM_STRUCTURE>.CopyFrom(ee4232h);
        return Convert(this._ftdi.WriteFT4232HEEPROM(myFt4232HEEstruct));
    }

    public FT_STATUS WriteXSeriesEEPROM(FT_XSERIES_EEPROM_STRUCTURE eeX)
    {
        FTDI.FT_XSERIES_EEPROM_STRUCTURE myFt4232HEEstruct = PropertyCopy<FTDI.FT_XSERIES_EEPROM_STRUCTURE>.CopyFrom(eeX);
        return Convert(this._ftdi.WriteXSeriesEEPROM(myFt4232HEEstruct));
    }

    /// <summary>
    /// Created together with the wrapper and never replaced, so every member, including IsOpen,
    /// works on this one driver object from the start.
    /// </summary>
    private readonly FTDI _ftdi = new();
}
