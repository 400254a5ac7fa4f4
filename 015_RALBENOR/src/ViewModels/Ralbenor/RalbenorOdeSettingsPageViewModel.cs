/*
 * Settings page view model for the Ode device. It binds the generic settings base to
 * RalbenorOdeParametersViewModel and its description type, and it passes every constructor
 * argument straight to the base.
 */
namespace RALBENOR.ViewModels.Ralbenor;


using RALBENOR.DependencyInjection;
using RALBENOR.Data.Models.State.DevicePatch;
using DORMEREL.Devices.Ralbenor;

public sealed class RalbenorOdeSettingsPageViewModel : RalbenorDormerelDeviceSettingsPageViewModel<
    RalbenorOdeParametersViewModel, RalbenorOdeDeviceDescription
>
{
    public RalbenorOdeSettingsPageViewModel(
        ViewModelServices services,
        DeviceConfigState config,
        DeviceRuntimeState runtimeState
    ) : base(services, config, runtimeState)
    {
    }
}
