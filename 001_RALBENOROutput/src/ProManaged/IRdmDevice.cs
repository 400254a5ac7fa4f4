/*
 * Sends RDM requests through a device to responders, each named by a UniqueBranchDescription:
 * label and software-version queries, reset, firmware transfer, discovery with mute and unmute,
 * and polling. SourceUid is settable and is shared by every request made through the instance.
 * DiscoverDevicesAsync returns the same responder type that the other methods take as their
 * target.
 */
using DORMEREL.Devices.Data.Rdm;
using RALBENOR.Output.OutputDevices;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Output.ProManaged;

public interface IRdmDevice
{
  public byte[] SourceUid { get; set; }

  /// <summary>
  /// parameterId chooses which label parameter is read, so one method covers several label queries.
  /// </summary>
  Task<string> GetLabelAsync(UniqueBranchDescription targetDevice, ushort parameterId, CancellationToken cancellationToken);
  Task<string> GetDeviceDescriptionAsync(UniqueBranchDescription targetDevice, CancellationToken cancellationToken);
  Task<string> GetBootSoftwareVersionLabelAsync(UniqueBranchDescription targetDevice, CancellationToken cancellationToken);
  Task<string> GetSoftwareVersionLabelAsync(UniqueBranchDescription targetDevice, CancellationToken cancellationToken);
  /// <summary>
  /// hard chooses between a hard reset and a soft reset of the target.
  /// </summary>
  Task SendResetDeviceAsync(UniqueBranchDescription targetDevice, bool hard, CancellationToken cancellationToken);
  /// doesn't return until firmware upload complete or error
  Task<bool> SendFirmwareAsync(UniqueBranchDescription targetDevice, byte[] firmware, System.Action<int> progressCallback, CancellationToken cancellationToken);

  Task<IEnumerable<UniqueBranchDescription>> DiscoverDevicesAsync(CancellationToken cancellationToken);
  /// <summary>
  /// Mute and one unmute overload take the caller's locker, unlike the second unmute overload.
  /// </summary>
  Task<DiscoveryMuteUnMuteResponse> SendDiscoveryMuteAsync(IOutputDeviceLocker locker, UniqueBranchDescription targetDevice, CancellationToken cancellationToken);
  Task SendRdmDiscoveryUnmuteCommandAsync(IOutputDeviceLocker locker, CancellationToken cancellationToken);
  Task SendRdmDiscoveryUnmuteCommandAsync(CancellationToken cancellationToken);

  /// poll for queued messages not invoked by host (dmx usb pro mk2)
  Task PollForRdmDataAsync(IOutputDeviceLocker locker, CancellationToken cancellationToken);
}
