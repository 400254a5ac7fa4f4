using RALBENOR.Data.Models.State.DevicePatch;

namespace RALBENOR.Mutations;

/// <summary>
/// A mutation of the device patch (<see cref="DevicePatchState"/>): output devices and their
/// universe bindings.
/// </summary>
public interface IDevicePatchMutation : IMutation<DevicePatchState>
{
}
