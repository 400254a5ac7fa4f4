using System.Collections.Concurrent;
using CommunityToolkit.Diagnostics;
using DORMEREL.Devices;
using DORMEREL.Devices.Data;
using DORMEREL.Devices.Serialization;
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Midi;
using RALBENOR.Output.Adapters;
using RALBENOR.Output.Network;
using RALBENOR.Output.OutputDevices.ArtNet;
using RALBENOR.Output.OutputDevices.ESP;
using RALBENOR.Output.OutputDevices.Usb.Ralbenor;
using RALBENOR.Output.ProManaged;
using RALBENOR.Output.ProManaged.DinPixie;
using RALBENOR.Output.ProManaged.FirmwareConverters;
using RALBENOR.Output.ProManaged.StandaloneShow;
using Serilog;

namespace RALBENOR.Output.OutputDevices;

public sealed class OutputDeviceClassificator : IOutputDeviceClassificator
{
    public bool IsProManagable(OutputConfig config)
    {
        Guard.IsNotNull(config);

        return config.Type switch
        {
            DeviceType.DMX_USB_PRO => true,
            DeviceType.DMX_USB_PRO_MK2 => true,
            DeviceType.DMX_USB_PRO_MK2_REV_B => true,
            DeviceType.DORMEREL_ODE => true,
            DeviceType.PixelUsbLedDriver => true,
            DeviceType.DORMEREL_OCTO => true,
            DeviceType.RALBENOR_EQLN_HW => true,
            _ => false,
        };
    }

    public bool IsArtNetUnicastDevice(OutputConfig config)
    {
        Guard.IsNotNull(config);

        return config.Method == OutputMethod.ARTNET_UNICAST;
    }

    public bool IsArtNetDevice(OutputConfig config)
    {
        Guard.IsNotNull(config);

        // This relies on the numeric order of OutputMethod. Every method whose value is at or
        // below ARTNET_UNICAST counts as Art-Net.
        return config.Method <= OutputMethod.ARTNET_UNICAST ? true : false;
    }

    public bool IsEspDevice(OutputConfig config)
    {
        Guard.IsNotNull(config);

        return config.Type is DeviceType.DISHOPPER_2DO or DeviceType.DISHOPPER_4DO ? true : false;
    }

    public bool IsRalbenorHwDevice(OutputConfig config)
    {
        Guard.IsNotNull(config);

        return config.Type == DeviceType.RALBENOR_EQLN_HW;
    }

    public bool IsRalbenorOdeDevice(OutputConfig config)
    {
        Guard.IsNotNull(config);

        return config.Type == DeviceType.RALBENOR_EQLN_ODE;
    }

    public bool IsRalbenorOctoDevice(OutputConfig config)
    {
        Guard.IsNotNull(config);

        return config.Type == DeviceType.RALBENOR_EQLN_OCTO;
    }

    public bool IsFootswitchDevice(OutputConfig config)
    {
        Guard.IsNotNull(config);

        // RALBENOR HW can have a connected footswitch, too, so we need to reervice
        // this option for RALBENOR HW, too.
        return config.Type switch
        {
            DeviceType.DORMEREL_ODE => true,
            DeviceType.RALBENOR_EQLN_HW => config.HasFootswitch,
            _ => false,
        };
    }

    public bool IsDmxUsbProMk2(OutputConfig config)
    {
        Guard.IsNotNull(config);

        return config.Type switch
        {
            DeviceType.DMX_USB_PRO_MK2 => true,
            DeviceType.DMX_USB_PRO_MK2_REV_B => true,
            _ => false,
        };
    }

    public bool IsDmxUsbPro(OutputConfig config)
    {
        Guard.IsNotNull(config);

        return config.Type == DeviceType.DMX_USB_PRO ? true : false;
    }

    public bool IsPixieDriver(OutputConfig config)
    {
        Guard.IsNotNull(config);

        return config.Type == DeviceType.PixelUsbLedDriver ? true : false;
    }
    public bool IsDinPixie2(OutputConfig config, byte hwVersion)
    {
        Guard.IsNotNull(config);

        // True only for a PixelUsbLedDriver whose hardware version equals 0x1A. The version has to
        // be supplied by the caller.
        return (config.Type == DeviceType.PixelUsbLedDriver && hwVersion == 0x1A) ? true : false;
    }
    

    public bool SupportsDmxInput(OutputConfig config)
    {
        Guard.IsNotNull(config);

        return config.Type switch
        {
            DeviceType.DMX_USB_PRO => true,
            DeviceType.DMX_USB_PRO_MK2 => true,
            DeviceType.DMX_USB_PRO_MK2_REV_B => true,
            DeviceType.DORMEREL_ODE => true,
            _ => false,
        };
    }

    public bool IsDmxis(OutputConfig config)
    {
        Guard.IsNotNull(config);

        return config.Type == DeviceType.DORMEREL_ODE ? true : false;
    }

    public bool IsUsbDevice(OutputConfig config)
    {
        Guard.IsNotNull(config);

        // PixelUsbLedDriver is not listed here, so it is not treated as a USB device by this
        // method.
        return config.Type switch
        {
            DeviceType.RALBENOR_EQLN_HW => true,
            DeviceType.DMX_USB_PRO => true,
            DeviceType.DMX_USB_PRO_MK2 => true,
            DeviceType.DMX_USB_PRO_MK2_REV_B => true,
            DeviceType.DORMEREL_ODE => true,
            DeviceType.DORMEREL_OCTO => true,
            _ => false,
        };
    }

    public bool IsFtdiDevice(OutputConfig config)
    {
        Guard.IsNotNull(config);

        var isFtdiDevice = false;

        // First char will identify wized deviecs and PixelUsbLedDriver...
        if (config.Address.StartsWith('L'))
        {
            isFtdiDevice = true;
        }

        return isFtdiDevice;
    }

    public bool IsMidiDevice(OutputConfig config)
    {
        Guard.IsNotNull(config);

        return config.Type == DeviceType.RALBENOR_EQLN_HW && config.HasMidi ? true : false;
    }

    public bool IsProxiedDevice(OutputConfig config)
    {
        Guard.IsNotNull(config);

        // The decision is delegated entirely to OutputConnection, based on config.Type.
        return OutputConnection.IsBehindRalbenorHw(config.Type);
    }

    public string CreateConfigUriForArtNetUnicastDevice(OutputConfig config)
    {
        // This guard also covers the null check, because IsArtNetUnicastDevice guards config.
        if (!IsArtNetUnicastDevice(config))
        {
            throw new ArgumentOutOfRangeException("IOutputDeviceClassificator.IsArtNetUnicastDevice: Invalid config.Method");
        }

        return "artnet://" + config.Address;
    }

    public IProManagedDevice CreateProManagedDevice(IOutputHub outputHub, OutputConfig config)
    {
        Guard.IsNotNull(outputHub);
        Guard.IsNotNull(config);

        // Types outside IsProManagable are rejected before any driver is created or cached.
        if (!IsProManagable(config))
        {
            throw new ArgumentException($"The device type '{config.DeviceName}' cannot be pro-managed.", nameof(config));
        }

        // The order of checks matters. The MK2 types, the PixieDriver and RALBENOR HW each get their
        // own type, and every other pro-managable type falls through to DmxUsbDevice.
        if (IsDmxUsbProMk2(config))
        {
            return new DmxUsbProMk2Device(this, config, outputHub);
        }
        else if (IsPixieDriver(config))
        {
            // Dinpixie does NOT allow concurrent access, we need to share.
            lock (_pixieCache)
            {
                if (!_pixieCache.TryGetValue(config.Address, out var pixieDriver))
                {
                    var outputFabric = OutputFabric.Instance;
                    pixieDriver = new PixieDriver(this, config, outputHub, outputFabric);
                    // Under the lock no other driver can be cached meanwhile, so every caller for
                    // one address shares this instance.
                    _pixieCache.Add(config.Address, pixieDriver);
                }

                // The PixieDriver is cached per config.Address for the lifetime of the process, and
                // ClearDeviceCache does not remove it.
                return pixieDriver;
            }
        }
        else if (IsRalbenorHwDevice(config))
        {
            return GetRalbenorHwDevice(config, outputHub);
        }

        return new DmxUsbDevice(this, config, outputHub);
    }

    public void ClearDeviceCache()
    {
        // Only the RALBENOR HW cache is cleared. Cached PixieDrivers stay in place.
        _ralbenorHwCache.Clear();
    }

    public IRalbenorHwDevice GetRalbenorHwDevice(OutputConfig config, IOutputHub outputHub)
    {
        Guard.IsNotNull(config);
        Guard.IsNotNull(outputHub);

        // Only RALBENOR_EQLN_HW is accepted. Other types would otherwise pollute the address-keyed
        // cache.
        if (!IsRalbenorHwDevice(config))
        {
            throw new ArgumentException($"The device type '{config.DeviceName}' is not behind RALBENOR HW.", nameof(config));
        }

        var key = config.Address;
        // RALBENOR HW devices are cached per config.Address. If another caller adds the same key first,
        // the update delegate keeps the device that is already cached.
        if (!_ralbenorHwCache.TryGetValue(key, out var ralbenorHwDevice))
        {
            // Get new device, add (or update, 'race condition), and return.
            ralbenorHwDevice = _ralbenorHwCache.AddOrUpdate(key, (id) =>
            {
                ralbenorHwDevice = new RalbenorHwDevice(this, config, outputHub, OutputFabric.Instance, DORMEREL.Devices.DeviceFabric.Instance);
                return ralbenorHwDevice;
            }, (cacheName, device) =>
            {
                return device;
            });
        }

        Guard.IsNotNull(ralbenorHwDevice);
        return ralbenorHwDevice;
    }

    public IFirmwareConverter GetFirmwareConverter(OutputConfig config, ITimingProvider? timingProvider)
    {
        Guard.IsNotNull(config);

        // Without a device to query, the hardware version is always passed as 0.
        return GetFirmwareConverter(config.Type, 0, timingProvider);
    }

    /// <summary>
    /// Creates an instance of an <see cref="IFirmwareConverter"/> for the connected <see cref="IProManagedDevice"/>.
    /// </summary>
    /// <param name="device">The <see cref="IProManagedDevice"/>.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/>.</param>
    /// <returns>The <see cref="IFirmwareConverter"/>.</returns>
    public async Task<IFirmwareConverter> GetFirmwareConverterAsync(IProManagedDevice device, ITimingProvider? timingProvider, CancellationToken cancellationToken)
    {
        Guard.IsNotNull(device, nameof(device));

        // Detection talks to the device, so it can take up to four firmware reads plus one
        // hardware read.
        var deviceType = await GetDeviceTypeAsync(device, cancellationToken).ConfigureAwait(false);

        // The hardware version is only queried for the PixieDriver, because only that converter
        // takes it. For every other type it stays 0.
        byte hwVersion = 0;
        if (deviceType == DeviceType.PixelUsbLedDriver)
        {
            hwVersion = await device.QueryHardwareVersionAsync(cancellationToken).ConfigureAwait(false);
        }

        return GetFirmwareConverter(deviceType, hwVersion, timingProvider);
    }

    private static readonly IDictionary<string, PixieDriver> _pixieCache = new Dictionary<string, PixieDriver>();

    private static readonly ConcurrentDictionary<string, IRalbenorHwDevice> _ralbenorHwCache = new();

    private static readonly string _show = "Touch the letter keys on Show Controller to trigger live actions.";

    private static readonly string _menu = "To select a specific show, press and hold the keyboard 'Windows' key and then press a letter.";

    /// <summary>
    /// Any type not listed here, including ODE and OCTO, gets a DmxUsbPlusFirmwareConverter. The
    /// MK2 converters receive _show and the DinPixie and RALBENOR HW converters receive _menu.
    /// </summary>
    public IFirmwareConverter GetFirmwareConverter(DeviceType deviceType, int hwVersion, ITimingProvider? timingProvider)
    {
        Log.Debug("OutputDeviceClassificator.GetFirmwareConverter DeviceType: {DeviceType} HwVersion: {HwVersion}", deviceType, hwVersion);

        var converter = deviceType switch
        {
            DeviceType.DMX_USB_PRO => (IFirmwareConverter)new DmxProFirmwareConverter(),
            DeviceType.DMX_USB_PRO_MK2 => new DmxProMk2FirmwareConverter(_show),
            DeviceType.DMX_USB_PRO_MK2_REV_B => new DmxProMk2RevBFirmwareConverter(_show),
            DeviceType.PixelUsbLedDriver => new DinPixieFirmwareConverter(_menu, hwVersion),
            DeviceType.RALBENOR_EQLN_HW => new RalbenorHwFirmwareConverter(_menu, timingProvider),
            _ => new DmxUsbPlusFirmwareConverter(),
        };

        Log.Debug("OutputDeviceClassificator.GetFirmwareConverter Converter: {Converter}", converter);
        return converter;
    }

    /// <summary>
    /// Gets the <see cref="DeviceType"/> for the connected <see cref="IProManagedDevice"/>.
    /// </summary>
    /// <param name="device">The <see cref="IProManagedDevice"/>.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/>.</param>
    /// <returns>The <see cref="DeviceType"/>.</returns>
    public async Task<DeviceType> GetDeviceTypeAsync(IProManagedDevice device, CancellationToken cancellationToken)
    {
        Guard.IsNotNull(device, nameof(device));

        // NOTE: We need to be careful for devices that support firmware other than DMX firmware.
        // First, some cannot respond with a firmware descriptor.
        FirmwareDescription? fwv = null;
        // Up to four attempts are made to read the firmware descriptor. Every exception is
        // swallowed, and a null result is turned into an exception so it counts as a failed
        // attempt. After four failures fwv stays null, and detection falls through to the hardware
        // version query.
        for (int i = 0; i < 4; i++)
        {
            try
            {
                fwv = await device.GetFirmwareVersionAsync(cancellationToken).ConfigureAwait(false);
                if (fwv != null)
                {
                    break;
                }
                else
                {
                    // Explicitely, and intentionally trigger the catch below - so we try again.
                    throw new InvalidOperationException();
                }
            }
            catch
            {
            }
        }

        // The PixieDriver is recognised only from the firmware descriptor's MSB, before any
        // hardware version query is made. When no descriptor could be read, this check is skipped
        // entirely.
        if (fwv != null)
        {
            // For PixieDriver, we only check the firmware descriptor.
            // Backward compability wrt. PixieDriver is just not that high, PixieDriver had just 1 major revision, so I can live with it.
            if (fwv.FirmwareMSB == 0xEC)
            {
                // It's a PixieDriver...
                return DeviceType.PixelUsbLedDriver;
            }
        }

        // Else, for all other DMX devices, we have a chance to query the hardware version.
        byte hardwareVersion;
        // If the hardware version query fails, the version becomes 0x00, which the switch below
        // maps to DMX_USB_PRO. Any value the switch does not list also ends up as DMX_USB_PRO.
        try
        {
            hardwareVersion = await device.QueryHardwareVersionAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception)
        {
            hardwareVersion = 0x00;
        }

        // MK2 is hw 4, MK2 rev. B is hw 5
        // ODE is 72, 73, 74, 75, 76
        // PixieDriver is 0x54 (e.g. mk4)
        var deviceType = hardwareVersion switch
        {
            0x00 => DeviceType.DMX_USB_PRO,
            // NOTE: Actually an MK2 with hardware version 1; is backward compatible.
            0x01 => DeviceType.DMX_USB_PRO_MK2,

            // DORMEREL gets us started with hardware versions 
            72 or 73 or 74 or 75 or 76 => DeviceType.DORMEREL_ODE,
            0x04 => DeviceType.DMX_USB_PRO_MK2,
            0x05 => DeviceType.DMX_USB_PRO_MK2_REV_B,

            // dBlaster
            // NOTE: As of FW 2.0.3131.2, dBlaster will respond 0x54 to hardware version request.
            // NOTE: As advised by dBlaster folk, backwited compatibility should not be an issue.
            // - and I found no reason to use a firmware version check here - even though quite practical.
            0x0A => DeviceType.INVALID,
            0x0B => DeviceType.RALBENOR_EQLN_HW,
            0x0C => DeviceType.RALBENOR_EQLN_DUO,
            0x54 => DeviceType.PixelUsbLedDriver,
            0x5A => DeviceType.DORMEREL_OCTO,
            _ => DeviceType.DMX_USB_PRO
        };

        // This can return DeviceType.INVALID for one hardware version, so callers must handle a
        // type that is neither pro-managed nor supported.
        return deviceType;
    }

    /// <summary>
    /// Gets the serial number for the connected <see cref="IProManagedDevice"/>.
    /// </summary>
    /// <param name="device">The <see cref="IProManagedDevice"/>.</param>
    /// <param name="deviceLocker">The <see cref="IOutputDeviceLocker"/>.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/>.</param>
    /// <returns>The serial number.</returns>
    public async Task<string> GetSerialNumberStringAsync(IProManagedDevice device, IOutputDeviceLocker deviceLocker, CancellationToken cancellationToken)
    {
        var response = await device.GetSerialNumberAsync(deviceLocker, cancellationToken).ConfigureAwait(false);
        byte[] responseBytes = DataSerializer.Instance.ToBytes(response);

        // The DORMEREL API calls these out of sequenc - and we just need to match DORMEREL's "indexing"...
        Array.Reverse(responseBytes);

        // The serialized bytes are reversed before hex formatting, so {0x01, 0x02, 0x03, 0x04}
        // becomes "04030201". The dashes that BitConverter inserts are removed.
        var serialNumber = BitConverter.ToString(responseBytes).Replace("-", string.Empty);

        return serialNumber;
    }

    public IEnumerable<OutputConfig> GetArtNetConfigs(IEnumerable<OutputConfig>? configs, IOutputDeviceChecker outputDeviceChecker)
    {
        IEnumerable<OutputConfig> artNetConfigs = Enumerable.Empty<OutputConfig>();

        // A null configs yields an empty sequence, and the checker is only required when configs
        // is not null.
        if (configs != null)
        {
            Guard.IsNotNull(outputDeviceChecker);
            artNetConfigs = configs.Where(outputDeviceChecker.IsArtNetConfig);
        }

        return artNetConfigs;
    }

    public IEnumerable<ArtNetSubnet> GetArtNetSubnets(IEnumerable<OutputConfig>? configs, IOutputDeviceChecker outputDeviceChecker)
    {
        if (configs == null)
        {
            return Enumerable.Empty<ArtNetSubnet>();
        }

        Guard.IsNotNull(outputDeviceChecker);

        // Configs the checker places in the same subnet end up in the same ArtNetSubnet, each
        // compared with the first config of a group. (The subnet comparer, SameArtNetSubnetComparer,
        // rests on hidden values and stays out of the build.)
        var groups = new List<List<OutputConfig>>();
        foreach (var config in GetArtNetConfigs(configs, outputDeviceChecker))
        {
            var group = groups.FirstOrDefault(g => outputDeviceChecker.IsFromTheSameSubnet(g[0], config));
            if (group is null) groups.Add([config]); else group.Add(config);
        }
        var subnets = groups.Select(group => new ArtNetSubnet() { OutputConfigs = group });

        return subnets;
    }

    public IDormerelDmxDeviceInterop CreateDormerelDmxDeviceInterop(IDeviceEndpointDescription deviceEndpointDescription)
    {
        IOutputDeviceInterop outputDeviceBinding = CreateDeviceInterop(deviceEndpointDescription);
        IOutputFabric outputFabric = OutputFabric.Instance;

        return new DormerelDmxDeviceInterop(this, outputDeviceBinding, outputFabric);
    }

    public IOutputDeviceInterop CreateDeviceInterop(IDeviceEndpointDescription endpoint)
    {
        return new OutputDeviceInterop(OutputFabric.Instance.OutputHub, endpoint);
    }

    public IStandaloneShowDevice CreateStandaloneShowDevice(OutputConfig config)
    {
        Guard.IsNotNull(config, nameof(config));

        var outputHub = OutputFabric.Instance.OutputHub;
        var timingProvider = OutputFabric.Instance.TimingProvider;

        IEshowSerializer fileSerializer;

        // The serializer choice and the label block below must cover the same types. Unsupported
        // types throw here, before an endpoint description is created.
        if (IsPixieDriver(config))
        {
            // The $ON5 codec of DinPixieEshowSerializer (DinPixieShowCodec) is not in the tree; the
            // PSA1 serializers of the tree write and read the DinPixie show.
            fileSerializer = new EshowSerializer(PixieDriver.StandaloneShowFileFormatVersion, PixieDriver.StandaloneShowFileExtension, new PixieDriverFrameSerializer(), new HeaderSerializer(PixieDriver.StandaloneShowFileFormatVersion, 0, new DinPixieHeaderControlByteSerializer()));
        }
        else if (IsDmxUsbProMk2(config))
        {
            // The MK2 signature is used both for the file and for the header serializer, with a
            // header offset of 0.
            fileSerializer = new EshowSerializer(HeaderSerializer.DmxUsbProMk2HeaderFormatVersionString, "RALBENOR", new DmxUsbProMk2FrameSerializer(), new HeaderSerializer(HeaderSerializer.DmxUsbProMk2HeaderFormatVersionString, 0, new DmxUsbProMk2HeaderControlByteSerializer()));
        }
        else
        {
            throw new System.NotSupportedException(config.Type.ToString());
        }

        var deviceEndpointDescription = outputHub.CreateDeviceEndpointDescription(config);

        var standaloneShowDevice = new DormerelStandaloneShowDevice(CreateDormerelDmxDeviceInterop(deviceEndpointDescription), deviceEndpointDescription, timingProvider, outputHub, fileSerializer);

        // The label values are device-specific protocol labels. Changing them would alter the
        // messages sent to the hardware.
        if (IsPixieDriver(config))
        {
            standaloneShowDevice.ShowStartLabel = 0x27;
            standaloneShowDevice.ShowStopLabel = 0x27;
            standaloneShowDevice.ShowEraseLabel = 0x27;
            standaloneShowDevice.ShowQueryLabel = 0x22;
            standaloneShowDevice.ShowReadLabel = 0x0E;
            standaloneShowDevice.ShowWriteLabel = 0x27;
            // Both device kinds use the same slots-per-frame value.
            standaloneShowDevice.ShowSlotsPerFrame = 0xA1;
        }
        else if (IsDmxUsbProMk2(config))
        {
            standaloneShowDevice.ShowStartLabel = 0xE8;
            standaloneShowDevice.ShowStopLabel = 0xE8;
            standaloneShowDevice.ShowEraseLabel = 0xE8;
            standaloneShowDevice.ShowQueryLabel = 0xE9;
            standaloneShowDevice.ShowReadLabel = 0xEA;
            standaloneShowDevice.ShowWriteLabel = 0xE8;
            standaloneShowDevice.ShowSlotsPerFrame = 0xA1;
        }
        else
        {
            throw new System.NotSupportedException(config.Type.ToString());
        }

        return standaloneShowDevice;
    }

    /// <summary>
    /// The DeviceConfigState overloads do not guard against a null config.
    /// </summary>
    public bool IsRalbenorOctoDevice(DeviceConfigState config)
    {
        return config.Type == DeviceType.RALBENOR_EQLN_OCTO ? true : false;
    }

    public bool IsRalbenorOdeDevice(DeviceConfigState config)
    {
        return config.Type == DeviceType.RALBENOR_EQLN_ODE ? true : false;
    }

    public bool IsDmxUsbPro(DeviceConfigState config)
    {
        return config.Type == DeviceType.DMX_USB_PRO;
    }

    public bool IsDmxUsbProMk2(DeviceConfigState config)
    {
        return config.Type switch
        {
            DeviceType.DMX_USB_PRO_MK2 => true,
            DeviceType.DMX_USB_PRO_MK2_REV_B => true,
            _ => false,
        };
    }

    public bool IsPixieDriver(DeviceConfigState config)
    {
        return config.Type == DeviceType.PixelUsbLedDriver;
    }

    public bool IsDinPixie2(DeviceConfigState config, byte hwVersion)
    {
        return (config.Type == DeviceType.PixelUsbLedDriver && hwVersion == 0x1A) ? true : false;
    }

    public bool IsRalbenorHwDevice(DeviceConfigState config)
    {
        return config.Type == DeviceType.RALBENOR_EQLN_HW;
    }

    /// <summary>
    /// This must stay the same set as the OutputConfig overload of IsProManagable.
    /// </summary>
    public bool IsProManagable(DeviceConfigState config)
    {
        return config.Type switch
        {
            DeviceType.DMX_USB_PRO => true,
            DeviceType.DMX_USB_PRO_MK2 => true,
            DeviceType.DMX_USB_PRO_MK2_REV_B => true,
            DeviceType.DORMEREL_ODE => true,
            DeviceType.DORMEREL_OCTO => true,
            DeviceType.PixelUsbLedDriver => true,
            DeviceType.RALBENOR_EQLN_HW => true,
            _ => false,
        };
    }

    public bool IsEspDevice(DeviceConfigState config)
    {
        return config.Type is DeviceType.DISHOPPER_2DO or DeviceType.DISHOPPER_4DO ? true : false;
    }

    public bool IsArtNetUnicastDevice(DeviceConfigState config)
    {
        return config.Method == OutputMethod.ARTNET_UNICAST;
    }

    public IEspDevice GetEspDevice(OutputConfig device, IRalbenorLogger logger)
    {
        // The address must parse as IPv4, and the endpoint always uses UDP port 235.
        return new EspDevice(new UdpEndpointDescription(new System.Net.IPEndPoint(new System.Net.IPAddress(DeviceUtils.ConvertIPv4ToBytes(device.Address)), 235)), OutputFabric.Instance, DORMEREL.Devices.DeviceFabric.Instance, logger);
    }
}
