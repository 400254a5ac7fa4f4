/*
 * Declares a Ralbenor output device on top of IOutputDevice. Beyond output, it exposes a
 * footswitch, async queries for hardware info and configuration, writing the user configuration,
 * firmware update with failure, progress and success events, and factory reset.
 */
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using RALBENOR.Output.Footswitch;
using RALBENOR.Output.OutputDevices;
using DORMEREL.Devices.Ralbenor;
using DeviceApi;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Output
{
    public interface IRalbenorDevice : IOutputDevice, IDisposable
    {
        event EventHandler<Exception>? FirmwareUpdateFailed;
        event EventHandler<FirmwareCompletion>? FirmwareUpdateInProgress;
        event EventHandler? FirmwareUpdateSucceeded;

        IFootswitch Footswitch { get; }

        /// <summary>
        /// One overload takes an IOutputDeviceLocker and the other does not.
        /// </summary>
        Task QueryHwInfoAsync(IOutputDeviceLocker deviceLocker, CancellationToken cancellationToken);
        Task QueryHwInfoAsync(CancellationToken cancellationToken);
        Task QueryConfigAsync(CancellationToken cancellationToken);
        ValueTask SetUserConfigAsync(CancellationToken cancellationToken);
        Task UpdateFirmwareAsync(string firmwarePath, CancellationToken cancellationToken);
        /// <summary>
        /// Lets a caller raise FirmwareUpdateFailed from outside the device.
        /// </summary>
        void InvokeFirmwareUpdateFailed(Exception ex);
        IRalbenorDevice CreateDeviceWithDefaultConfig();
        Task FactoryResetAsync(CancellationToken cancellationToken);

        /// <summary>
        /// The read-only members that follow report firmware and boot identifiers, network state,
        /// link speed, voltage readings, framing errors and RGB values.
        /// </summary>
        string FirmwareId { get; }

        string FirmwareVersion { get; }

        string BootId { get; }

        string BootIdVersion { get; }
        string CurrentIp { get; }
        string CurrentGateway { get; }
        string MacAddress { get; }
        byte LinkSpeed { get; }
        ushort Eth3V3ReadingMillivolts { get; }
        ushort VBusReadingMillivolts { get; }
        ushort VUsbReadingMillivolts { get; }
        ushort VUsb3v3ReadingMillivolts { get; }
        ushort RxMsgFramingErrors { get; }
        byte[] RgbValues { get; }
        /// <summary>
        /// The settable members that follow hold configuration values: footswitch behaviour, DHCP
        /// and static network addressing, DMX timing and repeat rate, LED fade settings and port
        /// assignment.
        /// </summary>
        bool FootSwitchesEnabled { get; set; }
        bool InvertFootswitches { get; set; }
        bool DhcpClientEnabled { get; set; }
        string StaticNetmask { get; set; }
        string StaticIp { get; set; }
        string StaticGateway { get; set; }
        ushort DmxOutputBreakTime { get; set; }
        ushort DmxMabTime { get; set; }
        byte LedFadeSpeed { get; set; }
        LED_FADE_TYPE LedFadeType { get; set; }
        PORT_ASSIGNMENT PortAssignment { get; set; }
        bool DhcpServerEnabled { get; set; }
        byte DmxRepeatRate { get; set; }
    }
}
