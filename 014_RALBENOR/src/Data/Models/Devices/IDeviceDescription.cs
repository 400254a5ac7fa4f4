/*
 * Minimal device description exposing only a read-only Name string.
 */
namespace RALBENOR.Data.Models.Devices;

public interface IDeviceDescription
{
    string Name { get; }
}
