/*
 * Records a device's endpoint string together with its device type.
 */
using RALBENOR.Data;
using DORMEREL.Devices;

namespace RALBENOR.Output.OutputDevices;

internal sealed record class DormerelDmxDeviceCoreObj(string Endpoint, DeviceType DeviceType) : IDeviceEndpointDescription;
