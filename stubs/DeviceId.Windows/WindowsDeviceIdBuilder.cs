// Stand-in for the DeviceId.Windows package (not served here): WindowsDeviceIdBuilder with the two
// components the program adds, and DeviceIdBuilder.OnWindows. Values are read through PowerShell's
// CIM cmdlets (processor id, serial of the volume holding the system drive).
using System.Diagnostics;
using DeviceId.Components;

namespace DeviceId;

public class WindowsDeviceIdBuilder
{
    private readonly DeviceIdBuilder _baseBuilder;

    public WindowsDeviceIdBuilder(DeviceIdBuilder baseBuilder) => _baseBuilder = baseBuilder;

    public WindowsDeviceIdBuilder AddProcessorId()
    {
        _baseBuilder.AddComponent("ProcessorId", new DeviceIdComponent(() =>
            PowerShell("(Get-CimInstance Win32_Processor | Select-Object -First 1).ProcessorId")));
        return this;
    }

    public WindowsDeviceIdBuilder AddSystemDriveSerialNumber()
    {
        _baseBuilder.AddComponent("SystemDriveSerialNumber", new DeviceIdComponent(() =>
            PowerShell("(Get-CimInstance Win32_LogicalDisk -Filter \"DeviceID='$env:SystemDrive'\").VolumeSerialNumber")));
        return this;
    }

    private static string? PowerShell(string command)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("powershell", $"-NoProfile -Command \"{command.Replace("\"", "\\\"")}\"")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            if (process is null) return null;
            var output = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit();
            return output.Length == 0 ? null : output;
        }
        catch (Exception)
        {
            return null;
        }
    }
}

public static class WindowsDeviceIdBuilderExtensions
{
    public static DeviceIdBuilder OnWindows(this DeviceIdBuilder builder, Action<WindowsDeviceIdBuilder> windowsBuilderConfiguration)
    {
        if (OperatingSystem.IsWindows())
            windowsBuilderConfiguration?.Invoke(new WindowsDeviceIdBuilder(builder));
        return builder;
    }
}
