/*
 * Discovers DMX output devices attached over USB and keeps one OutputConfig per device and output
 * method in the observable Devices collection. A scan clears Devices and probes each serial port
 * whose name contains "tty.usb" or "COM". Each port is opened through the shared DeviceContainer
 * and wrapped by each device creator in turn, and the scan waits for the device's check callback.
 * For a valid device, the configs creator builds its configs. FTDI devices are enumerated
 * separately and turned into configs directly. Ports that yielded no device are collected in
 * _serials and closed when the scan ends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using RALBENOR.Output.FtdiInterop;
using RALBENOR.Output.OutputDevices;
using RALBENOR.Utils;
using DORMEREL.Devices;
using DORMEREL.Devices.MessageFilters;
using Serilog;
using Log = Serilog.Log;

namespace RALBENOR.Output
{
    public class UsbMonitor
    {
        /// <summary>
        /// Ports opened during a scan on which no device was added. Port checks run concurrently,
        /// so access is guarded by locking the list itself, and CloseEmptyOpenedPorts empties it.
        /// </summary>
        private readonly List<Serial> _serials;
        /// <summary>
        /// Guards only the check-and-set of OnScanning, so that two StartScan calls cannot both
        /// begin a scan.
        /// </summary>
        private readonly object _onScanningLock = new();
        /// <summary>
        /// A serial port is probed only if its name contains this fragment or the Windows one
        /// below; this fragment also builds the lsof argument.
        /// </summary>
        private readonly string _macDelimiter = "tty.usb";
        private readonly string _windowsDelimiter = "COM";
        /// <summary>
        /// Pause taken before each device check on a port, so each creator adds 500 ms to that
        /// port's probe time.
        /// </summary>
        private readonly TimeSpan _flushBuffersDelay = TimeSpan.FromMilliseconds(500);

        public UsbMonitor(ITimingProvider timingProvider, IRalbenorLogger logger,
            IFilesystemProvider filesystemProvider, IOutputConfigsCreator configCreator,
            IOutputHub outputHub)
        {
            TimingProvider = timingProvider ?? throw new ArgumentNullException(nameof(timingProvider));
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
            FilesystemProvider = filesystemProvider ?? throw new ArgumentNullException(nameof(filesystemProvider));
            // A null configs creator is replaced by a default one, while every other dependency
            // throws ArgumentNullException.
            ConfigCreator = configCreator ?? new OutputConfigsCreator(null, null);
            OutputHub = outputHub ?? throw new ArgumentNullException(nameof(outputHub));
            // Factories tried in order on each open port; the first whose device passes the check
            // wins. Only the generic serial Dormerel device is registered.
            DeviceCreators = new DeviceCreator[]
            {
                port => new SerialGenericDmxDevice(port)
            };
            Devices = new ObservableCollection<OutputConfig>();
            _serials = new List<Serial>();
        }

        public bool OnScanning { get; private set; }
        /// <summary>
        /// Total wait for a device's check callback. CheckDeviceAsync polls in 10 ms steps, so 3 s
        /// allows up to 300 polls.
        /// </summary>
        private TimeSpan ScanTimeout { get; } = TimeSpan.FromSeconds(3);
        private ITimingProvider TimingProvider { get; }
        private IRalbenorLogger Logger { get; }
        private IFilesystemProvider FilesystemProvider { get; }
        private IOutputConfigsCreator ConfigCreator { get; }
        public IOutputDeviceLogger OutputDeviceLogger { get; set; }
        private IEnumerable<DeviceCreator> DeviceCreators { get; }
        public ObservableCollection<OutputConfig> Devices { get; }
        private IOutputHub OutputHub { get; }

        /// <summary>
        /// The first OnScanning test skips the lock when a scan is already running, and the second
        /// test inside the lock settles a race between two callers. Errors are logged, not
        /// rethrown, and the finally block closes unrecognised ports and clears OnScanning.
        /// </summary>
        public async void StartScan()
        {
            if (OnScanning)
            {
                return;
            }

            lock (_onScanningLock)
            {
                if (OnScanning)
                {
                    return;
                }

                OnScanning = true;
            }

            try
            {
                // Clearing matters beyond the result: AddSerialDevices skips ports whose name is
                // already a device Address, so stale entries would hide ports from probing.
                Devices.Clear();
                if (TimingProvider.IsWindowsPlatform())
                {
                    await AddSerialDevices().ConfigureAwait(false);
                    await AddFtdiDevicesAsync(CancellationToken.None).ConfigureAwait(false);
                }
                else
                {
                    // Any non-Windows platform takes this path.
                    await FixDmxisOutputDelayOnMacOs().ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "UsbMonitor StartScan error");
            }
            finally
            {
                // check and close serial ports because
                // an addition serial number frame makes delay on DMXIS output
                CloseEmptyOpenedPorts();
                OnScanning = false;
            }
        }

        /// <summary>
        /// Runs the serial scan twice around the FTDI scan. The first pass drops DMXIS configs,
        /// then unrecognised ports are closed before FTDI enumeration. The second pass probes only
        /// ports whose names are not yet an Address in Devices, which includes a port whose DMXIS
        /// config was dropped.
        /// </summary>
        private async Task FixDmxisOutputDelayOnMacOs()
        {
            await AddSerialDevices(new[] { DeviceType.DMXIS }).ConfigureAwait(false);
            CloseEmptyOpenedPorts();
            await AddFtdiDevicesAsync(CancellationToken.None).ConfigureAwait(false);
            await AddSerialDevices().ConfigureAwait(false);
        }

        private Task AddSerialDevices()
        {
            return AddSerialDevices(Enumerable.Empty<DeviceType>());
        }

        private async Task AddSerialDevices(IEnumerable<DeviceType> ignoredDevices)
        {
            try
            {
                // Keeps ports not yet represented by a device Address and containing one of the
                // two fragments. PortComparer then collapses names that differ only by "tty." or
                // "cu." substrings.
                var portNames = Serial
                    .Ports(FilesystemProvider, TimingProvider, Logger)
                    .Where(name => !Devices.Any(device => device.Address.Equals(name)))
                    .Where(name => name.Contains(_macDelimiter) || name.Contains(_windowsDelimiter))
                    .Distinct(new PortComparer())
                    .ToArray();

                if (portNames.Any())
                {
                    // Ports are probed concurrently; each probe catches its own exceptions, so one
                    // failing port does not stop the others.
                    await Task.WhenAll(portNames.Select(port => CheckDevicesOnPortAsync(port, ignoredDevices, CancellationToken.None)))
                               .ConfigureAwait(false);
                }
                else
                {
                    Logger.LogInfo("UsbMonitor: No serial ports found!");
                    // When no port is found on macOS, logs the names of the processes that lsof
                    // reports holding /dev/tty.usb* nodes.
                    if (TimingProvider.IsMacOSPlatform())
                    {
                        foreach (var consumer in GetProcessNamesUsingUsbSerial())
                        {
                            Logger.LogInfo($"UsbMonitor: Found process using usb serial: {consumer}");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
        }

        /// <summary>
        /// Runs lsof on /dev/tty.usb* and returns the first whitespace-separated column of each
        /// output line, without duplicates. If the process cannot start, the result is empty; on
        /// any other failure the exception is logged and the names collected so far are returned.
        /// </summary>
        private IEnumerable<string> GetProcessNamesUsingUsbSerial()
        {
            var result = new List<string>();
            try
            {
                // lsof /dev/ttyusb*
                var startInfo = new ProcessStartInfo
                {
                    FileName = "lsof",
                    Arguments = $"/dev/{_macDelimiter}*",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using (var process = Process.Start(startInfo))
                {
                    if (process == null)
                    {
                        return result.ToArray();
                    }

                    using (var reader = process.StandardOutput)
                    {
                        // Output e.g.: dmxis      47933  user   27u      CHR               17,6 0t22795002      276 /dev/cu.usbserial-95523752B3
                        // https://ss64.com/osx/lsof.html
                        var lines = reader.ReadToEnd().Split(new[] {'\n'}, StringSplitOptions.RemoveEmptyEntries);
                        foreach (var line in lines)
                        {
                            var items = line.Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries);
                            if (items.Length != 0)
                            {
                                result.Add(items[0]);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SerilogLogger.Instance.LogException(ex);
            }

            return result.Distinct();
        }

        private async Task AddFtdiDevicesAsync(CancellationToken cancellationToken)
        {
            // FTDI devices skip the serial probe entirely; each endpoint becomes a config that is
            // added only if no entry with the same serial number and method exists.
            var ftdiDevices = Ftd2xxNetDevice.GetFtdiDevices(Logger, TimingProvider);
            var configs = await CreateConfigsAsync(ftdiDevices, cancellationToken).ConfigureAwait(false);
            foreach (var config in configs)
            {
                AddNewDeviceOnly(config);
            }
        }

        /// <summary>
        /// Builds one config per FTDI endpoint, dropping null configs and those whose serial number
        /// equals the literal "XXXXXXX" ordinally. An exception for one endpoint is logged and the
        /// loop moves on to the next.
        /// </summary>
        private async Task<IEnumerable<OutputConfig>> CreateConfigsAsync(IEnumerable<IDeviceEndpointDescription> ftdiDevices,
                                                CancellationToken cancellationToken)
        {
            var configs = new List<OutputConfig>();
            foreach (var endpointDescription in ftdiDevices)
            {
                try
                {
                    var config = await ConfigCreator
                            .CreateConfigAsync(endpointDescription, OutputHub, TimingProvider,
                                null, cancellationToken)
                            .ConfigureAwait(false);
                    if (config != null && string.CompareOrdinal(config.SerialNumber, "XXXXXXX") != 0)
                    {
                        configs.Add(config);
                    }
                }
                catch (Exception e)
                {
                    Logger.LogInfo($"AddFtdiDevicesAsync. Exception message: {e.Message}");
                }
            }

            return configs;
        }

        /// <summary>
        /// Adds the config unless Devices already has one with the same serial number and output
        /// method, so a device can appear once per method. Returns whether it was added.
        /// </summary>
        private bool AddNewDeviceOnly(OutputConfig config)
        {
            var result = false;
            var serialNumber = config.SerialNumber;
            if (!Devices.Any(o => o.SerialNumber.Equals(serialNumber) && o.Method.Equals(config.Method)))
            {
                Devices.Add(config);
                result = true;
            }

            return result;
        }

        private async Task CheckDevicesOnPortAsync(string port, IEnumerable<DeviceType> ignoredDevices, CancellationToken cancellationToken)
        {
            Guard.IsNotNull(port, nameof(port));

            Log.Debug($"UsbMonitor: Connecting to '{port}'");
            try
            {
                // The port comes from a shared cache and is not disposed here. If no device is
                // added, it is queued in _serials so that CloseEmptyOpenedPorts closes it.
                var serial = DeviceContainer.Instance.GetOpenSerialPort(port);

                Log.Information($"{port} serial.IsConnected: {serial.IsConnected}");
                if (!serial.IsConnected)
                {
                    // we have some ftdi address confusing with Ralbenor. skip.
                    return;
                }
                var deviceAdded = false;
                foreach (var deviceCreator in DeviceCreators)
                {
                    var device = deviceCreator.Invoke(serial as Serial);
                    // The device lock is held for the whole check and, on success, for config
                    // creation as well.
                    using (var locker = device.CreateOutputLock())
                    {
                        device.DeviceInteropLogger = OutputDeviceLogger;
                        await TimingProvider.DelayAsync(_flushBuffersDelay, cancellationToken).ConfigureAwait(false);

                        var deviceValid = await CheckDeviceAsync(device, locker, cancellationToken).ConfigureAwait(false);

                        // Detach runs right after the check, valid or not, so config creation
                        // below works with a detached device and the still-held lock.
                        device.Detach();

                        // don't dispose serial here. It's a part of cache
                        if (deviceValid)
                        {
                            deviceAdded = await AddDeviceConfigAsync(device, ignoredDevices, locker, cancellationToken).ConfigureAwait(false);
                            // The first valid device ends the loop even if none of its configs
                            // were added, so later creators are not tried.
                            break;
                        }
                    }
                }

                Logger.LogInfo($"{port} deviceAdded: {deviceAdded}");
                // Reached when every check failed or timed out, or when all configs of the valid
                // device were ignored or duplicates.
                if (!deviceAdded)
                {
                    lock (_serials)
                    {
                        _serials.Add(serial as Serial);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Can't CheckDevicesOnPortAsync");
                // ignored
            }
        }

        /// <summary>
        /// Closes every port recorded as unrecognised through the DeviceContainer and forgets it.
        /// Called at scan end and, on non-Windows platforms, also between the two serial passes.
        /// </summary>
        private void CloseEmptyOpenedPorts()
        {
            lock (_serials)
            {
                var container = DeviceContainer.Instance;
                _serials.ForEach(x => container.CloseSerialPort(x.Name));
                _serials.Clear();
            }
        }

        /// <summary>
        /// Starts the device's asynchronous check, then polls a flag set by its callback until the
        /// callback fires or ScanTimeout passes. A callback that never arrives leaves the result
        /// false.
        /// </summary>
        private async Task<bool> CheckDeviceAsync(SerialDormerelDevice device, IOutputDeviceLocker deviceLocker, CancellationToken cancellationToken)
        {
            if (device == null)
            {
                throw new ArgumentNullException(nameof(device));
            }

            var portName = device.PortName;
            var typeName = device.GetType().Name;
            Log.Debug($"UsbMonitor: Checking if device on port {portName} matches {typeName}");

            bool deviceValid = false;
            bool deviceChecked = false;
            device.CheckDevice(isValid =>
            {
                deviceValid = isValid;
                deviceChecked = true;
                Log.Debug($"UsbMonitor: Device {typeName} on port {portName} validation returns: {deviceValid}");
            }, deviceLocker);

            // wait for devices to response or fail
            const int shortDelayMilliseconds = 10;
            // Example: 3000 ms / 10 ms = 300 iterations, so the wait can exceed 3 s slightly
            // because each Task.Delay may overrun.
            var countOfIntervals = ScanTimeout.TotalMilliseconds / shortDelayMilliseconds;
            for (var index = 0; index < countOfIntervals; index++)
            {
                if (deviceChecked)
                {
                    break;
                }
                await Task.Delay(shortDelayMilliseconds, cancellationToken).ConfigureAwait(false);
            }

            return deviceValid;
        }

        /// <summary>
        /// Asks the configs creator for every config of the device and skips those whose Type is in
        /// ignoredDevices. Returns true if at least one config was newly added to Devices.
        /// </summary>
        public async Task<bool> AddDeviceConfigAsync(SerialDormerelDevice device, IEnumerable<DeviceType> ignoredDevices, IOutputDeviceLocker deviceLocker, CancellationToken cancellationToken)
        {
            var added = false;
            var configs = await ConfigCreator.CreateConfigsAsync(device, OutputHub, deviceLocker, cancellationToken).ConfigureAwait(false);
            foreach (var config in configs)
            {
                if (ignoredDevices.Contains(config.Type))
                {
                    // ignore this by any reason
                    continue;
                }

                added |= AddNewDeviceOnly(config);
            }

            return added;
        }

        /// <summary>
        /// Factory signature used by DeviceCreators to wrap an open serial port in a device.
        /// </summary>
        private delegate SerialDormerelDevice DeviceCreator(Serial port);
    }

    /// <summary>
    /// Treats port names as equal when they match after every "tty." and "cu." substring is
    /// removed, e.g. "/dev/tty.usbserial-1" and "/dev/cu.usbserial-1". GetHashCode strips the same
    /// substrings, so Distinct groups them consistently.
    /// </summary>
    class PortComparer : IEqualityComparer<string>
    {
        public bool Equals(string x, string y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if (x == null || y == null)
            {
                return false;
            }

            var result1 = x.Replace("tty.", "").Replace("cu.", "");
            var result2 = y.Replace("tty.", "").Replace("cu.", "");
            return result1 == result2;
        }

        public int GetHashCode(string bx)
        {
            return bx.Replace("tty.", "").Replace("cu.", "").GetHashCode();
        }
    }
}
