/*
 * Raises an event when a firmware update is found, and is disposable.
 */
using System;

namespace RALBENOR.Output.Firmware;

public interface IDeviceInterrogationService : IDisposable
{
    event Action<FirmwareUpdateInfo> FirmwareUpdateAvailable;
}
