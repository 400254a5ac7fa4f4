/*
 * Builds output configurations for devices in two ways. One path takes an output device that
 * already exists and produces one config per supported output method, keeping only the configs the
 * device checker manages to complete. The other path turns an FTDI USB endpoint into a single
 * config, first wrapping the endpoint in a DMX output device. In both paths the checker's
 * CreateOutputConfigCreator supplies the object that fills in the config, working under the given
 * device lock.
 */
using DORMEREL.Devices;
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using CommunityToolkit.Diagnostics;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Collections;

namespace RALBENOR.Output.OutputDevices
{
    public sealed class OutputConfigsCreator : IOutputConfigsCreator
    {
        /// <summary>
        /// Passing nulls makes the other constructor fall back to a default OutputDeviceChecker and
        /// the shared Serilog logger.
        /// </summary>
        public OutputConfigsCreator() : this(null, null)
        {
        }

        public OutputConfigsCreator(IOutputDeviceChecker outputDeviceChecker, IRalbenorLogger logger)
        {
            OutputDeviceChecker = outputDeviceChecker ?? new OutputDeviceChecker(null, null, null);
            Logger = logger ?? SerilogLogger.Instance;
        }

        public IOutputDeviceChecker OutputDeviceChecker { get; }

        public IRalbenorLogger Logger { get; }

        /// <summary>
        /// Gives the upper universe number stored in each config: ArtNet and sACN give 32767, USB
        /// gives 0, and any other method throws NotSupportedException.
        /// </summary>
        private static ushort GetMaxUniverseNumber(OutputMethod outputMethod)
        {
            switch (outputMethod)
            {
                case OutputMethod.ArtNet:
                case OutputMethod.SACN:
                    return 32767;
                case OutputMethod.Usb:
                    return 0;
                default:
                    throw new NotSupportedException(outputMethod.ToString());
            }
        }

        public async Task<IEnumerable<OutputConfig>> CreateConfigsAsync(IOutputDevice device, IOutputHub outputHub,
                IOutputDeviceLocker deviceLocker, CancellationToken cancellationToken)
        {

            List<OutputConfig> result = new List<OutputConfig>();

            // Builds one config per method, so a device that supports ArtNet and USB yields two
            // configs, with MaxUniverse 32767 and 0.
            foreach (var method in device.GetSupportedMethods())
            {
                // GetMaxUniverseNumber runs inside this initializer, outside the try below, so an
                // unsupported method aborts the whole call instead of being logged and skipped.
                var config = new OutputConfig()
                {
                    Name = device.GetName(),
                    Address = device.PortName,
                    Method = method,
                    Type = device.DeviceType,
                    DeviceName = device.GetName(),
                    MaxUniverse = GetMaxUniverseNumber(method)
                };
                var checker = OutputDeviceChecker.CreateOutputConfigCreator(device, config, outputHub);

                try
                {
                    await checker.CreateConfigAsync(config, deviceLocker, cancellationToken).ConfigureAwait(false);
                    result.Add(config);
                }
                catch (Exception e)
                {
                    // A failing checker is logged and its config is dropped, so the returned list
                    // can be shorter than the method list, or empty.
                    Logger.LogException(e);
                }
            }

            return result;
        }

        public async Task<OutputConfig> CreateConfigAsync(IDeviceEndpointDescription endpoint, IOutputHub outputHub,
                ITimingProvider timingProvider, IOutputDeviceLocker deviceLocker, CancellationToken cancellationToken)
        {
            Guard.IsNotNull(endpoint);
            Guard.IsNotNull(outputHub);

            OutputConfig result = null;

            // Any endpoint other than an FTDI description yields null.
            if (endpoint is Ftd2xxNetDeviceEndpointDescription ftdEndpoint)
            {
                var name = string.Empty;
                var isConfigurable = true;

                // Types not listed here keep an empty name and stay configurable; DMXIS alone is
                // marked as not configurable.
                if (ftdEndpoint.DeviceType == DeviceType.DINPixie)
                {
                    name = $"DIN Pixie";
                }
                else if (ftdEndpoint.DeviceType == DeviceType.DmxUsBpro)
                {
                    name = $"DMX USB PRO";
                }
                else if (ftdEndpoint.DeviceType == DeviceType.DmxUsBProMk2)
                {
                    name = $"DMX USB PRO Mk2";
                }
                else if (ftdEndpoint.DeviceType == DeviceType.DMXIS)
                {
                    name = $"DMXIS";
                    isConfigurable = false;
                }

                result = new OutputConfig()
                {
                    DeviceName = name,
                    Name = name,
                    Type = ftdEndpoint.DeviceType,
                    Address = $"ftdi://{ftdEndpoint.Endpoint}",
                    SerialNumber = ftdEndpoint.Endpoint,
                    IsConfigurable = isConfigurable,
                    Method = OutputMethod.Usb,
                };

                var container = DeviceContainer.Instance;
                // The device is built from the finished config's type and name, so the config must
                // already exist at this point.
                var dmxDevice = new DmxOutputDevice
                    (endpoint, outputHub, container, timingProvider, Logger, result.Type, result.DeviceName);

                var checker = OutputDeviceChecker.CreateOutputConfigCreator(dmxDevice, result, outputHub);
                // Unlike in CreateConfigsAsync, failures here are not caught and reach the caller.
                await checker.CreateConfigAsync(result, deviceLocker, cancellationToken).ConfigureAwait(false);
            }
            return result;
        }

    }
}
