using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State.DevicePatch;

namespace RALBENOR.Mutations.DevicePatch;

/// <summary>
/// Mutation that updates the <see cref="DeviceRuntimeState.Firmware"/> version reported for a device runtime.
/// </summary>
public sealed record SetDeviceFirmwareVersion(string DeviceId, FirmwareVersion Firmware) : IDevicePatchMutation, IRuntimeOnlyMutation
{
    /// <inheritdoc />
    public string Description => $"Update firmware for {DeviceId}";

    /// <inheritdoc />
    public DevicePatchState Apply(DevicePatchState state) =>
        state.WithUpdatedRuntimeState(DeviceId, runtimeState => runtimeState with { Firmware = Firmware });
}
