using RALBENOR.Utils;

namespace DeviceApi
{
    /// <summary>Specifies the message body of a request message.</summary>
    public enum RequestBody : byte
    {
        /// <summary>Specifies none.</summary>
        NONE,
        /// <summary>Specifies a query hardware version request message.</summary>
        QueryHwVersion,
        /// <summary>Specifies a run boot loader request message.</summary>
        RunBootRequest,
        /// <summary>Specifies a load firmware request message.</summary>
        LoadFirmwareRequest,
        /// <summary>Specifies a query info message.</summary>
        QueryInfo,
        /// <summary>Specifies a request for get configuration parameters.</summary>
        GetConfig,
        /// <summary>Specifies a request for set configuration parameters.</summary>
        SetConfig,
        /// <summary>Specifies a request DMX message.</summary>
        SendDmx,
        /// <summary>Specifies a request Art-NetDMX message.</summary>
        SendArtDmx,
        /// <summary>Specifies a request Art-Net poll message.</summary>
        SendArtPoll,
        /// <summary>Specifies a factory reset message to change to DMX mode.</summary>
        FactoryReset
    }
}
