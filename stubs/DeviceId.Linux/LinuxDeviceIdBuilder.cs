// Stand-in for the DeviceId.Linux package (not served here): LinuxDeviceIdBuilder with the two
// components the program adds, and DeviceIdBuilder.OnLinux. The product UUID comes from the DMI
// file, the system drive serial from lsblk for the device mounted at /.
using DeviceId.CommandExecutors;
using DeviceId.Components;

namespace DeviceId;

public class LinuxDeviceIdBuilder
{
    private readonly DeviceIdBuilder _baseBuilder;

    public LinuxDeviceIdBuilder(DeviceIdBuilder baseBuilder) => _baseBuilder = baseBuilder;

    public LinuxDeviceIdBuilder AddProductUuid()
    {
        _baseBuilder.AddComponent("ProductUUID", new FileContentsDeviceIdComponent("/sys/class/dmi/id/product_uuid", false));
        return this;
    }

    public LinuxDeviceIdBuilder AddSystemDriveSerialNumber()
    {
        _baseBuilder.AddComponent("SystemDriveSerialNumber", new CommandComponent(
            "lsblk -ndo SERIAL \"$(findmnt -no SOURCE / | sed 's/[0-9]*$//;s/p$//')\" 2>/dev/null", CommandExecutor.Bash));
        return this;
    }
}

public static class LinuxDeviceIdBuilderExtensions
{
    public static DeviceIdBuilder OnLinux(this DeviceIdBuilder builder, Action<LinuxDeviceIdBuilder> linuxBuilderConfiguration)
    {
        if (OperatingSystem.IsLinux())
            linuxBuilderConfiguration?.Invoke(new LinuxDeviceIdBuilder(builder));
        return builder;
    }
}
