// Stand-in for FTDI's managed wrapper FTD2XX_NET (class FTDI): its nested status/device enums,
// constant classes, device-info node and EEPROM structures, with the members the program uses.
namespace FTD2XX_NET;

public partial class FTDI
{
    public enum FT_STATUS
    {
        FT_OK = 0,
        FT_INVALID_HANDLE,
        FT_DEVICE_NOT_FOUND,
        FT_DEVICE_NOT_OPENED,
        FT_IO_ERROR,
        FT_INSUFFICIENT_RESOURCES,
        FT_INVALID_PARAMETER,
        FT_INVALID_BAUD_RATE,
        FT_DEVICE_NOT_OPENED_FOR_ERASE,
        FT_DEVICE_NOT_OPENED_FOR_WRITE,
        FT_FAILED_TO_WRITE_DEVICE,
        FT_EEPROM_READ_FAILED,
        FT_EEPROM_WRITE_FAILED,
        FT_EEPROM_ERASE_FAILED,
        FT_EEPROM_NOT_PRESENT,
        FT_EEPROM_NOT_PROGRAMMED,
        FT_INVALID_ARGS,
        FT_OTHER_ERROR,
    }

    public enum FT_DEVICE
    {
        FT_DEVICE_BM = 0,
        FT_DEVICE_AM,
        FT_DEVICE_100AX,
        FT_DEVICE_UNKNOWN,
        FT_DEVICE_2232,
        FT_DEVICE_232R,
        FT_DEVICE_2232H,
        FT_DEVICE_4232H,
        FT_DEVICE_232H,
        FT_DEVICE_X_SERIES,
    }

    public class FT_DATA_BITS
    {
        public const byte FT_BITS_7 = 0x07;
        public const byte FT_BITS_8 = 0x08;
    }

    public class FT_STOP_BITS
    {
        public const byte FT_STOP_BITS_1 = 0x00;
        public const byte FT_STOP_BITS_2 = 0x02;
    }

    public class FT_PARITY
    {
        public const byte FT_PARITY_NONE = 0x00;
        public const byte FT_PARITY_ODD = 0x01;
        public const byte FT_PARITY_EVEN = 0x02;
    }

    public class FT_FLOW_CONTROL
    {
        public const ushort FT_FLOW_NONE = 0x0000;
        public const ushort FT_FLOW_RTS_CTS = 0x0100;
        public const ushort FT_FLOW_DTR_DSR = 0x0200;
        public const ushort FT_FLOW_XON_XOFF = 0x0400;
    }

    public class FT_DEVICE_INFO_NODE
    {
        public uint Flags;
        public FT_DEVICE Type;
        public uint ID;
        public uint LocId;
        public string SerialNumber = string.Empty;
        public string Description = string.Empty;
        public IntPtr ftHandle;
    }

    public class FT_EEPROM_DATA
    {
        public ushort VendorID { get; set; } = 0x0403;
        public ushort ProductID { get; set; } = 0x6001;
        public string Manufacturer { get; set; } = "FTDI";
        public string ManufacturerID { get; set; } = "FT";
        public string Description { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public ushort MaxPower { get; set; } = 0x0090;
        public bool SelfPowered { get; set; }
        public bool RemoteWakeup { get; set; }
    }

    public class FT232B_EEPROM_STRUCTURE : FT_EEPROM_DATA
    {
        public bool PullDownEnable { get; set; }
        public bool SerNumEnable { get; set; } = true;
        public bool USBVersionEnable { get; set; } = true;
        public ushort USBVersion { get; set; } = 0x0200;
    }

    public class FT2232_EEPROM_STRUCTURE : FT232B_EEPROM_STRUCTURE
    {
        public bool AIsHighCurrent { get; set; }
        public bool BIsHighCurrent { get; set; }
        public bool IFAIsFifo { get; set; }
        public bool IFAIsFifoTar { get; set; }
        public bool IFAIsFastSer { get; set; }
        public bool AIsVCP { get; set; } = true;
        public bool IFBIsFifo { get; set; }
        public bool IFBIsFifoTar { get; set; }
        public bool IFBIsFastSer { get; set; }
        public bool BIsVCP { get; set; } = true;
    }

    public class FT232R_EEPROM_STRUCTURE : FT_EEPROM_DATA
    {
        public bool UseExtOsc { get; set; }
        public bool HighDriveIOs { get; set; }
        public byte EndpointSize { get; set; } = 64;
        public bool PullDownEnable { get; set; }
        public bool SerNumEnable { get; set; } = true;
        public bool InvertTXD { get; set; }
        public bool InvertRXD { get; set; }
        public bool InvertRTS { get; set; }
        public bool InvertCTS { get; set; }
        public bool InvertDTR { get; set; }
        public bool InvertDSR { get; set; }
        public bool InvertDCD { get; set; }
        public bool InvertRI { get; set; }
        public byte Cbus0 { get; set; }
        public byte Cbus1 { get; set; }
        public byte Cbus2 { get; set; }
        public byte Cbus3 { get; set; }
        public byte Cbus4 { get; set; }
        public bool RIsD2XX { get; set; }
    }

    public class FT2232H_EEPROM_STRUCTURE : FT_EEPROM_DATA
    {
        public bool PullDownEnable { get; set; }
        public bool SerNumEnable { get; set; } = true;
        public bool ALSlowSlew { get; set; }
        public bool ALSchmittInput { get; set; }
        public byte ALDriveCurrent { get; set; } = 4;
        public bool AHSlowSlew { get; set; }
        public bool AHSchmittInput { get; set; }
        public byte AHDriveCurrent { get; set; } = 4;
        public bool BLSlowSlew { get; set; }
        public bool BLSchmittInput { get; set; }
        public byte BLDriveCurrent { get; set; } = 4;
        public bool BHSlowSlew { get; set; }
        public bool BHSchmittInput { get; set; }
        public byte BHDriveCurrent { get; set; } = 4;
        public bool IFAIsFifo { get; set; }
        public bool IFAIsFifoTar { get; set; }
        public bool IFAIsFastSer { get; set; }
        public bool AIsVCP { get; set; } = true;
        public bool IFBIsFifo { get; set; }
        public bool IFBIsFifoTar { get; set; }
        public bool IFBIsFastSer { get; set; }
        public bool BIsVCP { get; set; } = true;
        public bool PowerSaveEnable { get; set; }
    }

    public class FT4232H_EEPROM_STRUCTURE : FT_EEPROM_DATA
    {
        public bool PullDownEnable { get; set; }
        public bool SerNumEnable { get; set; } = true;
        public bool AIsVCP { get; set; } = true;
        public bool BIsVCP { get; set; } = true;
        public bool CIsVCP { get; set; } = true;
        public bool DIsVCP { get; set; } = true;
    }

    public class FT232H_EEPROM_STRUCTURE : FT_EEPROM_DATA
    {
        public bool PullDownEnable { get; set; }
        public bool SerNumEnable { get; set; } = true;
        public bool ACSlowSlew { get; set; }
        public bool ACSchmittInput { get; set; }
        public byte ACDriveCurrent { get; set; } = 4;
        public bool ADSlowSlew { get; set; }
        public bool ADSchmittInput { get; set; }
        public byte ADDriveCurrent { get; set; } = 4;
        public bool IsVCP { get; set; } = true;
    }

    public class FT_XSERIES_EEPROM_STRUCTURE : FT_EEPROM_DATA
    {
        public bool PullDownEnable { get; set; }
        public bool SerNumEnable { get; set; } = true;
        public bool IsVCP { get; set; } = true;
    }
}
