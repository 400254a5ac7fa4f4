/*
 * Describes devices by byte-backed type and IPv4 address, converting to and from bytes; the fabric
 * turns one byte array into several descriptions.
 */
using System.Collections.Generic;
using System.Net;

namespace DORMEREL.Devices.Ralbenor;

public enum RalbenorDormerelDeviceTypes : byte
{
    ODE = 0,
    OCTO = 1,
    PixelatorMini = 2,
}

public interface IRalbenorDormerelDeviceDescription
{
    RalbenorDormerelDeviceTypes DeviceType { get; }

    IPAddress Ipv4Address { get; set; }

    uint FromBytes(byte[] bytes);

    byte[] ToBytes();
}

public interface IRalbenorDormerelDeviceDescriptionFabric
{
    IEnumerable<IRalbenorDormerelDeviceDescription> Create(byte[] data);
}
