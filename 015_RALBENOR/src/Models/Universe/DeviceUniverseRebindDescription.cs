/*
 * Pairs a device with the universe binding it should rebind.
 */
namespace RALBENOR.Models.Universe;

using RALBENOR.Data;
using RALBENOR.Models.Devices;

public record DeviceUniverseRebindDescription(IDeviceListItemViewModel Device, UniverseBindingDescription UniverseToRebind);
