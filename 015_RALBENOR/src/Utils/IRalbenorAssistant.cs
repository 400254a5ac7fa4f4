/*
 * Extends the general assistant with two device operations. One opens the configure-device dialog
 * for a device's config and runtime state through an output service. The other updates Art-Net
 * send-from-port using the app settings.
 */
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Avalonia.Utils;
using RALBENOR.Data;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Output;

namespace RALBENOR.Utils;

public interface IRalbenorAssistant : IAssistant
{
    Task OpenConfigureDeviceDialogAsync(DeviceConfigState config, DeviceRuntimeState runtimeState, IOutputService outputService, CancellationToken cancellationToken);
    void UpdateArtNetSendFromPort(IOutputService outputService, IAppSettings appSettings);
}
