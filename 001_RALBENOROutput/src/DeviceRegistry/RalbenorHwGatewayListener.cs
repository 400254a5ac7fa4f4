using RALBENOR.Data;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Models.Devices;
using RALBENOR.Output.OutputDevices.Usb.Ralbenor;
using DORMEREL.Devices.Ralbenor;

namespace RALBENOR.Output.DeviceRegistry;

/// <summary>
/// Subscribes to an <see cref="IRalbenorHwDevice"/>'s scan events and translates findings into
/// <see cref="DeviceEvidence"/> for <see cref="IDeviceRegistry"/>. Owns the lifecycle of the
/// underlying <see cref="IRalbenorHwDevice"/> scan (start in ctor, stop in <see cref="Dispose"/>).
/// </summary>
public sealed class RalbenorHwGatewayListener : IDisposable
{
	private readonly IRalbenorHwDevice _ralbenorHwDevice;
	private readonly IDeviceRegistry _registry;
	private readonly string _parentDeviceId;
	private readonly string _parentSerialOrAddress;
	private readonly IRalbenorLogger _logger = SerilogLogger.Instance;
	private readonly System.Threading.Lock _syncLock = new System.Threading.Lock();
	private bool _disposed;

	private readonly HashSet<string> _dormerelDeviceIds = new HashSet<string>(StringComparer.Ordinal);
	private readonly HashSet<string> _artNetDeviceIds = new HashSet<string>(StringComparer.Ordinal);
	private readonly List<string> _removedIds = new List<string>();

	public RalbenorHwGatewayListener(
		IRalbenorHwDevice ralbenorHwDevice,
		IDeviceRegistry registry,
		string parentDeviceId,
		string parentSerialOrAddress)
	{
		_ralbenorHwDevice = ralbenorHwDevice;
		_registry = registry;
		_parentDeviceId = parentDeviceId;
		_parentSerialOrAddress = parentSerialOrAddress;

		_ralbenorHwDevice.DormerelDevicesChanged += OnDormerelDevicesChanged;
		_ralbenorHwDevice.RalbenorArtNetDeviceDescriptionsChanged += OnArtNetChanged;
		_ralbenorHwDevice.StartScanningDevices();

		// Devices the gateway already knows are submitted now, because the change event may not
		// fire for them.
		IEnumerable<IRalbenorDormerelDeviceDescription> initial = _ralbenorHwDevice.DormerelDevices;
		if (initial.Any())
		{
			OnDormerelDevicesChanged(this, initial);
		}
	}

	private void OnDormerelDevicesChanged(object? sender, IEnumerable<IRalbenorDormerelDeviceDescription> descriptions)
	{
		ProcessDormerelEvidence(descriptions);
	}

	/// <summary>
	/// Translates DORMEREL descriptions into registry evidence, submits each, then reconciles
	/// the gateway's local id set and purges ids removed from <see cref="_dormerelDeviceIds"/>.
	/// </summary>
	private void ProcessDormerelEvidence(IEnumerable<IRalbenorDormerelDeviceDescription> descriptions)
	{
		HashSet<string> currentIds = new HashSet<string>(StringComparer.Ordinal);

		foreach (IRalbenorDormerelDeviceDescription description in descriptions)
		{
			DeviceEvidence evidence = ToDormerelEvidence(description);
			_registry.SubmitEvidence(evidence);
			// The id is computed from the same evidence the registry received, so later removals
			// target the id the registry holds.
			string id = DeviceIdResolver.ComputeDeviceId(evidence);
			currentIds.Add(id);
		}

		ReconcileLocalIds(_dormerelDeviceIds, currentIds);
	}

	private DeviceEvidence ToDormerelEvidence(IRalbenorDormerelDeviceDescription description)
	{
		DeviceType type;
		switch (description.DeviceType)
		{
			case RalbenorDormerelDeviceTypes.OCTO:
				type = DeviceType.OCTO;
				break;
			case RalbenorDormerelDeviceTypes.ODE:
				type = DeviceType.ODE;
				break;
			// Unknown device types are recorded as OCTO.
			default:
				type = DeviceType.OCTO;
				break;
		}

		// Only plain DMX devices would be non-configurable; the gateway protocol (018) describes no DMX child.
		bool isConfigurable = true;
		System.Collections.Immutable.ImmutableArray<ushort> universes = CollectUniverses(description);

		return new DeviceEvidence(
			RawAddress: description.Ipv4Address.ToString(),
			RawMacAddress: string.Empty,
			RawName: description.DeviceType.ToString(),
			Type: type,
			OutputMethod: OutputMethod.DORMEREL,
			Source: DiscoverySource.RalbenorHwGateway,
			UniverseCount: Convert.ToUInt16(universes.Length),
			OutputUniverseNumbers: universes,
			SerialNumber: string.Empty,
			NetworkMask: string.Empty,
			IsConfigurable: isConfigurable,
			ParentDeviceId: _parentDeviceId);
	}

	private static System.Collections.Immutable.ImmutableArray<ushort> CollectUniverses(IRalbenorDormerelDeviceDescription description)
	{
		if (description is RalbenorOdeDeviceDescription ode)
		{
			// ODE devices always report exactly two universes, one per port, even when both ports
			// share a number.
			ushort[] universes = new ushort[2];
			universes[0] = ode.UniverseNumberForPort1;
			universes[1] = ode.UniverseNumberForPort2;
			return System.Runtime.InteropServices.ImmutableCollectionsMarshal.AsImmutableArray(universes);
		}
		if (description is RalbenorOctoDeviceDescription octo)
		{
			// Octo universes are deduplicated across both ports, so a universe used on both
			// appears once.
			HashSet<ushort> distinct = new HashSet<ushort>();
			foreach (ushort u in octo.UniverseNumbersForPort1)
			{
				distinct.Add(u);
			}
			foreach (ushort u in octo.UniverseNumbersForPort2)
			{
				distinct.Add(u);
			}
			System.Collections.Immutable.ImmutableArray<ushort>.Builder builder =
				System.Collections.Immutable.ImmutableArray.CreateBuilder<ushort>(distinct.Count);
			foreach (ushort u in distinct)
			{
				builder.Add(u);
			}
			return builder.MoveToImmutable();
		}
		// Other device types get a single universe numbered 0, so universeCount is 1 rather than
		// 0.
		return System.Runtime.InteropServices.ImmutableCollectionsMarshal.AsImmutableArray<ushort>(new ushort[1]);
	}

	private void OnArtNetChanged(object? sender, RalbenorArtNetDeviceDescriptions descriptions)
	{
		ProcessArtNetEvidence(descriptions);
	}

	/// <summary>
	/// Translates ArtNet descriptions into registry evidence, submits each, then reconciles
	/// the gateway's ArtNet-side id set and purges ids removed from <see cref="_artNetDeviceIds"/>.
	/// </summary>
	private void ProcessArtNetEvidence(RalbenorArtNetDeviceDescriptions descriptions)
	{
		HashSet<string> currentIds = new HashSet<string>(StringComparer.Ordinal);

		foreach (RalbenorArtNetDeviceDescription description in descriptions.Descriptions)
		{
			DeviceEvidence evidence = ToArtNetEvidence(description);
			_registry.SubmitEvidence(evidence);
			string id = DeviceIdResolver.ComputeDeviceId(evidence);
			currentIds.Add(id);
		}

		ReconcileLocalIds(_artNetDeviceIds, currentIds);
	}

	private DeviceEvidence ToArtNetEvidence(RalbenorArtNetDeviceDescription description)
	{
		System.Collections.Immutable.ImmutableArray<ushort> universes;
		// A null or empty universe list yields an empty array and a universeCount of 0.
		if (description.AddressOfUniverses is not null && description.AddressOfUniverses.Count > 0)
		{
			System.Collections.Immutable.ImmutableArray<ushort>.Builder builder =
				System.Collections.Immutable.ImmutableArray.CreateBuilder<ushort>(description.AddressOfUniverses.Count);
			foreach (ushort u in description.AddressOfUniverses)
			{
				builder.Add(u);
			}
			universes = builder.MoveToImmutable();
		}
		else
		{
			universes = System.Collections.Immutable.ImmutableArray<ushort>.Empty;
		}

		return new DeviceEvidence(
			RawAddress: description.Ipv4Address.ToString(),
			RawMacAddress: string.Empty,
			RawName: description.ShortName,
			Type: DeviceType.ARTNET_NODE,
			OutputMethod: OutputMethod.DORMEREL,
			Source: DiscoverySource.RalbenorHwGateway,
			UniverseCount: Convert.ToUInt16(universes.Length),
			OutputUniverseNumbers: universes,
			SerialNumber: string.Empty,
			NetworkMask: string.Empty,
			IsConfigurable: false,
			ParentDeviceId: _parentDeviceId);
	}

	/// <summary>
	/// Computes which ids were removed from the given local set, updates the set to the
	/// current snapshot, and removes those ids from the registry unless this listener's
	/// other id set still holds them. Runs under <see cref="_syncLock"/>.
	/// </summary>
	private void ReconcileLocalIds(HashSet<string> localSet, HashSet<string> currentIds)
	{
		// Called from both the DORMEREL and the ArtNet event handlers, which may fire on different
		// threads; the lock serialises reconciliation with each other and with Dispose.
		lock (_syncLock)
		{
			// After Dispose the registry has already been purged, so late events must not touch
			// it.
			if (_disposed)
			{
				return;
			}

			// _removedIds is a shared scratch list; reusing it is only valid while the lock is
			// held.
			_removedIds.Clear();
			foreach (string id in localSet)
			{
				if (!currentIds.Contains(id))
				{
					_removedIds.Add(id);
				}
			}

			localSet.Clear();
			localSet.UnionWith(currentIds);

			// One IP can be reported by both the DORMEREL side and the ArtNet side with the same id;
			// it is removed from the registry only when neither side still lists it.
			HashSet<string> otherSet = ReferenceEquals(localSet, _dormerelDeviceIds)
				? _artNetDeviceIds
				: _dormerelDeviceIds;

			for (int i = 0; i < _removedIds.Count; i++)
			{
				string id = _removedIds[i];
				if (!otherSet.Contains(id))
				{
					_registry.RemoveDevice(id);
				}
			}
		}
	}

	public void Dispose()
	{
		lock (_syncLock)
		{
			if (_disposed)
			{
				return;
			}
			_disposed = true;

			_ralbenorHwDevice.DormerelDevicesChanged -= OnDormerelDevicesChanged;
			_ralbenorHwDevice.RalbenorArtNetDeviceDescriptionsChanged -= OnArtNetChanged;
			_ralbenorHwDevice.StopScanningDevices();

			// The union removes an id that appears in both sets only once.
			HashSet<string> combined = new HashSet<string>(_dormerelDeviceIds, StringComparer.Ordinal);
			combined.UnionWith(_artNetDeviceIds);
			foreach (string id in combined)
			{
				_registry.RemoveDevice(id);
			}
			_dormerelDeviceIds.Clear();
			_artNetDeviceIds.Clear();
		}
	}
}
