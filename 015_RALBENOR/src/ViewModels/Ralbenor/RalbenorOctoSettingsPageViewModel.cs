/*
 * Settings page view model for the Octo device. It ties the generic device settings base to the
 * Octo parameters view model and description types, and its constructor only forwards services,
 * configuration and runtime state.
 */
namespace RALBENOR.ViewModels.Ralbenor;


using RALBENOR.DependencyInjection;
using RALBENOR.Data.Models.State.DevicePatch;
using DORMEREL.Devices.Ralbenor;

public sealed class RalbenorOctoSettingsPageViewModel : RalbenorDormerelDeviceSettingsPageViewModel<
    RalbenorOctoParametersViewModel, RalbenorOctoDeviceDescription
>
{
    public RalbenorOctoSettingsPageViewModel(
        ViewModelServices services,
        DeviceConfigState config,
        DeviceRuntimeState runtimeState
    ) : base(services, config, runtimeState)
    {
    }
}
