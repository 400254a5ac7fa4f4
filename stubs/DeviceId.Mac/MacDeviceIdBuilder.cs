// Stand-in for the DeviceId.Mac package (not served here): MacDeviceIdBuilder with the two
// components the program adds, and DeviceIdBuilder.OnMac. Both values come from the system's own
// tools (ioreg for the platform serial, diskutil for the system volume).
using DeviceId.CommandExecutors;
using DeviceId.Components;

namespace DeviceId;

public class MacDeviceIdBuilder
{
    private readonly DeviceIdBuilder _baseBuilder;

    public MacDeviceIdBuilder(DeviceIdBuilder baseBuilder) => _baseBuilder = baseBuilder;

    public MacDeviceIdBuilder AddPlatformSerialNumber()
    {
        _baseBuilder.AddComponent("PlatformSerialNumber", new CommandComponent(
            "ioreg -rd1 -c IOPlatformExpertDevice | awk -F'\"' '/IOPlatformSerialNumber/{print $4}'", CommandExecutor.Bash));
        return this;
    }

    public MacDeviceIdBuilder AddSystemDriveSerialNumber()
    {
        _baseBuilder.AddComponent("SystemDriveSerialNumber", new CommandComponent(
            "diskutil info / | awk -F': *' '/Volume UUID/{print $2}'", CommandExecutor.Bash));
        return this;
    }
}

public static class MacDeviceIdBuilderExtensions
{
    public static DeviceIdBuilder OnMac(this DeviceIdBuilder builder, Action<MacDeviceIdBuilder> macBuilderConfiguration)
    {
        if (OperatingSystem.IsMacOS())
            macBuilderConfiguration?.Invoke(new MacDeviceIdBuilder(builder));
        return builder;
    }
}
