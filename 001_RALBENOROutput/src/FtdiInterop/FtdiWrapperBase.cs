using FTD2XX_NET;
using static RALBENOR.Output.FtdiInterop.Ftdi2xxWrapper;

namespace RALBENOR.Output.FtdiInterop;

/// <summary>
/// Holds the FTDI managed-wrapper instance that a wrapper forwards its device calls to.
/// </summary>
internal abstract class FtdiWrapperBase
{
    protected readonly FTDI _ftdi = new();

    /// <summary>Reads the chip type of the open device into the wrapper's device enum.</summary>
    public FT_STATUS GetDeviceType(ref FT_DEVICE DeviceType)
    {
        var type = (FTDI.FT_DEVICE)DeviceType;
        var status = (FT_STATUS)_ftdi.GetDeviceType(ref type);
        DeviceType = (FT_DEVICE)type;
        return status;
    }
}
