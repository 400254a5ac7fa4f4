/*
 * Generic settings page contract. TDescription must implement IRalbenorDormerelDeviceDescription
 * and have a parameterless constructor, and TParams must derive from
 * RalbenorDormerelDeviceParametersViewModel of that same TDescription.
 */
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Output.OutputDevices.Usb.Ralbenor;
using DORMEREL.Devices.Ralbenor;

namespace RALBENOR.ViewModels.Ralbenor;

public interface IRalbenorDormerelDeviceSettingsPageViewModel<TParams, TDescription>
    where TParams : RalbenorDormerelDeviceParametersViewModel<TDescription>
    where TDescription : IRalbenorDormerelDeviceDescription, new()
{
    DeviceConfigState Config { get; }
    IRalbenorHwDevice Device { get; }
    TParams Parameters { get; }
}
