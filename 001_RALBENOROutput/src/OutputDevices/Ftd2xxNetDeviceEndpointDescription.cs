/*
 * Describes a USB endpoint by serial number and device type; because it is a record, two
 * descriptions with the same serial number and type compare equal.
 */
using DORMEREL.Devices;
using RALBENOR.Data;
using System.Runtime.CompilerServices;

namespace RALBENOR.Output.OutputDevices
{
    internal sealed record Ftd2xxNetDeviceEndpointDescription:IDeviceEndpointDescription
    {
        /// <summary>
        /// The serial number of device
        /// </summary>
        public string Endpoint { get; }

        /// <summary>
        /// Selects the display name and configurability given to a config built from this endpoint.
        /// </summary>
        public DeviceType DeviceType { get; }

        public Ftd2xxNetDeviceEndpointDescription(string endpoint, DeviceType deviceType)
        {
            Endpoint = endpoint;
            DeviceType = deviceType;
        }
    }


}
