/*
 * Reads and writes the interface's own parameters through labelled requests, keeps the last reply
 * and sets the footswitch and MIDI flags of the config from its TRS mode. It also turns remote
 * nodes listed by the interface, found by IPv4 address, into output configurations, and builds DMX
 * frames sent to a node's IP and Art-Net universe through the same interop. SetParametersAsync
 * takes one lock from the output hub and holds it for both the write and the read-back. Node
 * lookups search DormerelDevices, which is empty until a node-list message arrives.
 */
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Output.ProManaged;
using DORMEREL.Devices.Data;
using DORMEREL.Devices.Ralbenor;
using System.Collections.Immutable;
using System.Net;

namespace RALBENOR.Output.OutputDevices.Usb.Ralbenor;

public sealed partial class RalbenorHwDevice
{
    public const byte DmxRepeatRateMin = 0;

    public const byte DmxRepeatRateMax = 44;

    public RalbenorHwSetParameters DefaultParameters { get; }

    public RalbenorHwGetParameters? CurrentParameters { get; private set; }

    public TimeSpan DeviceRequestInterval
        => TimeSpan.FromSeconds(3);

	public async Task<RalbenorHwGetParameters> GetParametersAsync(
		IOutputDeviceLocker locker,
		CancellationToken cancellationToken)
	{
		// Sends request 3 and awaits the typed reply; locker is null when called through the
		// overload below.
		var result = await DeviceInterop.SendRequestAsync<RalbenorHwGetParameters>(LabelOffset, 3, locker, cancellationToken)
			.ConfigureAwait(false);

		// Every successful read replaces the cached parameters and then refreshes the config flags
		// from them.
		CurrentParameters = result;
		SetPortConfigTypes(result.Parameters);

		return result;
	}

	public Task<RalbenorHwGetParameters> GetParametersAsync(
        CancellationToken cancellationToken)
        => GetParametersAsync(locker: null, cancellationToken);

    private void SetPortConfigTypes(RalbenorHwSetParameters parameters)
    {
        // At most one flag ends up true; any other TRS mode clears both.
        Config.HasFootswitch = parameters.TrsMode == TrsModes.Midiswitch;
        Config.HasMidi = parameters.TrsMode == TrsModes.DinMidi;
    }

	public async Task<RalbenorHwGetParameters> SetParametersAsync(
        RalbenorHwSetParameters parameters,
        CancellationToken cancellationToken)
    {
        Logger.LogDebug($"Устанавливаю настройки для устройства: {parameters}");

        // The lock is released when the method returns, after the read-back.
        using var locker = await OutputHub.LockAsync(EndpointDescription, cancellationToken)
            .ConfigureAwait(false);

        // The write uses label 15, and the returned parameters come from the read that follows,
        // which also updates CurrentParameters and the config flags.
        await DeviceInterop.SendDataAsync(15, parameters, locker, cancellationToken)
            .ConfigureAwait(false);

        // Passes on the lock already held, so the read-back runs under the same lock.
        return await GetParametersAsync(locker, cancellationToken)
			.ConfigureAwait(false);
	}

	/// <summary>
	/// object.Equals also copes with null addresses; returns null if nothing matches or no node
	/// list has arrived yet.
	/// </summary>
	public RalbenorOdeDeviceDescription? GetParametersForDormerelDevice(RalbenorOdeDeviceDescription odeDeviceDescription)
        => DormerelDevices
            .OfType<RalbenorOdeDeviceDescription>()
            .FirstOrDefault(d => object.Equals(d.Ipv4Address, odeDeviceDescription.Ipv4Address));

    public T? GetParametersForDormerelDevice<T>(OutputConfig outputConfig) where T : IRalbenorDormerelDeviceDescription
    {
        var targetDeviceAddress = GetTargetDeviceAddress(outputConfig);
		// IPAddress.Parse throws FormatException when the text left after cutting the port is not
		// an IP address.
		var ipAddress = IPAddress.Parse(targetDeviceAddress);

        Logger.LogDebug($"Ищу {ipAddress}");

        // Copies the list into an array once, so the logging and the search below see the same set
        // of nodes.
        var odes = DormerelDevices.ToArray();
        foreach (var dormerelDevice in odes)
        {
			Logger.LogDebug($"Статус: {dormerelDevice.Ipv4Address}");
		}

        // Returns default when no node of type T has this address.
        var result = odes.OfType<T>()
            .FirstOrDefault(d => d.Ipv4Address.Equals(ipAddress));
        Logger.LogDebug($"Я нашел: {result?.Ipv4Address}");

        return result;
	}

	public async override Task<FirmwareDescription> GetFirmwareVersionAsync(
        CancellationToken cancellationToken)
    {
        // Does a full parameter read, so asking for the firmware also refreshes CurrentParameters
        // and the config flags.
        var result = await GetParametersAsync(cancellationToken)
            .ConfigureAwait(false);

        return new FirmwareDescription(
            firmwareVersionType: result.Firmware,
            betaNumber: result.BetaVersion);
    }

    #region Manage Other Devices (Dormerel Artnet, USB-only)


    public async Task SetDormerelDeviceParametersAsync(
        IRalbenorDormerelDeviceDescription dormerelDeviceDescription,
        CancellationToken cancellationToken)
    {
        var bytes = dormerelDeviceDescription.ToBytes();
        // Sends with label 56 and without taking a hub lock.
        await DeviceInterop.SendDataAsync(56, bytes, cancellationToken)
            .ConfigureAwait(false);
    }

    public string GetTargetDeviceAddress(OutputConfig config)
    {
		var targetDeviceAddress = config.Address;
		var index = targetDeviceAddress.IndexOf(':');
		if (index != -1) targetDeviceAddress = targetDeviceAddress[..index];

		return targetDeviceAddress;
	}

    public string GetProxyAddress()
        => $"{Config.DeviceName}::{Config.Address}";


	public OutputConfig GetOutputConfigForRemoteDevice(IRalbenorDormerelDeviceDescription ralbenorDormerelDeviceDescription)
	{
		var address = $"{ralbenorDormerelDeviceDescription.Ipv4Address}::{GetProxyAddress()}:";

		// Only ODE and OCTO are accepted; any other type throws before a config is built.
		var deviceType = ralbenorDormerelDeviceDescription.DeviceType switch
		{
			RalbenorDormerelDeviceTypes.ODE => DeviceType.Ode,
			RalbenorDormerelDeviceTypes.OCTO => DeviceType.Octo,
			_ => throw new ArgumentException($"Я не поддерживаю Dormerel-устройства этого типа: {ralbenorDormerelDeviceDescription.DeviceType}!")
		};

		var isConfigurable = ralbenorDormerelDeviceDescription.DeviceType switch
		{
			RalbenorDormerelDeviceTypes.ODE => true,
			RalbenorDormerelDeviceTypes.OCTO => false,
			_ => false
		};

		// ODE gets two universe slots and any other type gets one; the OCTO branch below replaces
		// this array.
		var universeLength = (ushort)(ralbenorDormerelDeviceDescription.DeviceType == RalbenorDormerelDeviceTypes.ODE ? 2 : 1);
		var ports = new ushort[universeLength];

		// If the type is ODE but the object is not an ODE description, both slots stay 0.
		if (ralbenorDormerelDeviceDescription.DeviceType == RalbenorDormerelDeviceTypes.ODE
			&& ralbenorDormerelDeviceDescription is RalbenorOdeDeviceDescription odeDeviceDescription)
		{
			ports[0] = odeDeviceDescription.UniverseNumberForPort1;
			ports[1] = odeDeviceDescription.UniverseNumberForPort2;
		}
		else if (ralbenorDormerelDeviceDescription is RalbenorOctoDeviceDescription octoDeviceDescription)
		{
			// Union drops duplicates, e.g. {1,2} and {2,3} give {1,2,3}, so UniverseCount becomes
			// 3.
			ports = octoDeviceDescription.UniverseNumbersForPort1.
						Union(octoDeviceDescription.UniverseNumbersForPort2)
						.ToArray();
		}

		var result = new OutputConfig
		{
			Address = address,
			Name = ralbenorDormerelDeviceDescription.DeviceType.ToString(),
			DeviceName = ralbenorDormerelDeviceDescription.DeviceType.ToString(),
			Type = deviceType,
			IsConfigurable = isConfigurable,
			UniverseCount = Convert.ToUInt16(ports.Length),
			Method = OutputMethod.DMX,
			OutputUniverseNumbers = ports.ToList()
		};

		Logger.LogDebug($"Устройство {ralbenorDormerelDeviceDescription.Ipv4Address} предоставило параметры: {result}");

		return result;
	}


    public ValueTask SendDmxUniverseDeviceUpdateAsync(
        byte[] universe,
        IPAddress ipAddress,
        ushort artNetUniverseNumber,
        CancellationToken cancellationToken)
    {
        Logger.LogDebug($"Я отправляю кадр длиной {universe.Length} IP-адресату {ipAddress}, номер вселенной {artNetUniverseNumber}");

        var bytes = GetDmxUniverseDeviceUpdateData(universe, ipAddress, artNetUniverseNumber);

        // Frames go out with label 13.
        return DeviceInterop.SendDataAsync(13, bytes, cancellationToken);
    }

    /// <summary>
    /// [dmxUniverse:Byte[], dormerelDeviceIpAddress: IPAddress, artNetUniverseNumber:UINT16]
    /// </summary>
    public byte[] GetDmxUniverseDeviceUpdateData(
        byte[] universe,
        IPAddress ipAddress,
        ushort artNetUniverseNumber)
    {
        var ipAddressBytes = _ipAddressSerializer.Serialize(ipAddress);
        var universeNumberBytes = _uint16Serializer.Serialize(artNetUniverseNumber);
        // Layout: the universe bytes, then the serialized IP, then the serialized universe number;
        // the serializers decide their length and byte order.
        return [.. universe, .. ipAddressBytes, .. universeNumberBytes];
    }

    #endregion
}
