/*
 * Holds, as immutable init-only data, one connected device's name, address, configuration, runtime
 * state and an optional configure command.
 */
using RALBENOR.Mutations;
using RALBENOR.Mutations.DevicePatch;
using RALBENOR.Data.Models.State.DevicePatch;
using System.Windows.Input;

namespace RALBENOR.Dialogs;

public sealed class ConnectedDeviceItem
{
    public required string DisplayName { get; init; }

    public required string Address { get; init; }
    public required DeviceConfigState Config { get; init; }
    public required DeviceRuntimeState RuntimeState { get; init; }

    public ICommand? ConfigureCommand { get; init; }
}
