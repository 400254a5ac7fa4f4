using RALBENOR.Utils;

namespace DeviceApi
{
    /// <summary>Specifies the message body of a response message.</summary>
    public enum ResponseBody : byte
    {
        /// <summary>Specifies none.</summary>
        NONE,
        /// <summary>Specifies a query hardware version reply message.</summary>
        QueryHwVersionReply,
        /// <summary>Specifies a load firmware reply message.</summary>
        LoadFirmwareReply,
        /// <summary>Specifies a query info reply message.</summary>
        QueryInfoReply,
        /// <summary>Specifies a get configuration reply message.</summary>
        GetConfigReply,
        /// <summary>Specifies a DMX frame message received.</summary>
        ReceivedDmx,
        /// <summary>Specifies an Art-Net poll reply message.</summary>
        ArtPollReply,
        /// <summary>Specifies a factory reset footswitch message received.</summary>
        ReceivedFootswitch
    }
}
