/*
 * Wraps one device's configuration and runtime state as a selectable list row, with the runtime
 * state and the selection exposed as reactive properties.
 */
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.DependencyInjection;
using RALBENOR.ViewModels;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.Models.Devices;

public sealed partial class DeviceListItemViewModel(
    ViewModelServices services,
    DeviceConfigState config,
    DeviceRuntimeState runtimeState
) : RalbenorBaseViewModel(services), IDeviceListItemViewModel
{
    [Reactive] private DeviceRuntimeState _runtimeState = runtimeState;

    public string DeviceId => Config.DeviceId;

    /// <summary>
    /// A null config throws here at construction, so DeviceId, which reads Config, cannot fail
    /// later.
    /// </summary>
    public DeviceConfigState Config { get; } = config ?? throw new ArgumentNullException(nameof(config));

    [Reactive] public partial bool Selected { get; set; }
}
